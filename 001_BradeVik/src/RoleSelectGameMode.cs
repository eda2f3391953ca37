using GameLogic.ServerCommands;
using GameLogic.WebService.Model;
using BradeVik.KillerQueenX;

/// <summary>
/// Each local player steps through worker, either and queen and confirms a choice. Every change is
/// sent to the server, which keeps the choice on the player and starts the match once everyone is
/// ready or its countdown runs out; the shown choice is read back from the game state.
/// </summary>
public class RoleSelectGameMode : NullMatchGameMode
{
    public override void Start(MatchManager matchManager)
    {
        GameManager.GMInstance.inGameplay = false;
    }

    public override void ProcessLocalCommand(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID)
    {
        GameLogic.Player player = matchManager.currentClient.gameLogic.gameState.GetPlayer(actorNr, inputID);
        if (player == null)
        {
            return;
        }

        int role = (int)player.preferredRole;
        switch (localCommand)
        {
            case MatchManager.LocalCommand.SelectLeft:
                // A confirmed choice must be cancelled before it can change.
                if (!player.ready && role > (int)PreferredRole.Worker)
                {
                    SendRole(matchManager, inputID, (PreferredRole)(role - 1), false);
                }
                break;
            case MatchManager.LocalCommand.SelectRight:
                if (!player.ready && role < (int)PreferredRole.Queen)
                {
                    SendRole(matchManager, inputID, (PreferredRole)(role + 1), false);
                }
                break;
            case MatchManager.LocalCommand.Submit:
                SendRole(matchManager, inputID, player.preferredRole, true);
                break;
            case MatchManager.LocalCommand.Cancel:
                SendRole(matchManager, inputID, player.preferredRole, false);
                break;
        }
    }

    private void SendRole(MatchManager matchManager, int inputID, PreferredRole preferredRole, bool ready)
    {
        UpdateRoleSelectCommand command = new UpdateRoleSelectCommand();
        command.inputID = inputID;
        command.preferredRole = preferredRole;
        command.ready = ready;
        matchManager.currentClient.SendCommand(command.Pack(), SendCommandFlags.Reliable);
    }

    public override ControllerScheme GetControllerScheme()
    {
        return ControllerScheme.UI;
    }
}
