/// <summary>
/// The team selection gallery is played with the game controls: the server reads each player's
/// input commands to move between team slots and to ready up, so this view has nothing to send.
/// </summary>
public class TeamSelectionGalleryGameMode : NullMatchGameMode
{
    public override void Start(MatchManager matchManager)
    {
        GameManager.GMInstance.inGameplay = false;
    }
}
