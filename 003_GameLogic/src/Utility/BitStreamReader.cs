using System;

using System.IO;

namespace GameLogic.Utility
{
	/// <summary>
	/// Reads values packed least-significant bit first, one byte at a time; the same IBitStream
	/// calls can drive both reading and writing.
	/// </summary>
	public class BitStreamReader : IBitStream
	{
		public bool IsReading()
		{
			return true;
		}
		
		public bool IsWriting()
		{
			return false;
		}
		
		public Stream stream;
		
		private Stream internalStream;
		
		private byte currentReadByte;
		
		private int readPosInCurrentByte = 0;
		
		private long numBits = 0;
		
		private long numBitsRead = 0;
		
		public int GetBytesProcessed() {
			return (int)this.stream.Position;
		}
		
		private byte[] result = new byte[4];
		
		public BitStreamReader( Stream stream )
		{
			SetStream( stream );
		}
		
		public BitStreamReader()
		{
			SetStream( new MemoryStream() );
			internalStream = stream;
		}
		
		public BitStreamReader( byte[] data )
		{
			SetContent( data );
		}
		
		public void SetStream( Stream stream, int numBits = 0 )
		{
			Close();
			
			this.stream = stream;
			
			Initialize();
			
			if( numBits != 0 )
			{
				this.numBits = numBits;
			}
		}
		
		public void SetContent( byte[] content, int numBits = 0 )
		{
			SetStream( new MemoryStream( content ), numBits );
			internalStream = stream;
		}
		
		private void Initialize()
		{
			readPosInCurrentByte = 0;
			currentReadByte = 0;
			// The bit budget defaults to the whole stream length, so reads stop at the byte
			// boundary unless SetStream was given a smaller bit count.
			numBits = stream.Length * 8;
			numBitsRead = 0;
		}
		
		public void Close()
		{
			if( internalStream != null )
			{
				internalStream.Dispose();
				internalStream = null;
			}
		}
		
		public BitStreamPosition Position
		{
			get
			{
				BitStreamPosition ret = new BitStreamPosition();
				ret.position = (int)stream.Position;
				ret.bitOffset = readPosInCurrentByte;
				// The stream has already moved past the byte currently being consumed, so one is
				// subtracted to point at that byte.
				if( ret.position > 0 && ret.bitOffset > 0 )
				{
					ret.position--;
				}
				return ret;
			}
		}
		
		public bool SerializeByteArray( byte[] bytes, int bitCount )
		{
			if( this.WouldReadPastEnd( bitCount ) )
			{
				return false;
			}
			
			int bitCountToGo = bitCount;
			
			// The buffer is cleared first so bits beyond bitCount stay zero when a partial value
			// is turned into an int or float.
			Array.Clear( bytes, 0, bytes.Length );
			
			// Leftover bits of a partly read byte are skipped so the array starts on a byte
			// boundary, matching the writer.
			if( readPosInCurrentByte > 0 )
			{
				byte temp = 0;
				SerializeByte( ref temp, 8 - readPosInCurrentByte );
			}
			
			// Whole bytes are copied straight from the stream; only the trailing partial byte goes
			// through the bit path. For example, 20 bits gives 2 whole bytes and then 4 bits.
			int numWholeBytes = bitCount / 8;
			if( numWholeBytes > 0 )
			{
				stream.Read( bytes, 0, numWholeBytes );
				numBitsRead += numWholeBytes * 8;
				bitCountToGo -= numWholeBytes * 8;
			}
			
			for( int i = numWholeBytes; bitCountToGo > 0; i++ )
			{
				int numBits = bitCountToGo >= 8 ? 8 : bitCountToGo;
				byte partialByte = 0;
				SerializeByte( ref partialByte, numBits );
				bytes[ i ] = partialByte;
				bitCountToGo -= numBits;
			}
			
			return true;
		}
		
		public bool SerializeByte( ref byte data, int bitCount )
		{
			if( WouldReadBitsPastEnd( bitCount ) )
			{
				return false;
			}
			
			if( readPosInCurrentByte == 0 )
			{
				ReadNextByte();
			}
			
			// When the request fits in the current byte, the low bitCount bits are taken and the
			// byte is shifted so the next read starts at bit zero.
			if( bitCount + readPosInCurrentByte <= 8 )
			{
				data = currentReadByte;
				data = ( byte )( data & ( byte )( ( 1 << bitCount ) - 1 ) );
				currentReadByte >>= bitCount;
				AdvanceReadPosition( bitCount );
			}
			
			else
			{
				/// You read enough of this byte to reach eight-bit alignment, update the read position
				int numFirstByteBits = 8 - readPosInCurrentByte;
				
				/// The remaining bits to read the second byte for. readPosInCurrentByte will be 0 from the end of the first byte
				int numSecondByteBits = bitCount - numFirstByteBits;
				
				// The high bits of the result come from the low bits of the next byte. For
				// example, at offset 5 a 6-bit read takes 3 bits here and 3 from the next byte.
				data = currentReadByte;
				ReadNextByte();
				
				/// read whatever bits are left from this byte (all of those remaining) and add it to make our return value
				byte extra = ( byte )( currentReadByte & ( 1 << numSecondByteBits ) - 1 );
				data = ( byte )( data | ( byte )( extra << numFirstByteBits ) );
				currentReadByte >>= numSecondByteBits;
				
				readPosInCurrentByte = numSecondByteBits;
			}
			
			return true;
		}
		
		public bool SerializeInt( ref int data, int bitCount = 32 )
		{
			if( WouldReadPastEnd( bitCount ) )
			{
				return false;
			}
			
			// The shared 4-byte buffer is decoded in the platform byte order by BitConverter, so
			// bitCount should not exceed 32.
			SerializeByteArray( result, bitCount );
			data = System.BitConverter.ToInt32( result, 0 );
			return true;
		}
		
		public bool SerializeUInt( ref uint data, int bitCount = 32 )
		{
			if( WouldReadPastEnd( bitCount ) )
			{
				return false;
			}
			
			this.SerializeByteArray( result, bitCount );
			data = System.BitConverter.ToUInt32( result, 0 );
			return true;
		}
		
		public bool SerializeInt32( ref int data, int bitCount = 32 )
		{
			if( WouldReadPastEnd( bitCount ) )
			{
				return false;
			}
			
			SerializeByteArray( result, bitCount );
			data = System.BitConverter.ToInt32( result, 0 );
			return true;
		}
		
		public bool SerializeUInt32( ref uint data, int bitCount = 32 )
		{
			if( WouldReadPastEnd( bitCount ) )
			{
				return false;
			}
			
			this.SerializeByteArray( result, bitCount );
			data = System.BitConverter.ToUInt32( result, 0 );
			return true;
		}
		
		public bool SerializeUInt16( ref ushort data, int bitCount = 16 )
		{
			if( WouldReadPastEnd( bitCount ) )
			{
				return false;
			}
			
			this.SerializeByteArray( result, bitCount );
			data = System.BitConverter.ToUInt16( result, 0 );
			return true;
		}
		
		public bool SerializeFloat( ref float data, int bitCount = 32 )
		{
			if( WouldReadPastEnd( bitCount ) )
			{
				return false;
			}
			
			this.SerializeByteArray( result, bitCount );
			data = System.BitConverter.ToSingle( result, 0 );
			return true;
		}
		
		public bool SerializeBool( ref bool data )
		{
			if( WouldReadBitsPastEnd( 1 ) )
			{
				return false;
			}
			
			byte temp = 0;
			SerializeByte( ref temp, 1 );
			// Any value other than 1 reads as false.
			data = temp == 1;
			return true;
		}
		
		public bool SerializeString( ref byte[] byteArray, int maxLength = 100 )
		{
			int length = 0;
			
			if( ! SerializeInt32( ref length, 32 ) )
			{
				return false;
			}
			
			// A negative or oversized length prefix is rejected before any payload bytes are read.
			if( length < 0 || length > maxLength )
			{
				return false;
			}
			
			if( byteArray != null )
			{
				// An array supplied by the caller is reused only if it is large enough; it is not
				// shrunk to the actual length.
				if( byteArray.Length < length )
				{
					return false;
				}
			}
			else
			{
				byteArray = new byte[ length ];
			}
			
			if( ! SerializeByteArray( byteArray, length * 8 ) )
			{
				return false;
			}
			
			return true;
		}
		
		public bool SerializeByteString( ref ByteString byteString, int maxLength = 100 )
		{
			if( SerializeString( ref byteString._byteValue, maxLength ) )
			{
				byteString.byteValue = byteString._byteValue;
				return true;
			}
			return false;
		}
		
		public void Seek( long position, int bitOffset )
		{
			// The bit counter is set to the seek point, so the end-of-stream check still counts
			// from the start of the stream.
			readPosInCurrentByte = 0;
			currentReadByte = 0;
			stream.Seek( position, SeekOrigin.Begin );
			numBitsRead = position * 8;
			// The bit offset is reached by reading and discarding that many bits.
			if( bitOffset > 0 )
			{
				byte temp = 0;
				this.SerializeByte( ref temp, bitOffset );
			}
		}
		
		public void Seek( BitStreamPosition position )
		{
			Seek( position.position, position.bitOffset );
		}
		
		private bool WouldReadPastEnd( int bits )
		{
			// Bits counted here include the whole of every byte fetched, so a partly consumed byte
			// counts as fully read.
			return this.numBitsRead + bits > this.numBits;
		}
		
		private bool WouldReadBitsPastEnd( int bits )
		{
			// Only the bits of the current byte that were actually consumed are counted.
			long bitsConsumed = this.numBitsRead - ( this.readPosInCurrentByte > 0 ? 8 - this.readPosInCurrentByte : 0 );
			return bitsConsumed + bits > this.numBits;
		}
		
		private void ReadNextByte()
		{
			int i = stream.ReadByte();
			currentReadByte = ( byte )i;
			this.numBitsRead += 8;
		}
		
		private void AdvanceReadPosition( int i )
		{
			this.readPosInCurrentByte += i;
			// The read position wraps to 0 so the next read fetches a new byte.
			if( this.readPosInCurrentByte == 8 )
			{
				this.readPosInCurrentByte = 0;
			}
		}
		
		/// Doesn't check for overflow like the other methods becir this is an internal use only method
		private void SerializeByteInternal( ref byte data, int bitCount )
		{
			// Are we starting to read from a byte boundary?
			if( this.readPosInCurrentByte == 0 )
			{
				ReadNextByte();
			}
			
			if( bitCount + this.readPosInCurrentByte <= 8 )
			{
				data = this.currentReadByte;
				data = ( byte )( data & ( byte )( ( 1 << bitCount ) - 1 ) );
				currentReadByte >>= bitCount;
				this.AdvanceReadPosition( bitCount );
			}
			
			else
			{
				/// You read enough of this byte to reach eight-bit alignment, update the read position
				int numFirstByteBits = 8 - readPosInCurrentByte;
				
				/// The remaining bits to read the second byte for. readPosInCurrentByte will be 0 from the end of the first byte
				int numSecondByteBits = bitCount - numFirstByteBits;
				
				data = currentReadByte;
				ReadNextByte();
				
				/// read whatever bits are left from this byte (all of those remaining) and add it to make our return value
				byte extra = ( byte )( currentReadByte & ( 1 << numSecondByteBits ) - 1 );
				data = ( byte )( data | ( byte )( extra << numFirstByteBits ) );
				currentReadByte >>= numSecondByteBits;
				
				readPosInCurrentByte = numSecondByteBits;
			}
		}
	}
}
