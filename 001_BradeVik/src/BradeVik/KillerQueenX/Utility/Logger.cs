/*
 * Writes messages to the Unity console, with an optional "prefix: " in front. Info goes to the
 * same plain log as Debug, and Warning goes to the warning log.
 */
using GameLogic.Interfaces;
using UnityEngine;

namespace BradeVik.KillerQueenX.Utility
{
	public class Logger : ILogger
	{
		public static Logger Log = new Logger("");

		private string prefix = "";

		public Logger(string prefix = "")
		{
			// A null or empty prefix leaves the prefix empty, so messages appear bare.
			if(prefix != null && prefix != "")
			{
				this.prefix = prefix + ": ";
			}
		}

		private string FormatMsg(object msg)
		{
			string s = prefix;
			if (msg == null)
			{
				// A null message prints "(null)" without the prefix.
				s = "(null)";
			}
			else
			{
				s = prefix + msg.ToString();
			}

			return s;
		}

		public void Debug(object msg)
		{
            UnityEngine.Debug.Log(FormatMsg(msg));
		}

		public void Warning(object msg)
        {
            UnityEngine.Debug.LogWarning(FormatMsg(msg));
		}

		public void Info(object msg)
		{
			Debug(msg);
		}
	}
}
