namespace NetLib
{
    /// <summary>
    /// Values here are shared with the server, so both sides must change together.
    /// </summary>
    public static class Constants
    {
        public const int MAX_CHANNELS = 10;

        // common

        public const ulong PROTOCOL_ID = 0x1122334455667788; // remember to keep this in sync with the same value in server_backend/Constants.hpp
        /// <summary>
        /// Endpoint packets larger than this many bytes are split into fragments.
        /// </summary>
        public const int FRAGMENT_ABOVE = 1000;

        // connect tokens

        public const int CONNECT_TOKEN_EXPIRY = 30; // how many seconds connect tokens last for
        public const int CONNECT_TOKEN_TIMEOUT = 15; // how many seconds to provide connect token to server before timeout

        // configuration

        public static ServerConfig GetServerConfig()
        {
            ServerConfig serverConfig = new ServerConfig();
            serverConfig.numChannels = 4;
            serverConfig.maxClientCount = 20;
            // Every DataStream and the packet bit budget are sized from this, so it limits the
            // largest packet that can be sent or received.
            serverConfig.maxPacketSize = 51200;

            // 0 - server side player controls (unreliable unordered)
            serverConfig.channelConfigs[0].channelType = ChannelType.UnreliableUnordered;

            // 1 - player actions (for now, used for letting the client know what objects to spawn and when)
            serverConfig.channelConfigs[1].channelType = ChannelType.ReliableOrdered;

            // 2 - server-to-client resource change (reliable ordered)
            serverConfig.channelConfigs[2].channelType = ChannelType.ReliableOrdered;

            return serverConfig;
        }

        public static byte[] NetCodeInsecurePrivateKey =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        public static byte[] NextInsecureServerPublicKey =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        };

        public static byte[] NextInsecureServerPrivateKey =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        };
    }
}
