namespace NetLib
{
    /// <summary>
    /// The channel each kind of message travels on, by index into Constants.GetServerConfig's
    /// channels: 0 is unreliable, 1 and 2 are reliable ordered. The client sends its reliable
    /// commands, the handshake among them, on 1 and its input on 0, and reads what arrives on
    /// State, Command and Error as ClientCommandType GameState, GameAction and Error.
    /// </summary>
    public static class NetChannel
    {
        public const byte StateChannelUnreliable = 0;
        public const byte HandshakeChannelReliable = 1;
        public const byte CommandChannelReliable = 1;
        public const byte ErrorChannelReliable = 2;
    }
}
