// Stand-in for the engine's web and ping types: UnityEngine.WWW and UnityEngine.Networking's
// UnityWebRequest over HttpClient, and UnityEngine.Ping over System.Net's Ping. A coroutine that yields
// one of them resumes once it is done.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	// One HTTP exchange: the request runs on the thread pool; its results are read once it is done.
	internal sealed class WebExchange
	{
		// A connection idle for 10 s is not used again: HttpListener (the backend stand-in's) closes one idle for 15 s,
		// and a request sent on it as it closes fails.
		private static readonly HttpClient client = new HttpClient( new SocketsHttpHandler { PooledConnectionIdleTimeout = TimeSpan.FromSeconds( 10 ) } );
		private readonly CancellationTokenSource cancel = new CancellationTokenSource();
		private readonly Task task;
		internal byte[] body = new byte[0];
		internal long status;
		internal string httpError;
		internal string networkError;

		internal WebExchange( string url, string method, byte[] data, IEnumerable<KeyValuePair<string, string>> headers )
		{
			task = Run( url, method, data, headers );
		}

		internal bool Done
		{
			get { return task.IsCompleted; }
		}

		private async Task Run( string url, string method, byte[] data, IEnumerable<KeyValuePair<string, string>> headers )
		{
			try
			{
				using HttpRequestMessage request = new HttpRequestMessage( new HttpMethod( method ), url );
				if ( data != null )
				{
					request.Content = new ByteArrayContent( data );
				}
				foreach ( KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>() )
				{
					if ( !request.Headers.TryAddWithoutValidation( header.Key, header.Value ) )
					{
						request.Content?.Headers.TryAddWithoutValidation( header.Key, header.Value );
					}
				}
				using HttpResponseMessage response = await client.SendAsync( request, cancel.Token ).ConfigureAwait( false );
				body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait( false );
				status = (long)response.StatusCode;
				if ( !response.IsSuccessStatusCode )
				{
					httpError = status + " " + response.ReasonPhrase;
				}
			}
			catch ( Exception e )
			{
				networkError = e.Message;
			}
		}

		internal void Cancel()
		{
			cancel.Cancel();
		}
	}

	public class WWW : CustomYieldInstruction, IDisposable
	{
		private readonly WebExchange exchange;

		public WWW( string url )
		{
			exchange = new WebExchange( url, "GET", null, null );
		}

		// A POST of postData (a GET when it is null).
		public WWW( string url, byte[] postData, Dictionary<string, string> headers )
		{
			exchange = new WebExchange( url, postData == null ? "GET" : "POST", postData, headers );
		}

		public bool isDone
		{
			get { return exchange.Done; }
		}

		public override bool keepWaiting
		{
			get { return !isDone; }
		}

		// Null on success; "404 Not Found" and the like for an HTTP error.
		public string error
		{
			get { return isDone ? exchange.networkError ?? exchange.httpError : null; }
		}

		public byte[] bytes
		{
			get { return isDone ? exchange.body : new byte[0]; }
		}

		public string text
		{
			get { return System.Text.Encoding.UTF8.GetString( bytes ); }
		}

		public Texture2D texture
		{
			get
			{
				Texture2D result = new Texture2D( 2, 2 );
				result.LoadImage( bytes );
				return result;
			}
		}

		public void Dispose()
		{
			exchange.Cancel();
		}
	}

	// Done once the address answers; an address that never answers leaves it waiting, time -1.
	public sealed class Ping
	{
		private readonly Task<System.Net.NetworkInformation.PingReply> reply;

		public Ping( string address )
		{
			try
			{
				reply = new System.Net.NetworkInformation.Ping().SendPingAsync( address, 2000 );
			}
			catch ( Exception e )
			{
				reply = Task.FromException<System.Net.NetworkInformation.PingReply>( e );
			}
		}

		public bool isDone
		{
			get { return reply.IsCompletedSuccessfully && reply.Result.Status == System.Net.NetworkInformation.IPStatus.Success; }
		}

		public int time
		{
			get { return isDone ? (int)reply.Result.RoundtripTime : -1; }
		}
	}
}

namespace UnityEngine.Networking
{
	public class UploadHandler
	{
		internal byte[] data;
	}

	public sealed class UploadHandlerRaw : UploadHandler
	{
		public UploadHandlerRaw( byte[] data )
		{
			this.data = data;
		}
	}

	public class DownloadHandler
	{
		internal byte[] data = new byte[0];

		public string text
		{
			get { return System.Text.Encoding.UTF8.GetString( data ); }
		}
	}

	public sealed class DownloadHandlerBuffer : DownloadHandler
	{
	}

	public class UnityWebRequest : IDisposable
	{
		private readonly string url;
		private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
		private WebExchange exchange;

		public UnityWebRequest( string url )
		{
			this.url = url;
		}

		public string method { get; set; } = "GET";

		public UploadHandler uploadHandler { get; set; }

		public DownloadHandler downloadHandler { get; set; }

		public void SetRequestHeader( string name, string value )
		{
			headers[name] = value;
		}

		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			exchange = new WebExchange( url, method, uploadHandler?.data, headers );
			return new UnityWebRequestAsyncOperation( this );
		}

		internal bool Done
		{
			get
			{
				if ( exchange == null || !exchange.Done )
				{
					return false;
				}
				if ( downloadHandler != null )
				{
					downloadHandler.data = exchange.body;
				}
				return true;
			}
		}

		public bool isNetworkError
		{
			get { return Done && exchange.networkError != null; }
		}

		public bool isHttpError
		{
			get { return Done && exchange.httpError != null; }
		}

		public void Dispose()
		{
			exchange?.Cancel();
		}
	}

	public sealed class UnityWebRequestAsyncOperation : AsyncOperation
	{
		public UnityWebRequest webRequest { get; }

		internal UnityWebRequestAsyncOperation( UnityWebRequest request )
		{
			webRequest = request;
		}

		internal override bool IsDone()
		{
			return webRequest.Done;
		}
	}
}
