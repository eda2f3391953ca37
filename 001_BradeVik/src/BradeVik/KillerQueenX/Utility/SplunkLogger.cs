/*
 * Implements the logger interface with Debug, Warning and Info methods that do nothing with the
 * message.
 */
using GameLogic.Interfaces;
using UnityEngine;

namespace BradeVik.KillerQueenX.Utility
{
	public class SplunkLogger : ILogger
	{
		public void Debug(object msg)
		{
		}

		public void Warning(object msg)
        {
		}

		public void Info(object msg)
		{
		}
		
	}
}
