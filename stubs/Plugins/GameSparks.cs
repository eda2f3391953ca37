// Stand-in for the GameSparks backend SDK (GameSparks.Core, GameSparks.Api.Requests/Responses/Messages), over the
// backend stand-in (stubs/Backend) that the GameSparksSettings resource names (Assets/Resources/GameSparksSettings.json).
// Each request is posted to it as JSON, to /gs/<request class>, and answered through its callback on a later frame,
// from a hidden "[GameSparks]" object; an answer with an "error" goes to the error callback. When the backend doesn't
// answer, the request answers with an error ({"error": {"error": "unavailable"}}). Once signed in, the session's
// messages are fetched by a long poll of /gs/messages and handed to the static listeners of their classes on the frame
// they arrive. GSData and GSRequestData are working JSON documents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GameSparks.Api.Messages;
using GameSparks.Api.Responses;
using GameSparks.Core;
using UnityEngine;

namespace GameSparks.Core
{
	// Where the backend is.
	public class GameSparksSettings : ScriptableObject
	{
		public string ipAddress;
		public ushort port;
	}

	public sealed class GSInstance
	{
		// Each request reaches the backend on its own, so there is no connection to renew.
		public void Reconnect()
		{
		}

		public void Reset()
		{
		}
	}

	public static class GS
	{
		internal const int DefaultTimeoutMillis = 10000;
		private const int PollTimeoutMillis = 30000;
		private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
		private static readonly List<(Task<GSData>, Action<GSData>)> pending = new List<(Task<GSData>, Action<GSData>)>();
		private static GSPump pump;
		private static string authToken;
		private static bool available;
		private static Task<GSData> poll;

		public static GSInstance Instance { get; } = new GSInstance();

		// Raised when the backend starts or stops answering.
		public static Action<bool> GameSparksAvailable { get; set; }

		public static bool Authenticated
		{
			get { return authToken != null; }
		}

		// Ends the session: no more messages, and the backend counts as gone until it answers again.
		public static void Disconnect()
		{
			authToken = null;
			poll = null;
			SetAvailable( false );
		}

		internal static void Send( string requestClass, IDictionary<string, object> data, int timeoutMillis, Action<GSData> callback )
		{
			if ( pump == null )
			{
				GameObject host = new GameObject( "[GameSparks]" );
				UnityEngine.Object.DontDestroyOnLoad( host );
				pump = host.AddComponent<GSPump>();
			}
			pending.Add( (Post( requestClass, JsonSerializer.Serialize( data ), timeoutMillis ), callback) );
		}

		// The backend's answer, or null when none came.
		private static async Task<GSData> Post( string path, string body, int timeoutMillis )
		{
			GameSparksSettings settings = Resources.Load<GameSparksSettings>( "GameSparksSettings" );
			using HttpRequestMessage request = new HttpRequestMessage( HttpMethod.Post, "http://" + settings.ipAddress + ":" + settings.port + "/gs/" + path );
			request.Content = new StringContent( body );
			if ( authToken != null )
			{
				request.Headers.Add( "X-GS-Auth-Token", authToken );
			}
			try
			{
				using CancellationTokenSource cancel = new CancellationTokenSource( timeoutMillis );
				using HttpResponseMessage response = await http.SendAsync( request, cancel.Token ).ConfigureAwait( false );
				response.EnsureSuccessStatusCode();
				string json = await response.Content.ReadAsStringAsync( cancel.Token ).ConfigureAwait( false );
				return new GSData( (IDictionary<string, object>)GSData.FromJson( JsonDocument.Parse( json ).RootElement ) );
			}
			catch ( Exception )
			{
				return null;
			}
		}

		private static void SetAvailable( bool state )
		{
			if ( state != available )
			{
				available = state;
				GameSparksAvailable?.Invoke( state );
			}
		}

		// Each frame: the answers that have come, in the order of their requests, then the messages.
		internal static void RunPending()
		{
			foreach ( (Task<GSData> answer, Action<GSData> callback) request in pending.Where( p => p.Item1.IsCompleted ).ToList() )
			{
				pending.Remove( request );
				GSData answer = request.answer.Result;
				// Availability is learnt only from answers in this stub, so GameSparksAvailable is
				// first raised when a request comes back. GameSparks raises it when the SDK
				// connects at start, before any request.
				SetAvailable( answer != null );
				answer = answer ?? new GSData( new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "error", "unavailable" } } } } );
				if ( answer.GetString( "authToken" ) != null )
				{
					authToken = answer.GetString( "authToken" );
					poll = Post( "messages", "{}", PollTimeoutMillis );
				}
				request.callback( answer );
			}
			if ( poll != null && poll.IsCompleted )
			{
				List<GSData> messages = poll.Result?.GetGSDataList( "messages" );
				poll = null;
				if ( messages == null )
				{
					// The backend is gone, or holds no such session any more.
					Disconnect();
					return;
				}
				foreach ( GSData message in messages )
				{
					Dispatch( message );
				}
				if ( Authenticated && poll == null )
				{
					poll = Post( "messages", "{}", PollTimeoutMillis );
				}
			}
		}

		private static void Dispatch( GSData message )
		{
			// In this stub a message of any class not listed here reaches no listener and is
			// dropped, whereas GameSparks gives each of its message classes its own listener.
			switch ( message.GetString( "@class" ) )
			{
				case ".ChallengeIssuedMessage":
					ChallengeIssuedMessage.Listener?.Invoke( new ChallengeIssuedMessage { data = message } );
					break;
				case ".ChallengeExpiredMessage":
					ChallengeExpiredMessage.Listener?.Invoke( new ChallengeExpiredMessage { data = message } );
					break;
				case ".ChallengeDeclinedMessage":
					ChallengeDeclinedMessage.Listener?.Invoke( new ChallengeDeclinedMessage { data = message } );
					break;
				case ".ChallengeWithdrawnMessage":
					ChallengeWithdrawnMessage.Listener?.Invoke( new ChallengeWithdrawnMessage { data = message } );
					break;
				case ".TeamChatMessage":
					TeamChatMessage.Listener?.Invoke( new TeamChatMessage { data = message } );
					break;
				case ".ScriptMessage":
					ScriptMessage.Listener?.Invoke( new ScriptMessage { data = message } );
					break;
			}
		}

		// The application's end ends the SDK's run: its session, what is pending, and the handlers set on it (a start
		// after it begins afresh, as a new process does).
		internal static void Quit()
		{
			pending.Clear();
			authToken = null;
			poll = null;
			available = false;
			GameSparksAvailable = null;
			ChallengeIssuedMessage.Listener = null;
			ChallengeExpiredMessage.Listener = null;
			ChallengeDeclinedMessage.Listener = null;
			ChallengeWithdrawnMessage.Listener = null;
			TeamChatMessage.Listener = null;
			ScriptMessage.Listener = null;
		}
	}

	internal sealed class GSPump : MonoBehaviour
	{
		private void Update()
		{
			GS.RunPending();
		}

		private void OnApplicationQuit()
		{
			GS.Quit();
		}
	}

	// A JSON object: nested objects are dictionaries, arrays are lists, numbers long or double.
	public class GSData
	{
		public GSData() : this( new Dictionary<string, object>() )
		{
		}

		public GSData( IDictionary<string, object> data )
		{
			BaseData = data;
		}

		public IDictionary<string, object> BaseData { get; }

		public string JSON
		{
			get { return JsonSerializer.Serialize( BaseData ); }
		}

		private object Get( string name )
		{
			return BaseData.TryGetValue( name, out object value ) ? value : null;
		}

		public string GetString( string name )
		{
			return Get( name ) as string;
		}

		public int? GetInt( string name )
		{
			object value = Get( name );
			return value is IConvertible && !( value is string ) && !( value is bool ) ? Convert.ToInt32( value ) : (int?)null;
		}

		public bool? GetBoolean( string name )
		{
			return Get( name ) as bool?;
		}

		public GSData GetGSData( string name )
		{
			return Get( name ) is IDictionary<string, object> data ? new GSData( data ) : null;
		}

		public List<GSData> GetGSDataList( string name )
		{
			return ( Get( name ) as IList )?.OfType<IDictionary<string, object>>().Select( d => new GSData( d ) ).ToList();
		}

		public List<int> GetIntList( string name )
		{
			return ( Get( name ) as IList )?.Cast<object>().Select( Convert.ToInt32 ).ToList();
		}

		internal static object FromJson( JsonElement element )
		{
			switch ( element.ValueKind )
			{
				case JsonValueKind.Object:
					return element.EnumerateObject().ToDictionary( p => p.Name, p => FromJson( p.Value ) );
				case JsonValueKind.Array:
					return element.EnumerateArray().Select( FromJson ).ToList();
				case JsonValueKind.String:
					return element.GetString();
				case JsonValueKind.Number:
					return element.TryGetInt64( out long l ) ? l : (object)element.GetDouble();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}
	}

	public class GSRequestData : GSData
	{
		public GSRequestData()
		{
		}

		public GSRequestData( string json ) : base( (IDictionary<string, object>)FromJson( JsonDocument.Parse( json ).RootElement ) )
		{
		}

		public GSRequestData AddString( string name, string value )
		{
			BaseData[name] = value;
			return this;
		}

		public GSRequestData AddNumber( string name, int value )
		{
			BaseData[name] = (long)value;
			return this;
		}

		public GSRequestData AddNumber( string name, float value )
		{
			BaseData[name] = (double)value;
			return this;
		}

		public GSRequestData AddBoolean( string name, bool value )
		{
			BaseData[name] = value;
			return this;
		}

		public GSRequestData AddNumberList( string name, List<int> value )
		{
			BaseData[name] = value.Select( v => (object)(long)v ).ToList();
			return this;
		}

		public GSRequestData AddObjectList( string name, List<GSData> value )
		{
			BaseData[name] = value.Select( v => (object)v.BaseData ).ToList();
			return this;
		}
	}

	public sealed class GSEnumerable<T> : IEnumerable<T>
	{
		private readonly List<T> items;

		internal GSEnumerable( IEnumerable<T> items )
		{
			this.items = items.ToList();
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public abstract class GSTypedResponse
	{
		internal GSData response = new GSData();

		public GSData ScriptData
		{
			get { return response.GetGSData( "scriptData" ); }
		}

		public string JSONString
		{
			get { return response.JSON; }
		}
	}

	public abstract class GSTypedRequest<TRequest, TResponse> where TRequest : GSTypedRequest<TRequest, TResponse> where TResponse : GSTypedResponse, new()
	{
		public IDictionary<string, object> JSONData { get; } = new Dictionary<string, object>();
		private int timeoutMillis = GS.DefaultTimeoutMillis;

		protected TRequest Set( string name, object value )
		{
			JSONData[name] = value;
			return (TRequest)this;
		}

		public TRequest SetScriptData( GSRequestData scriptData )
		{
			return Set( "scriptData", scriptData.BaseData );
		}

		public TRequest SetMaxResponseTimeInMillis( long maxResponseTime )
		{
			timeoutMillis = (int)maxResponseTime;
			return (TRequest)this;
		}

		// The one callback gets the response, error or not.
		public void Send( Action<TResponse> callback )
		{
			Send( callback, callback );
		}

		public void Send( Action<TResponse> callback, int timeoutMillis )
		{
			this.timeoutMillis = timeoutMillis;
			Send( callback, callback );
		}

		public void Send( Action<TResponse> successCallback, Action<TResponse> errorCallback )
		{
			GS.Send( typeof( TRequest ).Name, JSONData, timeoutMillis, answer =>
			{
				TResponse response = new TResponse();
				response.response = answer;
				( answer.BaseData.ContainsKey( "error" ) ? errorCallback : successCallback )?.Invoke( response );
			} );
		}
	}
}

namespace GameSparks.Api.Responses
{
	public sealed class LogEventResponse : GSTypedResponse
	{
	}

	public class AuthenticationResponse : GSTypedResponse
	{
		public string AuthToken
		{
			get { return response.GetString( "authToken" ); }
		}

		public string DisplayName
		{
			get { return response.GetString( "displayName" ); }
		}

		public string UserId
		{
			get { return response.GetString( "userId" ); }
		}

		public bool? NewPlayer
		{
			get { return response.GetBoolean( "newPlayer" ); }
		}
	}

	public sealed class RegistrationResponse : GSTypedResponse
	{
		public string AuthToken
		{
			get { return response.GetString( "authToken" ); }
		}
	}

	public sealed class CreateChallengeResponse : GSTypedResponse
	{
	}

	public sealed class AcceptChallengeResponse : GSTypedResponse
	{
	}

	public sealed class DeclineChallengeResponse : GSTypedResponse
	{
	}

	public sealed class WithdrawChallengeResponse : GSTypedResponse
	{
	}

	public sealed class SendTeamChatMessageResponse : GSTypedResponse
	{
	}

	public sealed class LeaveTeamResponse : GSTypedResponse
	{
	}

	public sealed class ListGameFriendsResponse : GSTypedResponse
	{
		public sealed class _Player
		{
			/// <summary>
			/// Always null in this stub, since nothing sets it, whereas GameSparks reads the
			/// player's id from the response.
			/// </summary>
			public string Id { get; }
		}
	}
}

namespace GameSparks.Api.Requests
{
	public sealed class LogEventRequest : GSTypedRequest<LogEventRequest, LogEventResponse>
	{
		public LogEventRequest SetEventKey( string eventKey )
		{
			return Set( "eventKey", eventKey );
		}

		public LogEventRequest SetEventAttribute( string name, string value )
		{
			return Set( name, value );
		}

		public LogEventRequest SetEventAttribute( string name, long value )
		{
			return Set( name, value );
		}

		public LogEventRequest SetEventAttribute( string name, List<string> value )
		{
			return Set( name, value.Cast<object>().ToList() );
		}
	}

	public sealed class AuthenticationRequest : GSTypedRequest<AuthenticationRequest, AuthenticationResponse>
	{
		public AuthenticationRequest SetUserName( string userName )
		{
			return Set( "userName", userName );
		}

		public AuthenticationRequest SetPassword( string password )
		{
			return Set( "password", password );
		}
	}

	public sealed class RegistrationRequest : GSTypedRequest<RegistrationRequest, RegistrationResponse>
	{
		public RegistrationRequest SetUserName( string userName )
		{
			return Set( "userName", userName );
		}

		public RegistrationRequest SetPassword( string password )
		{
			return Set( "password", password );
		}

		public RegistrationRequest SetDisplayName( string displayName )
		{
			return Set( "displayName", displayName );
		}
	}

	// Signs in by this machine as the device, unless the request names another.
	public class DeviceAuthenticationRequest : GSTypedRequest<DeviceAuthenticationRequest, AuthenticationResponse>
	{
		public DeviceAuthenticationRequest()
		{
			Set( "deviceId", SystemInfo.deviceName );
			Set( "deviceOS", Environment.OSVersion.Platform.ToString() );
		}

		public DeviceAuthenticationRequest SetDeviceId( string deviceId )
		{
			return Set( "deviceId", deviceId );
		}

		public DeviceAuthenticationRequest SetDisplayName( string displayName )
		{
			return Set( "displayName", displayName );
		}
	}

	public sealed class CreateChallengeRequest : GSTypedRequest<CreateChallengeRequest, CreateChallengeResponse>
	{
		public CreateChallengeRequest SetAccessType( string accessType )
		{
			return Set( "accessType", accessType );
		}

		public CreateChallengeRequest SetChallengeMessage( string challengeMessage )
		{
			return Set( "challengeMessage", challengeMessage );
		}

		public CreateChallengeRequest SetChallengeShortCode( string challengeShortCode )
		{
			return Set( "challengeShortCode", challengeShortCode );
		}

		public CreateChallengeRequest SetEndTime( DateTime endTime )
		{
			return Set( "endTime", endTime.ToUniversalTime().ToString( "yyyy-MM-ddTHH:mm:ss.fffZ" ) );
		}

		public CreateChallengeRequest SetSilent( bool silent )
		{
			return Set( "silent", silent );
		}

		public CreateChallengeRequest SetUsersToChallenge( List<string> usersToChallenge )
		{
			return Set( "usersToChallenge", usersToChallenge.Cast<object>().ToList() );
		}
	}

	public sealed class AcceptChallengeRequest : GSTypedRequest<AcceptChallengeRequest, AcceptChallengeResponse>
	{
		public AcceptChallengeRequest SetChallengeInstanceId( string challengeInstanceId )
		{
			return Set( "challengeInstanceId", challengeInstanceId );
		}
	}

	public sealed class DeclineChallengeRequest : GSTypedRequest<DeclineChallengeRequest, DeclineChallengeResponse>
	{
		public DeclineChallengeRequest SetChallengeInstanceId( string challengeInstanceId )
		{
			return Set( "challengeInstanceId", challengeInstanceId );
		}
	}

	public sealed class WithdrawChallengeRequest : GSTypedRequest<WithdrawChallengeRequest, WithdrawChallengeResponse>
	{
		public WithdrawChallengeRequest SetChallengeInstanceId( string challengeInstanceId )
		{
			return Set( "challengeInstanceId", challengeInstanceId );
		}
	}

	public sealed class SendTeamChatMessageRequest : GSTypedRequest<SendTeamChatMessageRequest, SendTeamChatMessageResponse>
	{
		public SendTeamChatMessageRequest SetTeamId( string teamId )
		{
			return Set( "teamId", teamId );
		}

		public SendTeamChatMessageRequest SetMessage( string message )
		{
			return Set( "message", message );
		}
	}

	public sealed class LeaveTeamRequest : GSTypedRequest<LeaveTeamRequest, LeaveTeamResponse>
	{
		public LeaveTeamRequest SetTeamId( string teamId )
		{
			return Set( "teamId", teamId );
		}
	}
}

namespace GameSparks.Api.Messages
{
	// The backend's pushed messages, handed to the static listeners that the client sets.
	public abstract class GSMessage
	{
		internal GSData data = new GSData();
	}

	public sealed class PlayerDetail
	{
		private readonly GSData data;

		internal PlayerDetail( GSData data )
		{
			this.data = data;
		}

		public string Id
		{
			get { return data.GetString( "id" ); }
		}

		public string Name
		{
			get { return data.GetString( "name" ); }
		}
	}

	public sealed class ChallengeData
	{
		private readonly GSData data;

		internal ChallengeData( GSData data )
		{
			this.data = data;
		}

		public string ChallengeId
		{
			get { return data.GetString( "challengeId" ); }
		}

		public string ShortCode
		{
			get { return data.GetString( "shortCode" ); }
		}

		public PlayerDetail Challenger
		{
			get { return new PlayerDetail( data.GetGSData( "challenger" ) ?? new GSData() ); }
		}

		public GSEnumerable<PlayerDetail> Challenged
		{
			get { return Players( "challenged" ); }
		}

		public GSEnumerable<PlayerDetail> Declined
		{
			get { return Players( "declined" ); }
		}

		private GSEnumerable<PlayerDetail> Players( string name )
		{
			return new GSEnumerable<PlayerDetail>( ( data.GetGSDataList( name ) ?? new List<GSData>() ).Select( d => new PlayerDetail( d ) ) );
		}
	}

	public abstract class ChallengeMessage : GSMessage
	{
		public ChallengeData Challenge
		{
			get { return new ChallengeData( data.GetGSData( "challenge" ) ?? new GSData() ); }
		}
	}

	public sealed class ChallengeIssuedMessage : ChallengeMessage
	{
		public static Action<ChallengeIssuedMessage> Listener { get; set; }

		public string Message
		{
			get { return data.GetString( "message" ); }
		}

		public GSData ScriptData
		{
			get { return data.GetGSData( "scriptData" ); }
		}
	}

	public sealed class ChallengeExpiredMessage : ChallengeMessage
	{
		public static Action<ChallengeExpiredMessage> Listener { get; set; }
	}

	public sealed class ChallengeDeclinedMessage : ChallengeMessage
	{
		public static Action<ChallengeDeclinedMessage> Listener { get; set; }
	}

	public sealed class ChallengeWithdrawnMessage : ChallengeMessage
	{
		public static Action<ChallengeWithdrawnMessage> Listener { get; set; }
	}

	public sealed class TeamChatMessage : GSMessage
	{
		public static Action<TeamChatMessage> Listener { get; set; }

		public string FromId
		{
			get { return data.GetString( "fromId" ); }
		}

		public string Message
		{
			get { return data.GetString( "message" ); }
		}
	}

	public sealed class ScriptMessage : GSMessage
	{
		public static Action<ScriptMessage> Listener { get; set; }

		public string ExtCode
		{
			get { return data.GetString( "extCode" ); }
		}

		public GSData Data
		{
			get { return data.GetGSData( "data" ); }
		}
	}
}
