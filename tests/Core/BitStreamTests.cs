/*
 * Writes one value of each width and type the serializers offer through a BitStreamWriter, reads
 * them back through a BitStreamReader in the same order and widths, and checks that every value
 * survives. A second test checks that reads which would run past the stream's end return false.
 * Writer and reader share nothing but the byte array, so the read sequence must mirror the write
 * sequence exactly.
 */
using System.Text;
using GameLogic.Utility;
using Xunit;

namespace Tests.Core
{
	public class BitStreamTests
	{
		[Fact]
		public void EveryWidthAndTypeTheSerializersWriteReadsBack()
		{
			var writer = new BitStreamWriter();
			byte threeBits = 5, fullByte = 0xA7;
			bool flag = true;
			int narrowInt = 0xABCDE, negative = -123456, shortInt = 300;
			uint unsigned = 0xF00DBEEF;
			ushort word = 0xBEEF;
			float real = -3.25f;
			byte[] text = Encoding.UTF8.GetBytes("Queen");
			var name = new ByteString { stringValue = "Snail" };

			// Odd widths come first so that later values start off byte boundaries: after 3 + 1
			// bits the 20-bit int spans bits 4 to 23, and after the 32-bit int the 9-bit int
			// leaves the unsigned int starting at bit 73.
			writer.SerializeByte(ref threeBits, 3);
			writer.SerializeBool(ref flag);
			// 0xABCDE needs all 20 bits, and 300 fits in 9 bits (at most 511), so neither value is
			// cut short.
			writer.SerializeInt(ref narrowInt, 20);
			writer.SerializeByte(ref fullByte);
			writer.SerializeInt32(ref negative);
			writer.SerializeInt(ref shortInt, 9);
			writer.SerializeUInt(ref unsigned);
			writer.SerializeUInt16(ref word);
			writer.SerializeFloat(ref real);
			writer.SerializeString(ref text);
			writer.SerializeByteString(ref name);
			byte[] bytes = writer.GetFullStream();

			var reader = new BitStreamReader(bytes);
			byte rThree = 0, rByte = 0;
			bool rFlag = false;
			int rNarrow = 0, rNegative = 0, rShort = 0;
			uint rUnsigned = 0;
			ushort rWord = 0;
			float rReal = 0;
			byte[] rText = null;
			var rName = new ByteString();

			Assert.True(reader.SerializeByte(ref rThree, 3));
			Assert.True(reader.SerializeBool(ref rFlag));
			Assert.True(reader.SerializeInt(ref rNarrow, 20));
			// The writer used the byte's default width here, so the explicit 8 must match it for
			// this value and every later one to line up.
			Assert.True(reader.SerializeByte(ref rByte, 8));
			Assert.True(reader.SerializeInt32(ref rNegative));
			Assert.True(reader.SerializeInt(ref rShort, 9));
			Assert.True(reader.SerializeUInt(ref rUnsigned));
			Assert.True(reader.SerializeUInt16(ref rWord));
			Assert.True(reader.SerializeFloat(ref rReal));
			Assert.True(reader.SerializeString(ref rText));
			Assert.True(reader.SerializeByteString(ref rName));

			Assert.Equal(threeBits, rThree);
			Assert.True(rFlag);
			Assert.Equal(narrowInt, rNarrow);
			Assert.Equal(fullByte, rByte);
			Assert.Equal(negative, rNegative);
			Assert.Equal(shortInt, rShort);
			Assert.Equal(unsigned, rUnsigned);
			Assert.Equal(word, rWord);
			Assert.Equal(real, rReal);
			Assert.Equal("Queen", Encoding.UTF8.GetString(rText));
			Assert.Equal("Snail", rName.stringValue);
		}

		[Fact]
		public void ReadPastTheEndIsRefused()
		{
			var writer = new BitStreamWriter();
			int value = 7;
			writer.SerializeInt(ref value, 12);
			var reader = new BitStreamReader(writer.GetFullStream());

			int read = 0;
			Assert.True(reader.SerializeInt(ref read, 12));
			Assert.Equal(7, read);
			// After the 12 bits already read, the 8 bits asked for exceed what is left, so the
			// read is refused.
			Assert.False(reader.SerializeInt(ref read, 8));
			// A seek back into the stream leaves its end where it was.
			reader.Seek(1, 0);
			Assert.False(reader.SerializeInt(ref read, 12));

			// The bits of the last byte are read up to its end, and no further.
			byte three = 5;
			bool flag = true;
			writer.SerializeByte(ref three, 3);
			writer.SerializeBool(ref flag);
			reader = new BitStreamReader(writer.GetFullStream());
			three = 0;
			flag = false;
			Assert.True(reader.SerializeByte(ref three, 3));
			Assert.True(reader.SerializeBool(ref flag));
			Assert.Equal(5, three);
			Assert.True(flag);
			Assert.False(reader.SerializeByte(ref three, 5));
			byte[] tooLong = null;
			// SerializeString also reports failure on this five-byte buffer through its return
			// value.
			Assert.False(new BitStreamReader(new byte[] { 200, 0, 0, 0, 1 }).SerializeString(ref tooLong));
		}
	}
}
