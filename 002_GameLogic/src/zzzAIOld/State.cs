namespace GameLogic.zzzAIOld
{
    /// <summary>
    /// The goal a bot of the older planner follows, kept per bot on the Blackboard. None means no
    /// goal yet, which makes the Planner pick one.
    /// </summary>
    public enum State
    {
        None,
        FetchBerryFromStack,
        DeliverBerry,
        RideSnail,
        BlockSnail,
    }

    /// <summary>
    /// How a bot with a snail goal moves: Path on its way to the snail, then, on the snail's
    /// platform, the side of the snail it stands on, read against where its team's gate lies.
    /// </summary>
    public enum SnailState
    {
        None,
        Path,
        LeftGateCorrectSide,
        LeftGateIncorrectSide,
        RightGateCorrectSide,
        RightGateIncorrectSide,
    }
}
