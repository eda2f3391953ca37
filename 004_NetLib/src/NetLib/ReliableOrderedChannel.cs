/*
 * Delivers messages in order, resending each until a packet containing it is acked. Sent messages
 * wait in a send buffer keyed by message id. Each outgoing packet records its message ids under
 * the endpoint's packet sequence, so ProcessAck can release and remove exactly those messages.
 * Received messages are held in a receive buffer keyed by id and handed out only in consecutive id
 * order.
 */
using System;

namespace NetLib
{
    public class ReliableOrderedChannel : IChannel
    {
        public ChannelConfig channelConfig;
        public int channelIndex;
        private double time;

        internal SequenceBuffer<MessageSendBufferEntry> messageSendBuffer;
        private SequenceBuffer<MessageReceiveBufferEntry> messageReceiveBuffer;
        private SequenceBuffer<SentPacketEntry> sentPacketBuffer;
        /// <summary>
        /// Flat table with maxMessageQueue id slots for each sent-packet slot; its size is
        /// sentPacketBufferSize × maxMessageQueue.
        /// </summary>
        private ushort[] sentPacketMessageIds;
        /// <summary>
        /// Next id to assign; as a ushort it wraps from 65535 to 0.
        /// </summary>
        private ushort messageSendId;
        /// <summary>
        /// The only id ReceiveMessage will hand out next.
        /// </summary>
        private ushort messageReceiveId;
        /// <summary>
        /// Lowest id that may still be unacked; sending scans from here.
        /// </summary>
        private ushort oldestUnackedMessageId;

        private MessageFactory messageFactory;

        public ReliableOrderedChannel(MessageFactory messageFactory, ChannelConfig channelConfig, int channelIndex, double time)
        {
            this.channelConfig = channelConfig;

            this.messageSendBuffer = new SequenceBuffer<MessageSendBufferEntry>(
                channelConfig.maxMessageQueue);
            this.messageReceiveBuffer = new SequenceBuffer<MessageReceiveBufferEntry>(
                channelConfig.maxMessageQueue);
            this.sentPacketBuffer = new SequenceBuffer<SentPacketEntry>(
                channelConfig.sentPacketBufferSize);
            this.sentPacketMessageIds = new ushort[channelConfig.sentPacketBufferSize * channelConfig.maxMessageQueue];

            this.messageFactory = messageFactory;

            this.channelIndex = channelIndex;
            this.time = time;
        }

        // just inserts into send buffer, doesn't actually send
        public void SendMessage(byte[] data, int bitLength)
        {
            // Rounds up to whole bytes: a bitLength of 13 needs 2 bytes.
            int dataBytes = (bitLength + 7) / 8;

            // If the buffer slot for the next id is still taken, the message is dropped without
            // error.
            if (!CanSendMessage())
            {
                return;
            }

            Message message = messageFactory.New();
            if (message == null)
            {
                return;
            }

            if (dataBytes <= message.data.Length)
            {
                System.Buffer.BlockCopy(data, 0, message.data, 0, dataBytes);

                MessageSendBufferEntry sendEntry;
                sendEntry = this.messageSendBuffer.Insert(this.messageSendId);

                message.bitLength = bitLength;
                message.channel = this.channelIndex;
                message.messageId = this.messageSendId;

                sendEntry.message = message;
                // −1 makes the message due on the first send pass once time exceeds
                // messageResendTime − 1.
                sendEntry.timeLastSent = -1.0;

                this.messageSendId++;
            }
            else
            {
                messageFactory.Release(message);
            }
        }

        // pops a message from the receive buffer
        public Message ReceiveMessage()
        {
            // Only the exact next id is returned. A missing id holds back every later one, and
            // that is what keeps delivery in order.
            MessageReceiveBufferEntry receiveEntry = this.messageReceiveBuffer.Find(
                this.messageReceiveId);

            if (receiveEntry == null)
            {
                return null;
            }

            this.messageReceiveBuffer.Remove(this.messageReceiveId);
            this.messageReceiveId++;

            return receiveEntry.message;
        }

        // writes message data for this channel, returns number of bits used
        public int GetPacketData(ChannelPacketData packetData, int availableBits, ushort packetSequence)
        {
            if (!HasMessageToSend())
            {
                return 0;
            }

            // At most maxMessageQueue messages can go in one packet, the same number as each
            // packet's slot in sentPacketMessageIds.
            ushort[] messageIds = new ushort[this.channelConfig.maxMessageQueue];
            int numMessageIds = 0;
            int usedBits = GetMessagesToSend(messageIds, ref numMessageIds, availableBits);
            if (numMessageIds > 0)
            {
                GetMessagePacketData(packetData, messageIds, numMessageIds);
                AddMessagesToSendQueue(messageIds, numMessageIds, packetSequence);

                return usedBits;
            }

            return 0;
        }

        // process messages in the packet data for this channel
        public void ProcessPacketData(ChannelPacketData packetData)
        {
            ushort minMessageID = this.messageReceiveId;
            // Window example: messageReceiveId 10 and maxMessageQueue 64 accept ids 10 to 73; ids
            // outside it are ignored.
            ushort maxMessageID = (ushort)(this.messageReceiveId + (this.channelConfig.maxMessageQueue - 1));

            for (int i = 0; i < packetData.numMessages; ++i)
            {
                Message message = packetData.messages[i];

                if (Sequence.LessThan(message.messageId, minMessageID) || Sequence.GreaterThan(message.messageId, maxMessageID))
                {
                    continue;
                }

                // Resent copies of an id already buffered are skipped, so each id is stored once.
                if (this.messageReceiveBuffer.Find(message.messageId) != null)
                {
                    continue;
                }

                MessageReceiveBufferEntry receiveEntry;
                receiveEntry = this.messageReceiveBuffer.Insert(message.messageId);

                if (receiveEntry == null)
                {
                    continue;
                }

                receiveEntry.message = message;
                // Acquire keeps the message alive after the packet's Free; ReceiveMessage passes
                // this reference to the caller.
                messageFactory.Acquire(message);
            }
        }

        // acks messages in this channel
        public void ProcessAck(ushort ack)
        {
            // An ack for an unrecorded or overwritten sequence finds nothing and does nothing.
            SentPacketEntry sentPacketEntry = this.sentPacketBuffer.Find(ack);
            if (sentPacketEntry != null)
            {
                for (int i = 0; i < sentPacketEntry.numMessageIds; ++i)
                {
                    ushort sentMessageId = this.sentPacketMessageIds[sentPacketEntry.sentMessageIdsStartIndex + i];
                    MessageSendBufferEntry messageSendBufferEntry = this.messageSendBuffer.Find(sentMessageId);

                    // A message sent in several packets is released only for the first acked
                    // packet, because it is removed here.
                    if (messageSendBufferEntry != null)
                    {
                        // remove this reference. the user still has one more reference until he explicitly releases it.
                        messageFactory.Release(messageSendBufferEntry.message);
                        this.messageSendBuffer.Remove(sentMessageId);

                        UpdateOldestUnackedMessageId();
                    }
                }
            }
        }

        // Reset to clean state for reuse
        public void Reset()
        {
            // Releases every message either buffer still holds before the buffers and counters are
            // cleared.
            for (int i = 0; i < this.messageSendBuffer.size; ++i)
            {
                MessageSendBufferEntry messageSendBufferEntry = this.messageSendBuffer.GetAtIndex(i);
                if (messageSendBufferEntry != null && messageSendBufferEntry.message != null)
                {
                    messageFactory.Release(messageSendBufferEntry.message);
                }
            }

            for (int i = 0; i < this.messageReceiveBuffer.size; ++i)
            {
                MessageReceiveBufferEntry messageReceiveBufferEntry = this.messageReceiveBuffer.GetAtIndex(i);
                if (messageReceiveBufferEntry != null && messageReceiveBufferEntry.message != null)
                {
                    messageFactory.Release(messageReceiveBufferEntry.message);
                }
            }

            this.messageSendBuffer.Reset();
            this.messageReceiveBuffer.Reset();
            this.sentPacketBuffer.Reset();
            this.messageSendId = 0;
            this.messageReceiveId = 0;
            this.oldestUnackedMessageId = 0;
        }

        public bool CanSendMessage()
        {
            return this.messageSendBuffer.Available(this.messageSendId);
        }

        public void AdvanceTime(double time)
        {
            this.time = time;
        }

        // ------------------------------------------------------------------------

        bool HasMessageToSend()
        {
            // Ids from oldestUnackedMessageId up to messageSendId may still be waiting; when the
            // two are equal, nothing is.
            return this.oldestUnackedMessageId == this.messageSendId ? false : true;
        }

        int GetMessagesToSend(ushort[] messageIds, ref int numMessageIds, int availableBits)
        {
            numMessageIds = 0;
            float resendRoundTripTime = this.channelConfig.messageResendTime;
            int messageLimit = this.channelConfig.maxMessageQueue;
            int usedBits = 0;
            int giveUpBits = 32;

            for (int i = 0; i < messageLimit; ++i)
            {
                // Stops when 32 bits or fewer remain. For example, with availableBits 100 and
                // usedBits 70, the remaining 30 ends the scan.
                if ((availableBits - usedBits) <= giveUpBits)
                {
                    break;
                }

                ushort messageId = (ushort)(this.oldestUnackedMessageId + i);
                MessageSendBufferEntry messageSendBufferEntry = this.messageSendBuffer.Find(messageId);

                // A message is due if it was never sent or its last send is older than
                // messageResendTime. With a resend time of 0.1, a message sent at 5.0 is due again
                // only after 5.1.
                if (messageSendBufferEntry != null &&
                    messageSendBufferEntry.timeLastSent + resendRoundTripTime < this.time)
                {
                    Message message = messageSendBufferEntry.message;
                    // A message that does not fit is skipped, not a reason to stop, so smaller
                    // later messages can still fill the space.
                    if ((usedBits + message.bitLength) <= availableBits)
                    {
                        usedBits += message.bitLength;
                        messageIds[numMessageIds++] = message.messageId;
                        messageSendBufferEntry.timeLastSent = this.time;
                    }
                }
            }

            return usedBits;
        }

        void GetMessagePacketData(ChannelPacketData packetData, ushort[] messageIds, int numMessageIds)
        {
            for (int i = 0; i < numMessageIds; ++i)
            {
                MessageSendBufferEntry messageSendBufferEntry = this.messageSendBuffer.Find(messageIds[i]);
                if (messageSendBufferEntry != null)
                {
                    // this message has been copied into the message buffer for the packet. it will be released
                    // in ConnectionPacket.Free() later.
                    messageFactory.Acquire(messageSendBufferEntry.message);
                    packetData.messages[packetData.numMessages++] = messageSendBufferEntry.message;
                }
            }
        }

        void AddMessagesToSendQueue(ushort[] messageIds, int numMessageIds, ushort packetSequence)
        {
            // If Insert fails, no ids are recorded, so an ack for this packet releases nothing;
            // the messages stay buffered and go out again when due.
            SentPacketEntry sentPacketEntry = this.sentPacketBuffer.Insert(packetSequence);
            if (sentPacketEntry != null)
            {
                sentPacketEntry.acked = false;
                sentPacketEntry.timeSent = this.time;
                // Example: sequence 70, sentPacketBufferSize 64 and maxMessageQueue 32 give (70 %
                // 64) × 32 = 192, so ids go in slots 192 to 223.
                sentPacketEntry.sentMessageIdsStartIndex = (packetSequence % this.channelConfig.sentPacketBufferSize) * this.channelConfig.maxMessageQueue;
                sentPacketEntry.numMessageIds = numMessageIds;

                for (int i = 0; i < numMessageIds; ++i)
                {

                    int index = sentPacketEntry.sentMessageIdsStartIndex + i;

                    this.sentPacketMessageIds[index] = messageIds[i];
                }
            }
        }

        // first time called: Sets oldestUnackedMessageId to the oldest message id still in the send buffer
        // subsequent calls: If oldestUnackedMessageId is still in the send buffer, exit. Otherwise increment
        // and check the next oldestUnackedMessageId and loop until we find one that is still in the send buffer.
        void UpdateOldestUnackedMessageId()
        {
            // Example: oldest is 5, ids 5 and 6 are acked and 7 is still buffered, so the oldest
            // moves to 7. The scan also stops at the send buffer's GetSequence value.
            ushort stopMessageID = this.messageSendBuffer.GetSequence();

            while (true)
            {
                if (this.oldestUnackedMessageId == stopMessageID ||
                    this.messageSendBuffer.Find(this.oldestUnackedMessageId) != null)
                {
                    break;
                }

                this.oldestUnackedMessageId++;
            }
        }

        internal class MessageSendBufferEntry
        {
            public Message message;
            public double timeLastSent;
        }

        class MessageReceiveBufferEntry
        {
            public Message message;
        }

        class SentPacketEntry
        {
            public bool acked;
            public double timeSent;
            public int sentMessageIdsStartIndex;
            public int numMessageIds;
        }
    }
}
