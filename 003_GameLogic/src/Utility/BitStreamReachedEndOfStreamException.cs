/*
 * Parameterless exception type that carries no message or data of its own.
 */
using System;


namespace GameLogic.Utility
{
	public class BitStreamReachedEndOfStreamException : Exception
	{
		public BitStreamReachedEndOfStreamException() {}
	}
}
