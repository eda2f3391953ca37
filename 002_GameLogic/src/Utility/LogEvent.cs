/*
 * Lists the kinds of logged event as an enum nested in a static class, written as
 * LogEvent.Type.Death and so on, and numbered from zero in the order shown.
 */
namespace GameLogic.Utility
{
    /// <summary>
    /// The events SplunkLogger records.
    /// </summary>
    public static class LogEvent
    {
        public enum Type
        {
            GameStart,
            GameStop,
            MatchStart,
            MatchStop,
            Death,
            Error,
            GateEmpty,
            GateReplenished,
            GateSwitchedTeam,
            Transformation,
        }
    }
}
