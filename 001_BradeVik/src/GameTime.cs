/// <summary>
/// The client's fixed simulation step, the same period the server ticks at.
/// </summary>
public static class GameTime
{
    public const float FrameInSec = GameLogic.Game.UpdateInterval;
}
