// Stand-in for the Discord GameSDK (namespace Discord). The Discord client is not running here: creating
// the SDK's core fails with Result.NotRunning, as the SDK does, and the managers answer NotRunning too;
// the entitlement check ValidateOrExit always refuses.
using System;

namespace Discord
{
	public enum Result
	{
		Ok = 0,
		NotRunning = 27
	}

	public enum CreateFlags
	{
		Default = 0
	}

	public enum RelationshipType
	{
		Friend
	}

	public enum ActivityJoinRequestReply
	{
		No,
		Yes
	}

	public class ResultException : Exception
	{
		public ResultException( Result result ) : base( "Discord result: " + result )
		{
		}
	}

	public struct User
	{
		public long Id;
		public string Username;
		public string Avatar;
	}

	public struct OAuth2Token
	{
		public string AccessToken;
	}

	public struct Relationship
	{
		public RelationshipType Type;
		public User User;
	}

	public struct Activity
	{
		public string State;
		public string Details;
	}

	public class Discord : IDisposable
	{
		public Discord( long clientId, ulong flags )
		{
			throw new ResultException( Result.NotRunning );
		}

		public ApplicationManager GetApplicationManager()
		{
			return new ApplicationManager();
		}

		public UserManager GetUserManager()
		{
			return new UserManager();
		}

		public RelationshipManager GetRelationshipManager()
		{
			return new RelationshipManager();
		}

		public ActivityManager GetActivityManager()
		{
			return new ActivityManager();
		}

		public void RunCallbacks()
		{
			throw new ResultException( Result.NotRunning );
		}

		public void Dispose()
		{
		}
	}

	public class ApplicationManager
	{
		public delegate void ValidateOrExitHandler( Result result );

		public delegate void GetOAuth2TokenHandler( Result result, ref OAuth2Token oauth2Token );

		internal ApplicationManager()
		{
		}

		// The entitlement check: always refused.
		public void ValidateOrExit( ValidateOrExitHandler callback )
		{
			callback( Result.NotRunning );
		}

		public void GetOAuth2Token( GetOAuth2TokenHandler callback )
		{
			OAuth2Token token = new OAuth2Token();
			callback( Result.NotRunning, ref token );
		}

		public string GetCurrentBranch()
		{
			throw new ResultException( Result.NotRunning );
		}
	}

	public class UserManager
	{
		/// <summary>
		/// Never raised in this stub, unlike the GameSDK, which raises it once the current user is
		/// known.
		/// </summary>
		public event Action OnCurrentUserUpdate;

		internal UserManager()
		{
		}

		public User GetCurrentUser()
		{
			throw new ResultException( Result.NotRunning );
		}
	}

	public class RelationshipManager
	{
		public delegate bool FilterHandler( ref Relationship relationship );

		internal RelationshipManager()
		{
		}

		// No relationships: nothing to filter.
		public void Filter( FilterHandler callback )
		{
		}

		public int Count()
		{
			return 0;
		}

		public Relationship GetAt( uint index )
		{
			throw new ResultException( Result.NotRunning );
		}
	}

	public class ActivityManager
	{
		public delegate void ActivityJoinRequestHandler( ref User user );

		public delegate void UpdateActivityHandler( Result result );

		public delegate void SendRequestReplyHandler( Result result );

		/// <summary>
		/// Never raised in this stub, unlike the GameSDK, which raises it when another user asks to
		/// join.
		/// </summary>
		public event ActivityJoinRequestHandler OnActivityJoinRequest;

		internal ActivityManager()
		{
		}

		public void UpdateActivity( Activity activity, UpdateActivityHandler callback )
		{
			callback( Result.NotRunning );
		}

		public void SendRequestReply( long userId, ActivityJoinRequestReply reply, SendRequestReplyHandler callback )
		{
			callback( Result.NotRunning );
		}
	}
}
