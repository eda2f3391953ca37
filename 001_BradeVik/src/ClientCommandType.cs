/// <summary>
/// What a message from the game server carries, by the NetLib channel it arrives on.
/// </summary>
public enum ClientCommandType : byte
{
    GameState = NetLib.NetChannel.StateChannelUnreliable,
    GameAction = NetLib.NetChannel.CommandChannelReliable,
    Error = NetLib.NetChannel.ErrorChannelReliable
}
