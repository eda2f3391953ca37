using GameLogic;

/// <summary>
/// A picture on the end-of-game score screen, played for the game's end snapshot and its winner.
/// </summary>
public interface ISnapshot
{
    void Intro(GameState.EndGameSnapshot snapshot, Team winningTeam);
}
