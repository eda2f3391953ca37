using System;
using GameLogic.Utility;
using System.IO;

namespace NetLib
{
    public class DataStream
    {
        public byte[] data;
        public int numBytes;

        // Keep this here to write bit streams into it
        // instead of running GC on each packet write
        public MemoryStream memoryStream;

        public DataStream(int size)
        {
            data = new byte[size];
            memoryStream = new MemoryStream(data);
        }

        /// <summary>
        /// Only rewinds; the bytes already in data are left in place.
        /// </summary>
        public void Reset()
        {
            memoryStream.Seek(0, SeekOrigin.Begin);
        }

        public void Clear()
        {
            Reset();
            numBytes = 0;
        }
    }
}
