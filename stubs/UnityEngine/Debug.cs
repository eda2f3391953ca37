// Stand-in for UnityEngine.Debug: the engine's console, written to standard output here and passed to
// Application.logMessageReceived.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static bool developerConsoleVisible { get; set; }

		public static void Log( object message )
		{
			Console.WriteLine( message );
			Application.Log( message, LogType.Log );
		}

		public static void LogWarning( object message )
		{
			Console.WriteLine( "Warning: " + message );
			Application.Log( message, LogType.Warning );
		}

		// Nothing is drawn.
		public static void DrawLine( Vector3 start, Vector3 end, Color color )
		{
		}

		public static void LogError( object message )
		{
			Console.Error.WriteLine( "Error: " + message );
			Application.Log( message, LogType.Error );
		}
	}
}
