/*
 * Packs values into a stream bit by bit, least significant bit first. Bits collect in a pending
 * byte, counted by bitsWritten, and the byte goes to the stream once eight bits are filled.
 * Multi-byte values are copied into a four-byte buffer in machine byte order and passed to
 * SerializeByteArray. That method first pads the pending byte with zeros up to a byte boundary,
 * then writes whole bytes directly, then sends any leftover bits through SerializeByte. Flush
 * emits a partial byte, and GetFullStream flushes, returns everything written and empties a stream
 * the writer created itself.
 */
using System;

using System.IO;

namespace GameLogic.Utility
{
	public class BitStreamWriter : IBitStream
	{
		public bool IsReading()
		{
			return false;
		}
		
		public bool IsWriting()
		{
			return true;
		}
		
		public Stream stream;
		
		/// <summary>
		/// Set only when the writer created the stream itself; Close disposes this one and never a
		/// stream passed in by a caller.
		/// </summary>
		private Stream internalStream;
		
		private byte currentWriteByte;
		
		/// <summary>
		/// Bits already placed in currentWriteByte, 0 to 7 between calls; reaching 8 writes the
		/// byte and resets this to 0.
		/// </summary>
		private int bitsWritten = 0;
		
		public int GetBytesProcessed() {
			return (int)this.stream.Position;
		}
		
		/// <summary>
		/// Scratch buffer for the numeric methods; it is four bytes long, so a bitCount above 32
		/// runs past its end.
		/// </summary>
		private byte[] managedByteArray = new byte[ 4 ];
		
		public BitStreamWriter( Stream stream )
		{
			this.stream = stream;
		}
		
		public BitStreamWriter()
		{
			stream = new MemoryStream();
			internalStream = stream;
		}
		
		public void SetStream( Stream stream )
		{
			// Close runs first so pending bits reach the old stream and an owned stream is
			// disposed before it is replaced.
			Close();
			
			Initialize();
			
			this.stream = stream;
		}
		
		public void Close()
		{
			this.Flush();
			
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
				// Example: 11 bits written to a fresh stream give position 1 and bitOffset 3,
				// since the first byte was emitted and three bits wait in the pending byte.
				return new BitStreamPosition()
				{
					position = (int)stream.Position,
					bitOffset = bitsWritten
				};
			}
		}
		
		private void Initialize()
		{
			currentWriteByte = 0;
			bitsWritten = 0;
		}
		
		public bool SerializeByteArray( byte[] byteArray, int bitCount )
		{
			int bitCountToGo = bitCount;
			
			// Zero bits pad the pending byte out so the whole bytes below land byte-aligned;
			// writing 3 bits and then an array costs 5 padding bits.
			if( bitsWritten > 0 )
			{
				byte temp = 0;
				SerializeByte( ref temp, 8 - bitsWritten );
			}
			
			int numWholeBytes = bitCount / 8;
			if( numWholeBytes > 0 )
			{
				stream.Write( byteArray, 0, numWholeBytes );
				bitCountToGo -= numWholeBytes * 8;
			}
			
			// Writes the bits of a partial last byte; for example, bitCount 12 writes byteArray[0]
			// whole, then the low 4 bits of byteArray[1].
			for( int i = numWholeBytes; bitCountToGo > 0; i++ )
			{
				int numBits = bitCountToGo >= 8 ? 8 : bitCountToGo;
				byte partialByte = byteArray[ i ];
				SerializeByte( ref partialByte, numBits );
				byteArray[ i ] = partialByte;
				bitCountToGo -= numBits;
			}
			
			return true;
		}
		
		public bool SerializeByte( ref byte content, int numberOfBitsToWrite = 8)
		{
			if( numberOfBitsToWrite > 8 )
			{
				throw new ArgumentOutOfRangeException( "bitCount must be <= 8" );
			}
			
			int numberOfBitsLeft = 8 - bitsWritten;
			
			if( numberOfBitsToWrite <= numberOfBitsLeft )
			{
				byte temp = content;
				// Mask, then shift into place: with bitsWritten 3 and 4 bits of 0xFF, temp becomes
				// 0x0F << 3 = 0x78.
				temp	&= ( byte )( ( 1 << numberOfBitsToWrite ) - 1 );
				temp	<<= bitsWritten;
				
				currentWriteByte	|= temp;
				
				bitsWritten			+= numberOfBitsToWrite;
				if( bitsWritten == 8 )
				{
					stream.WriteByte( currentWriteByte );
					currentWriteByte = 0;
					bitsWritten = 0;
				}
			}
			
			else
			{
				/// Create a bitmask of bits taking up one less than the remaining number of bits left in the byte
				int numberOfBitsNextByte = numberOfBitsToWrite - numberOfBitsLeft;
				
				/// Take the first n bits off the content and write it to the number of remaining bits left in the current write byte, and then writes the full currentWriteByte
				currentWriteByte	|= ( byte )( content << bitsWritten );
				// Example: with bitsWritten 6, writing 5 bits of 0b10111 puts its low two bits
				// into bits 6 and 7 of this byte, then leaves 0b101 pending with bitsWritten 3.
				stream.WriteByte( currentWriteByte );
				
				/// Since we have written a full byte, shift the bits out of the way we wrote the the byte above, and leaving us with the bits that will remain for the next byte
				currentWriteByte	= ( byte )( content >> numberOfBitsLeft );
				
				/// Mask the bits we haven't written yet so nothing funny gets written
				currentWriteByte	&= ( byte )( ( 1 << numberOfBitsNextByte ) - 1 );
				
				/// Update the write pointer
				bitsWritten			= numberOfBitsNextByte;
			}
			
			return true;
		}
		
		public bool SerializeInt( ref int data, int bitCount = 32 )
		{
			int value = data;
			unsafe
			{
				// Copies the value into the buffer in the host's byte order; the reader rebuilds
				// it with BitConverter, which uses the same order.
				fixed( byte* bufferPtr = managedByteArray )
				{
					int* valuePtr = ( int* )bufferPtr;
					*valuePtr = value;
				}
			}
			
			SerializeByteArray( managedByteArray, bitCount );
			
			return true;
		}
		
		public bool SerializeUInt( ref uint data, int bitCount = 32 )
		{
			uint value = data;
			unsafe
			{
				fixed( byte* bufferPtr = managedByteArray )
				{
					// Reinterprets the uint's bits as an int so the four bytes are copied
					// unchanged.
					int* valuePtr = ( int* )bufferPtr;
					*valuePtr = *( ( int* )&value );
				}
			}
			
			SerializeByteArray( managedByteArray, bitCount );
			
			return true;
		}
		
		public bool SerializeInt32( ref int data, int bitCount = 32 )
		{
			int value = data;
			unsafe
			{
				fixed( byte* bufferPtr = managedByteArray )
				{
					int* valuePtr = ( int* )bufferPtr;
					*valuePtr = value;
				}
			}
			
			SerializeByteArray( managedByteArray, bitCount );
			
			return true;
		}
		
		public bool SerializeUInt32( ref uint data, int bitCount = 32 )
		{
			uint value = data;
			unsafe
			{
				fixed( byte* bufferPtr = managedByteArray )
				{
					int* valuePtr = ( int* )bufferPtr;
					*valuePtr = *( ( int* )&value );
				}
			}
			
			SerializeByteArray( managedByteArray, bitCount );
			
			return true;
		}
		
		public bool SerializeUInt16( ref ushort data, int bitCount = 16 )
		{
			ushort value = data;
			unsafe
			{
				// Only the first two buffer bytes are refreshed here.
				fixed( byte* bufferPtr = managedByteArray )
				{
					ushort* valuePtr = ( ushort* )bufferPtr;
					*valuePtr = value;
				}
			}
			
			SerializeByteArray( managedByteArray, bitCount );
			
			return true;
		}
		
		public bool SerializeFloat( ref float data, int bitCount = 32 )
		{
			float value = data;
			unsafe
			{
				fixed( byte* bufferPtr = managedByteArray )
				{
					int* valuePtr = ( int* )bufferPtr;
					*valuePtr = *( ( int* ) &value );
				}
			}
			
			// All 32 bits are written whatever bitCount says.
			SerializeByteArray( managedByteArray, 32 );
			
			return true;
		}
		
		public bool SerializeBool( ref bool data )
		{
			byte bitValue = data ? ( byte )1 : ( byte )0;
			// A single bit with no alignment padding, unlike the multi-byte methods.
			SerializeByte( ref bitValue, 1 );
			return true;
		}
		
		public bool SerializeString( ref byte[] byteArray, int maxLength = 100 )
		{
			// Checked before anything is written, so a rejected string leaves the stream
			// untouched; a null array throws here.
			if( byteArray.Length > maxLength )
			{
				return false;
			}
			
			int length = byteArray.Length;
			
			// The length goes out as a 32-bit prefix, followed by the bytes themselves.
			if( ! SerializeInt( ref length, 32 ) )
			{
				return false;
			}
			
			if( ! SerializeByteArray( byteArray, length * 8 ) )
			{
				return false;
			}
			
			return true;
		}
		
		public bool SerializeByteString( ref ByteString byteString, int maxLength = 100 )
		{
			// Only the byte field is written, so it has to match the string, as the ByteString
			// setters keep it.
			return SerializeString( ref byteString._byteValue, maxLength );
		}
		
		public void Seek( long position, int bitOffset )
		{
			// Initialize drops any pending bits without writing them; call Flush first to keep
			// them.
			Initialize();
			stream.Seek( position, SeekOrigin.Begin );
			// The bits already below the offset in that byte are loaded into the pending byte so
			// they are kept when it is written.
			if( bitOffset > 0 )
			{
				// This read needs a readable stream; at end of stream the pending byte stays zero.
				int existing = stream.ReadByte();
				if( existing >= 0 )
				{
					currentWriteByte = ( byte )( existing & ( ( 1 << bitOffset ) - 1 ) );
				}
				// Returns to the start of the byte so that, once completed, it overwrites the old
				// byte in place.
				stream.Seek( position, SeekOrigin.Begin );
			}
			bitsWritten = bitOffset;
		}
		
		public void Seek( BitStreamPosition position )
		{
			Seek( position.position, position.bitOffset );
		}
		
		public void Flush()
		{
			// A partial byte goes out with its unused high bits zero, so flushing mid-stream makes
			// the next write start on a fresh byte.
			if( bitsWritten > 0 )
			{
				stream.WriteByte( currentWriteByte );
				
				this.Initialize();
			}
			
			stream.Flush();
		}
		
		public byte[] GetFullStream()
		{
			Flush();
			
			// After the flush, Length covers every bit written, rounded up to whole bytes.
			byte[] bytes = new byte[ stream.Length ];
			
			GetFullStream( bytes );
			
			return bytes;
		}
		
		public void GetFullStream( byte[] buffer )
		{
			Flush();
			
			stream.Seek( 0, SeekOrigin.Begin );
			
			// The buffer must hold at least stream.Length bytes.
			stream.Read( buffer, 0, ( int )stream.Length );
			
			// Only a writer-owned stream is emptied, which lets the writer be reused; a caller's
			// stream keeps its contents, with its position at the end after the read.
			if( internalStream != null )
			{
				internalStream.SetLength( 0 );
			}
		}
	}
}
