/*
 * Multiplexes message channels into single packets and splits incoming packets back out to them. A
 * Connection owns one channel per configured index and a single reusable ConnectionPacket. On
 * send, each channel fills its entry from a shrinking bit budget, filled entries are compacted to
 * the front, and the packet is bit-serialized. On receive, the same serializer reads into that
 * ConnectionPacket and each entry is dispatched to its channel. Messages are reference-counted
 * through MessageFactory, and ConnectionPacket.Free releases every message listed in the in-use
 * entries after each send or receive.
 */
using System;
using GameLogic.Utility;

namespace NetLib
{
    /// <summary>
    /// A pooled message from MessageFactory. data is a fixed buffer reused between uses, and
    /// bitLength says how many of its bits are payload.
    /// </summary>
    public class Message
    {
        public byte[] data;
        public int bitLength;
        public int channel;
        public ushort messageId;
        public int refCount;

        /// <summary>
        /// Resets only the header fields; data keeps its old bytes, because bitLength limits what
        /// is read or written.
        /// </summary>
        public void Initialize()
        {
            this.bitLength = 0;
            this.channel = 0;
            this.messageId = 0;
            this.refCount = 0;
        }
    }

    /// <summary>
    /// One packet image shared by GeneratePacket and ProcessPacket. Only entries 0 to
    /// numChannelsWithData−1 are in use.
    /// </summary>
    public class ConnectionPacket
    {
        public int numChannelsWithData;
        public ChannelPacketData[] channelPacketData;
        public MessageFactory messageFactory;

        public ConnectionPacket(MessageFactory messageFactory, int numChannels)
        {
            this.numChannelsWithData = 0;
            this.channelPacketData = new ChannelPacketData[numChannels];
            this.messageFactory = messageFactory;

            for (int i = 0; i < numChannels; ++i)
            {
                ChannelPacketData packetData = new ChannelPacketData();
                // The array length also caps numMessages when reading, so an incoming entry that
                // claims more than 100 messages is rejected.
                packetData.messages = new Message[100]; // up to 100 messages per-channel. this is LOTS.
                this.channelPacketData[i] = packetData;
            }
        }

        /// <summary>
        /// Only the counts are reset. Old Message references stay in the arrays but are ignored,
        /// because each numMessages is zero.
        /// </summary>
        public void Initialize()
        {
            numChannelsWithData = 0;
            foreach (ChannelPacketData channelPacketData in this.channelPacketData)
            {
                channelPacketData.Initialize();
            }
        }

        // releases all messages with remaining reference count in connection packet
        public void Free()
        {
            // Walks only the first numChannelsWithData entries. It therefore relies on
            // GeneratePacket moving filled entries to the front, and on the read path leaving the
            // counts at exactly what it allocated.
            for (int i = 0; i < numChannelsWithData; ++i)
            {
                ChannelPacketData packetData = this.channelPacketData[i];
                for (int j = 0; j < packetData.numMessages; ++j)
                {
                    Message message = packetData.messages[j];
                    this.messageFactory.Release(message);
                }
            }
        }
    }

    public class ChannelPacketData
    {
        public int channelIndex;
        public int numMessages;
        public Message[] messages;

        public void Initialize()
        {
            this.channelIndex = 0;
            this.numMessages = 0;
        }
    }

    internal class Connection
    {
        private ServerConfig serverConfig;
        internal IChannel[] channels;
        private ConnectionPacket connectionPacket;
        private BitStreamWriter bitStreamWriter;
        private BitStreamReader bitStreamReader;
        private MessageFactory messageFactory;

        public Connection(ServerConfig serverConfig, MessageFactory messageFactory, double time)
        {
            // MAX_CHANNELS is 10, so 0 to 10 channels are accepted; with 0 channels
            // numChannelsWithData stays 0 and no packet is ever written.
            if (serverConfig.numChannels < 0 || serverConfig.numChannels > Constants.MAX_CHANNELS)
                throw new ArgumentOutOfRangeException("Configuration error. channelIndex must be >= 0 and < numChannels");

            this.serverConfig = serverConfig;

            // The send and receive paths share this image, so GeneratePacket and ProcessPacket
            // must not run interleaved.
            this.connectionPacket = new ConnectionPacket(messageFactory, serverConfig.numChannels);

            this.channels = new IChannel[serverConfig.numChannels];

            this.bitStreamReader = new BitStreamReader();
            this.bitStreamWriter = new BitStreamWriter();

            this.messageFactory = messageFactory;

            for (int i = 0; i < serverConfig.numChannels; ++i)
            {
                ChannelConfig channelConfig = serverConfig.channelConfigs[i];

                // create a channel according to the configured type for this index
                switch (channelConfig.channelType)
                {
                    case ChannelType.UnreliableUnordered:
                        this.channels[i] = new UnreliableUnorderedChannel(messageFactory, channelConfig, i, time);
                        break;

                    case ChannelType.ReliableOrdered:
                        this.channels[i] = new ReliableOrderedChannel(messageFactory, channelConfig, i, time);
                        break;
                }
            }
        }

        // queues a message to be sent. blocks if the message queue for the channel is full
        public void SendMessage(int channelIndex, byte[] data, int bitLength)
        {
            if (channelIndex < 0 || channelIndex >= this.channels.Length)
                throw new ArgumentOutOfRangeException("channelIndex must be >= 0 and < numChannels");

            // Neither channel type blocks. A full queue or data larger than a message buffer makes
            // the channel drop the message without error.
            this.channels[channelIndex].SendMessage(data, bitLength);
        }

        // returns NULL if no message could be received on channel
        public Message ReceiveMessage(int channelIndex)
        {
            if (channelIndex < 0 || channelIndex >= this.channels.Length)
                throw new ArgumentOutOfRangeException("channelIndex must be >= 0 and < numChannels");

            // A returned message keeps a reference that the caller hands back through FreeMessage.
            return this.channels[channelIndex].ReceiveMessage();
        }

        // release the message. MUST be called after you have finished with a message returned by ReceiveMessage
        public void FreeMessage(Message message)
        {
            messageFactory.Release(message);
        }

        /// <summary>
        /// Channels are asked in index order, and each sees only the bits earlier channels left.
        /// For example, with 409600 bits, if channel 0 uses 1000 then channel 1 gets 408600.
        /// </summary>
        public void GeneratePacket(DataStream stream, int availableBits, ushort packetSequence)
        {
            this.connectionPacket.Initialize();

            // generate a connection packet that has messages for each channel in it
            for (int channelIndex = 0; channelIndex < this.channels.Length; ++channelIndex)
            {
                IChannel channel = this.channels[channelIndex];
                ChannelPacketData channelPacketData = this.connectionPacket.channelPacketData[channelIndex];

                channelPacketData.channelIndex = channelIndex;

                int usedBits = channel.GetPacketData(channelPacketData, availableBits, packetSequence);
                if (usedBits > 0)
                {
                    availableBits -= usedBits;

                    this.connectionPacket.numChannelsWithData++;
                }
            }

            // array compress channel packets in connection packet
            // iterate through array and find first empty channel data. if we don't hit a channel with messages,
            // we have nothing left to compress.

            if (this.connectionPacket.numChannelsWithData > 0)
            {
                // Example with 4 channels where only 1 and 3 have data: i=0 swaps with 1, and i=1
                // moves on to index 2 and swaps with 3. Channels 1 and 3 then sit at slots 0 and
                // 1, each still carrying its own channelIndex.
                int channelFilledIndex = 0;
                for (int i = 0; i < serverConfig.numChannels; ++i)
                {
                    ChannelPacketData channelPacketData = this.connectionPacket.channelPacketData[i];

                    if (channelPacketData.numMessages == 0)
                    {
                        channelFilledIndex = Math.Max(channelFilledIndex, i + 1);

                        // iterate to find a channel that has messages
                        for (; channelFilledIndex < serverConfig.numChannels; ++channelFilledIndex)
                        {
                            ChannelPacketData tempPacketData = this.connectionPacket.channelPacketData[channelFilledIndex];

                            if (tempPacketData.numMessages > 0)
                            {
                                // swap these channel packets
                                this.connectionPacket.channelPacketData[i] = tempPacketData;
                                this.connectionPacket.channelPacketData[channelFilledIndex] = channelPacketData;
                                break;
                            }
                        }

                        // Once the swap source is the last index, nothing further can be pulled
                        // forward.
                        if (channelFilledIndex == serverConfig.numChannels - 1)
                        {
                            break;
                        }
                    }
                    else
                    {
                        channelFilledIndex++;
                    }
                }

                // A packet is written only when some channel had data; otherwise the stream keeps
                // the numBytes of 0 set by Client.SendPackets.
                WritePacket(stream, this.connectionPacket);
            }

            // Drops the packet's hold on every listed message. Reliable messages stay alive
            // through the send buffer's own reference. Unreliable ones were never acquired, so
            // this release ends the reference they carried from the send queue.
            this.connectionPacket.Free();
        }

        // returns true if packet was valid, meaning we successfully processed it
        public virtual bool ProcessPacket(DataStream stream)
        {
            bool success = false;

            // ReadPacket keeps the counts equal to what it allocated even when it fails, so the
            // Free below releases exactly those messages either way.
            if (ReadPacket(stream))
            {
                for (int i = 0; i < connectionPacket.numChannelsWithData; ++i)
                {
                    ChannelPacketData packetData = this.connectionPacket.channelPacketData[i];
                    if (packetData.numMessages > 0)
                    {
                        // After compaction, entry i need not belong to channel i; channelIndex
                        // comes from the packet and was bounds-checked while reading.
                        channels[packetData.channelIndex].ProcessPacketData(packetData);
                    }
                }

                // each message could have been acquired several times while it was read for several different channels.
                // release these references, so that only the reference for this message in each channel remains.
                success = true;
            }

            // Channels that kept a message acquired their own reference, so this release leaves
            // only theirs.
            this.connectionPacket.Free();

            return success;
        }

        /// <summary>
        /// Each ack goes to every channel, numAcks × numChannels calls in all. Unreliable channels
        /// ignore it, and reliable ones look the sequence up in their own sent-packet buffer.
        /// </summary>
        public unsafe void ProcessAcks(ushort* acks, int numAcks)
        {
            for (int i = 0; i < numAcks; ++i)
            {
                for (int j = 0; j < this.serverConfig.numChannels; ++j)
                {
                    channels[j].ProcessAck(acks[i]);
                }
            }
        }

        private void WritePacket(DataStream stream, ConnectionPacket connectionPacket)
        {
            // The writer targets the stream's MemoryStream, which wraps the stream's data array,
            // so the bytes end up where the endpoint reads them.
            this.bitStreamWriter.SetStream(stream.memoryStream);
            bool serializeResult = this.SerializeConnectionPacket<BitStreamWriter>(this.bitStreamWriter, this.messageFactory);
            this.bitStreamWriter.Flush();

            // If serialization fails, numBytes stays 0 and the caller sends nothing.
            stream.numBytes = 0;
            if (serializeResult)
                stream.numBytes = this.bitStreamWriter.GetBytesProcessed();
        }

        private bool ReadPacket(DataStream stream)
        {
            // Clearing the counts first means a failure part-way through leaves the later entries
            // at zero messages for Free.
            this.connectionPacket.Initialize();

            // The bit limit is numBytes × 8, so reading stops at the received payload rather than
            // at the end of the buffer.
            this.bitStreamReader.SetStream(stream.memoryStream, stream.numBytes * 8);
            bool serializeResult = this.SerializeConnectionPacket<BitStreamReader>(this.bitStreamReader, this.messageFactory);
            return serializeResult;
        }

        public void AdvanceTime(double time)
        {
            for (int i = 0; i < this.serverConfig.numChannels; ++i)
            {
                channels[i].AdvanceTime(time);
            }
        }

        public void Reset()
        {
            for (int i = 0; i < channels.Length; ++i)
            {
                channels[i].Reset();
            }
        }

        // ------------------------------------------------------------------------

        private bool SerializeConnectionPacket<T>(T stream,
            MessageFactory messageFactory) where T : IBitStream
        {
            // The same code writes and reads. A writer takes its values from the ref fields and a
            // reader fills them in. The layout is a 32-bit entry count, then for each entry a
            // 32-bit channelIndex and that channel type's block.
            bool result;

            result = stream.SerializeInt(ref this.connectionPacket.numChannelsWithData, 32);
            if (!result)
                return false;

            // A malformed count, such as 5 with 4 entries, is rejected and reset to 0 so that Free
            // walks nothing.
            if (this.connectionPacket.numChannelsWithData < 0 ||
                this.connectionPacket.numChannelsWithData > this.connectionPacket.channelPacketData.Length)
            {
                this.connectionPacket.numChannelsWithData = 0;
                return false;
            }

            for (int i = 0; i < this.connectionPacket.numChannelsWithData; ++i)
            {
                ChannelPacketData channelPacketData = this.connectionPacket.channelPacketData[i];

                result = stream.SerializeInt(ref channelPacketData.channelIndex, 32);
                if (!result)
                    return false;

                // Both bounds are checked because channels and channelConfigs are indexed with the
                // same value.
                if (channelPacketData.channelIndex < 0 ||
                    channelPacketData.channelIndex >= this.channels.Length ||
                    channelPacketData.channelIndex >= this.serverConfig.channelConfigs.Length)
                    return false;

                // The block format is chosen by the receiver's own config for that index, so both
                // ends need the same channel type at each index.
                switch (this.serverConfig.channelConfigs[channelPacketData.channelIndex].channelType)
                {
                    case ChannelType.UnreliableUnordered:
                        if (!SerializeUnreliableUnorderedConnectionPacket<T>(stream, messageFactory, channelPacketData))
                            return false;
                        break;

                    case ChannelType.ReliableOrdered:
                        if (!SerializeReliableOrderedConnectionPacket<T>(stream, messageFactory, channelPacketData))
                            return false;
                        break;
                }
            }

            return true;
        }

        private bool SerializeUnreliableUnorderedConnectionPacket<T>(T stream,
            MessageFactory messageFactory, ChannelPacketData packetData) where T : IBitStream
        {
            bool result;

            // Unreliable block: a 32-bit message count, then for each message a 32-bit bitLength
            // and that many data bits, with no message id.
            result = stream.SerializeInt(ref packetData.numMessages, 32);
            if (!result)
                return false;

            if (packetData.numMessages < 0 || packetData.numMessages > packetData.messages.Length)
            {
                packetData.numMessages = 0;
                return false;
            }

            for (int i = 0; i < packetData.numMessages; ++i)
            {
                if (stream.IsReading())
                {
                    // Each message is allocated before its fields are read, which is why a failure
                    // passes i + 1 to FailMessages.
                    Message message = messageFactory.New();
                    message.channel = packetData.channelIndex;
                    packetData.messages[i] = message;
                }

                Message writeMessage = packetData.messages[i];

                result = stream.SerializeInt(ref writeMessage.bitLength, 32);
                if (!result || !IsBitLengthInRange(writeMessage))
                    return FailMessages<T>(stream, packetData, i + 1);

                result = stream.SerializeByteArray(writeMessage.data, writeMessage.bitLength);
                if (!result)
                    return FailMessages<T>(stream, packetData, i + 1);
            }

            return true;
        }

        private static bool IsBitLengthInRange(Message message)
        {
            // The cast to long keeps data.Length × 8 from overflowing int; a 1024-byte buffer
            // allows bitLength from 0 to 8192.
            return message.bitLength >= 0 && message.bitLength <= (long)message.data.Length * 8;
        }

        // when reading, keep only the messages acquired so far so that ConnectionPacket.Free() releases exactly those
        private static bool FailMessages<T>(T stream, ChannelPacketData packetData, int numMessagesRead) where T : IBitStream
        {
            if (stream.IsReading())
                packetData.numMessages = numMessagesRead;
            return false;
        }

        private bool SerializeReliableOrderedConnectionPacket<T>(T stream,
            MessageFactory messageFactory, ChannelPacketData packetData) where T : IBitStream
        {
            bool result;

            // Reliable block: the same as the unreliable one, plus a 16-bit messageId before each
            // bitLength, which the receiver uses for ordering and for dropping duplicates.
            result = stream.SerializeInt(ref packetData.numMessages, 32);
            if (!result)
                return false;

            if (packetData.numMessages < 0 || packetData.numMessages > packetData.messages.Length)
            {
                packetData.numMessages = 0;
                return false;
            }

            for (int i = 0; i < packetData.numMessages; ++i)
            {
                if (stream.IsReading())
                {
                    Message message = messageFactory.New();
                    message.channel = packetData.channelIndex;
                    packetData.messages[i] = message;
                }

                Message writeMessage = packetData.messages[i];

                result = stream.SerializeUInt16(ref writeMessage.messageId, 16);
                if (!result)
                    return FailMessages<T>(stream, packetData, i + 1);

                result = stream.SerializeInt(ref writeMessage.bitLength, 32);
                if (!result || !IsBitLengthInRange(writeMessage))
                    return FailMessages<T>(stream, packetData, i + 1);

                result = stream.SerializeByteArray(writeMessage.data, writeMessage.bitLength);
                if (!result)
                    return FailMessages<T>(stream, packetData, i + 1);
            }

            return true;
        }
    }
}
