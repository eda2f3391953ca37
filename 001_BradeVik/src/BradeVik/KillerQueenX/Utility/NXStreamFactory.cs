/*
 * Implements the stream-factory interface; CreateMemoryStreamFromFile returns null for any path
 * without reading it.
 */
using GameLogic.Interfaces;
using System.IO;
using UnityEngine;

namespace BradeVik.KillerQueenX.Utility
{
	public class NXStreamFactory : IStreamFactory
	{
		public Stream CreateMemoryStreamFromFile(string path)
		{
			return null;
		}
	}
}
