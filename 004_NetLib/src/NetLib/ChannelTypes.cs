
/*
 * Declares two channel delivery kinds and the contract each channel meets: queuing messages,
 * filling and reading per-packet data, and reacting to acks and elapsed time.
 */
namespace NetLib
{
    public enum ChannelType
    {
        UnreliableUnordered,
        ReliableOrdered,      
    }

    public interface IChannel
    {
        /// <summary>
        /// Message length is given in bits, not bytes.
        /// </summary>
        void SendMessage(byte[] data, int bitLength);

        Message ReceiveMessage();

        int GetPacketData(ChannelPacketData packetData, int availableBits, ushort packetSequence);

        void ProcessPacketData(ChannelPacketData packetData);

        void Reset();

        bool CanSendMessage();

        void AdvanceTime(double time);

        void ProcessAck(ushort ack);
    }

}
