/*
 * Sends messages once, with no acks, ordering or resends. SendMessage copies the data into a
 * pooled message and adds it to a bounded FIFO send queue. GetPacketData moves messages from that
 * queue into the outgoing packet until the bit budget runs out. ProcessPacketData puts received
 * messages in a bounded FIFO receive queue, which ReceiveMessage drains.
 */
namespace NetLib
{
    // unreliable and unordered. use for frequently updated state like movement.
    public class UnreliableUnorderedChannel : IChannel
    {
        public ChannelConfig channelConfig;
        public int channelIndex;

        Queue<Message> messageSendQueue;
        Queue<Message> messageReceiveQueue;
        MessageFactory messageFactory;

        public UnreliableUnorderedChannel(MessageFactory messageFactory, ChannelConfig channelConfig, int channelIndex, double time)
        {
            this.channelConfig = channelConfig;
            this.messageSendQueue = new Queue<Message>(channelConfig.maxMessageQueue);
            this.messageReceiveQueue = new Queue<Message>(channelConfig.maxMessageQueue);
            this.messageFactory = messageFactory;
            this.channelIndex = channelIndex;
        }

        // queues a message to be sent
        public void SendMessage(byte[] data, int bitLength)
        {
            int dataBytes = (bitLength + 7) / 8;

            // A full send queue drops the message without error, as does data larger than the
            // message buffer.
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
                this.messageSendQueue.Insert(message);

                System.Buffer.BlockCopy(data, 0, message.data, 0, dataBytes);
                message.bitLength = bitLength;
                message.channel = this.channelIndex;
            }
            else
            {
                messageFactory.Release(message);
            }
        }

        public Message ReceiveMessage()
        {
            // Returns null when nothing is queued, so Pop is never called on an empty queue.
            Message message = null;

            if (!messageReceiveQueue.IsEmpty())
            {
                message = messageReceiveQueue.Pop();
            }

            return message;
        }

        //how many bits used writing message data for this channel
        public int GetPacketData(ChannelPacketData packetData, int availableBits, ushort packetSequence)
        {
            // availableBits is what earlier channels left in this packet.
            if (messageSendQueue.IsEmpty())
            {
                return 0;
            }

            int usedBits = 0;

            while (true)
            {
                if (messageSendQueue.IsEmpty())
                {
                    break;
                }

                Message message = messageSendQueue.Pop();
                // The first message that does not fit is released and lost, and later messages
                // stay queued for the next packet. Example: 100 bits and messages of 60 and 50
                // bits send the 60-bit one and drop the 50-bit one.
                if (usedBits + message.bitLength > availableBits)
                {
                    messageFactory.Release(message);
                    break;
                }

                // No Acquire is made: the message leaves the queue, and the packet's Free is the
                // only release left for it.
                packetData.messages[packetData.numMessages++] = message;
                usedBits += message.bitLength;
            }

            return usedBits;
        }

        // process messages in the packet data for this channel
        public void ProcessPacketData(ChannelPacketData packetData)
        {
            for (int i = 0; i < packetData.numMessages; ++i)
            {
                Message message = packetData.messages[i];
                // Acquire keeps each message alive after the packet's Free releases its own
                // reference.
                messageReceiveQueue.Insert(message);
                messageFactory.Acquire(message);
            }
        }

        // process the message ack in the packet header. does nothing since we do not ack messages with this channel
        public void ProcessAck(ushort ack)
        {
        }

        // reset to clean state for reuse
        public void Reset()
        {
            // Releases everything still queued in both directions, so pooled messages go back to
            // the factory.
            while (!messageSendQueue.IsEmpty())
            {
                Message message = messageSendQueue.Pop();
                messageFactory.Release(message);
            }

            while (!messageReceiveQueue.IsEmpty())
            {
                Message message = messageReceiveQueue.Pop();
                messageFactory.Release(message);
            }
        }

        public bool CanSendMessage()
        {
            return !messageSendQueue.IsFull();
        }

        public void AdvanceTime(double time)
        {
        }
    }
}
