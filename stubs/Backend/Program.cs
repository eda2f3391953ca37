// The backend stand-in: the game's online services, which can't be had here, as one program on this machine. It serves
// HTTP on the address and port of its command line, with JSON bodies, and keeps what it is told in memory for its run.
// It is the game's backend on GameSparks (GameSparksService): the client's SDK stand-in (stubs/Plugins/GameSparks.cs)
// posts each request to /gs/<request class> and long-polls /gs/messages for what the backend pushes to its session; and
// the matchmaking web service with GameLift's part towards the game servers (MatchmakingService).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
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
				string body = new StreamReader(context.Request.InputStream).ReadToEnd();
				JObject request = body.Length > 0 ? JObject.Parse(body) : new JObject();
				JToken answer = null;
				if (path == "/gs/messages")
					answer = await gameSparks.NextMessages(token);
				else if (path.StartsWith("/gs/"))
				{
					answer = gameSparks.Handle(path.Substring("/gs/".Length), token, request);
					Console.WriteLine("Backend: " + path + " " + request.Value<string>("eventKey") + (answer["error"] != null ? " " + answer["error"].ToString(Formatting.None) : ""));
				}
				else
				{
					answer = await matchmaking.Handle(path, name => context.Request.Headers[name], request);
					if (path != "/gamelift/poll")
						Console.WriteLine("Backend: " + path + (answer == null ? " refused" : ""));
				}
				context.Response.StatusCode = answer != null ? 200 : 404;
				byte[] bytes = Encoding.UTF8.GetBytes(answer != null ? answer.ToString(Formatting.None) : "{}");
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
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
