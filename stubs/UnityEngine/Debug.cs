// Stand-in for UnityEngine.Debug: the engine's console, written to standard output here.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static bool developerConsoleVisible { get; set; }

		public static void Log( object message )
		{
			Console.WriteLine( message );
		}

		public static void LogWarning( object message )
		{
			Console.WriteLine( "Warning: " + message );
		}

		public static void LogError( object message )
		{
			Console.Error.WriteLine( "Error: " + message );
		}
	}
}
