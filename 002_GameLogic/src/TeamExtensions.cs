/*
 * Extension methods on Team.Color that give a display name, a slot index, and the opposing team's
 * index or color; only Red and Blue have an opposing team.
 */
namespace GameLogic
{
    public static class TeamExtensions
    {
        /// <summary>
        /// A call written as color.ToString() binds to the enum's own ToString, so this mapping
        /// runs only when called as TeamExtensions.ToString(color).
        /// </summary>
        public static string ToString(this Team.Color color)
        {
            switch (color)
            {
                case Team.Color.None:
                    return "None";

                case Team.Color.Red:
                    // Red is displayed as Gold.
                    return "Gold";

                case Team.Color.Blue:
                    return "Blue";

                case Team.Color.Spectator:
                    return "Spectator";

                // Unlisted values are displayed as Blue.
                default:
                    return "Blue";
            }
        }

        /// <summary>
        /// Red 0, Blue 1, Spectator 2, and None or any other value 3.
        /// </summary>
        public static int Index(this Team.Color color)
        {
            switch (color)
            {
                case Team.Color.Red:
                    return 0;

                case Team.Color.Blue:
                    return 1;

                case Team.Color.Spectator:
                    return 2;

                default:
                    return 3;
            }
        }

        public static int OtherTeamIndex(this Team.Color color)
        {
            switch (color)
            {
                case Team.Color.Red:
                    return Team.Blue.Index();

                case Team.Color.Blue:
                    return Team.Red.Index();
            }
            // Spectator, None and any other value give 3.
            return 3;
        }

        public static Team.Color OtherTeam(this Team.Color color)
        {
            switch (color)
            {
                case Team.Color.Red:
                    return Team.Blue;

                case Team.Color.Blue:
                    return Team.Red;
            }
            // Spectator, None and any other value have no opposing team.
            return Team.Color.None;
        }
    }
}
