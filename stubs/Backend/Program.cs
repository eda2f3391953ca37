// The backend stand-in: the game's online services, which can't be had here, as one program on this machine. It serves
// HTTP on the address and port of its command line, with JSON bodies, and keeps what it is told in memory for its run.
// It is the game's backend on GameSparks (GameSparksService): the client's SDK stand-in (stubs/Plugins/GameSparks.cs)
// posts each request to /gs/<request class> and long-polls /gs/messages for what the backend pushes to its session, and the
// game server's REST calls (GameSparksHelper) post to /rs/<credential>/<secret>/<request class>; the matchmaking web
// service with GameLift's part towards the game servers (MatchmakingService); and the recordings store (RecordingStore),
// with the web service's /recordmatch and /spectaterandom.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GameLogic;
using GameLogic.WebService.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
	/// <summary>
	/// The HTTP side: each request is answered on a task of its own, by the service its path names.
	/// </summary>
	public class BackendServer
	{
		public const string AuthTokenHeader = "X-GS-Auth-Token";

		readonly HttpListener listener = new HttpListener();

		public readonly GameSparksService gameSparks = new GameSparksService();
		public readonly RecordingStore recordings = new RecordingStore();
		public readonly MatchmakingService matchmaking;

		public BackendServer()
		{
			matchmaking = new MatchmakingService(gameSparks);
		}

		public void Start(string address, int port)
		{
			listener.Prefixes.Add("http://" + address + ":" + port + "/");
			listener.Start();
			Task.Run(Serve);
		}

		public void Stop()
		{
			listener.Close();
		}

		async Task Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = await listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				_ = Task.Run(() => Answer(context));
			}
		}

		async Task Answer(HttpListenerContext context)
		{
			try
			{
				string path = context.Request.Url.AbsolutePath;
				string token = context.Request.Headers[AuthTokenHeader];
				var body = new MemoryStream();
				context.Request.InputStream.CopyTo(body);
				string recordingId = RecordingStore.Id(path);
				if (recordingId != null)
				{
					AnswerRecording(context, recordingId, body.ToArray());
					return;
				}
				JObject request = body.Length > 0 ? JObject.Parse(Encoding.UTF8.GetString(body.ToArray())) : new JObject();
				JToken answer = null;
				if (path == "/gs/messages")
					answer = await gameSparks.NextMessages(token);
				else if (path.StartsWith("/gs/") || path.StartsWith("/rs/"))
				{
					answer = path.StartsWith("/gs/") ? gameSparks.Handle(path.Substring("/gs/".Length), token, request) : gameSparks.HandleServer(path.Substring(path.LastIndexOf('/') + 1), request);
					Console.WriteLine("Backend: " + path + " " + request.Value<string>("eventKey") + (answer["error"] != null ? " " + answer["error"].ToString(Formatting.None) : ""));
				}
				else
				{
					if (path == ServerSpectateManager.RecordMatchPath)
						answer = recordings.RecordMatch(request);
					else if (path == "/spectaterandom")
						// For a signed-in player, as the web service's other paths are.
						answer = gameSparks.SignedIn(context.Request.Headers[Auth.gameSparksAuthTokenHeader], context.Request.Headers[Auth.gameSparksPlayerIdHeader]) != null ? recordings.SpectateRandom(context.Request.Url.GetLeftPart(UriPartial.Authority) + "/") : null;
					else
						answer = await matchmaking.Handle(path, name => context.Request.Headers[name], request);
					if (path != "/gamelift/poll")
						Console.WriteLine("Backend: " + path + (answer == null ? " refused" : ""));
				}
				Write(context, answer != null ? 200 : 404, "application/json", Encoding.UTF8.GetBytes(answer != null ? answer.ToString(Formatting.None) : "{}"));
			}
			catch (Exception e)
			{
				// A request it can't read, a client gone, or the listener closed under a long poll.
				Console.Error.WriteLine("Backend: " + e.Message);
				try
				{
					context.Response.Abort();
				}
				catch (Exception)
				{
				}
			}
		}

		// A recording put with its metadata, or got with it.
		void AnswerRecording(HttpListenerContext context, string id, byte[] body)
		{
			Console.WriteLine("Backend: " + context.Request.HttpMethod + " " + id);
			if (context.Request.HttpMethod == "PUT")
			{
				var metadata = context.Request.Headers.AllKeys.Where(k => k.StartsWith(ServerSpectateManager.MetadataHeaderPrefix, StringComparison.OrdinalIgnoreCase)).ToDictionary(k => k, k => context.Request.Headers[k]);
				Write(context, recordings.Put(id, body, metadata) ? 200 : 404, "application/json", new byte[0]);
				return;
			}
			RecordingStore.Recording recording = recordings.Get(id);
			if (recording != null)
				foreach (var entry in recording.metadata)
					context.Response.Headers[entry.Key] = entry.Value;
			Write(context, recording != null ? 200 : 404, "application/octet-stream", recording != null ? recording.data : new byte[0]);
		}

		static void Write(HttpListenerContext context, int status, string contentType, byte[] bytes)
		{
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: Backend <address> <port>");
				return 2;
			}
			var server = new BackendServer();
			server.Start(args[0], int.Parse(args[1]));
			Console.WriteLine("Backend: listening on http://" + args[0] + ":" + args[1] + "/");

			// Until Ctrl+C or until standard input closes, as the game server runs.
			var stop = new ManualResetEventSlim();
			Console.CancelKeyPress += (sender, e) => {
				e.Cancel = true;
				stop.Set();
			};
			var stdin = new Thread(() => {
				while (Console.In.ReadLine() != null) {}
				stop.Set();
			});
			stdin.IsBackground = true;
			stdin.Start();
			stop.Wait();
			server.Stop();
			return 0;
		}
	}
}
