/*
 * A test ILogger that silently discards every message it receives.
 */
using GameLogic.Interfaces;

namespace GameLogic.Tests
{
	class Logger : ILogger
	{
		public void Info(object msg)
		{
		}

		public void Debug(object msg)
		{
		}

		public void Warning(object msg)
		{
		}
	}
}
