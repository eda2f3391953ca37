/*
 * Pairs a managed byte array and its used length with the NetCode packet it came from, so they
 * travel together.
 */
namespace NetLib
{
    // This is a wrapper around a packet
    public struct Packet
    {
        public byte[] data;
        public int dataLength;
        public NetCode.IO.Packet nativePacket_;

        public Packet(byte[] data, int dataLength, NetCode.IO.Packet packet)
        {
            this.data = data;
            this.dataLength = dataLength;
            this.nativePacket_ = packet;
        }
    }
}
