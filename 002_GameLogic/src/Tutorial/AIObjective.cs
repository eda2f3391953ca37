namespace GameLogic.Tutorial
{
    /// <summary>
    /// A tutorial level's spawn point can hold a bot; its objective chooses the plans the bot's
    /// conditions are built from.
    /// </summary>
    public static class AIObjective
    {
        /// <summary>
        /// None marks a spawn point without a bot; All gives the bot the plans of a normal match.
        /// </summary>
        public enum Type
        {
            None,
            All,
            Attack,
            AvoidQueen,
            Economy,
            Snail,
            Stationary,
        }
    }
}
