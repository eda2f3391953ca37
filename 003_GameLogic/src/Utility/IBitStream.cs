/*
 * Declares one serialization contract that both a reader and a writer implement, so a single code
 * path can read or write each value through ref parameters. BitStreamPosition marks a byte
 * position plus a bit offset.
 */
namespace GameLogic.Utility
{
	public struct BitStreamPosition
	{
		public int position;
		/// <summary>
		/// Number of bits already used in the byte at position.
		/// </summary>
		public int bitOffset;
	}

	public interface IBitStream
	{
		bool IsReading();

		bool IsWriting();
		
		int GetBytesProcessed();
		
		bool SerializeByteArray(byte[] byteArray, int bitCount);

		bool SerializeByte(ref byte data, int bitCount = 8);

		bool SerializeInt(ref int data, int bitCount = 32);

		bool SerializeInt32(ref int data, int bitCount = 32);

		bool SerializeUInt32(ref uint data, int bitCount = 32);

		bool SerializeUInt( ref uint data, int bitCount = 32 );
		
		bool SerializeUInt16(ref ushort data, int bitCount = 16);

		bool SerializeFloat(ref float data, int bitCount = 32);

		bool SerializeBool(ref bool data);

		bool SerializeString(ref byte[] byteArray, int maxLength = 100);

		bool SerializeByteString(ref ByteString byteString, int maxLength = 100);
	}
}
