/*
 * Keeps the icon in step with one Rewired player: SetPlayer hooks that player's
 * last-active-controller change and applies the current device at once, and OnDestroy unhooks it.
 */
using Rewired;

/// <summary>
/// The device icon beside a player's name: keyboard or controller, after the device that player
/// used last.
/// </summary>
public class ControllerUI : MouseControllerSwapContainer
{
    private Player player;

    public void SetPlayer(int rewiredPlayerId)
    {
        // Drops the previous player's hook first, so an icon given a new player doesn't go on
        // following the old one too.
        if (player != null)
        {
            player.controllers.RemoveLastActiveControllerChangedDelegate(UpdateControllerType);
        }
        player = ReInput.players.GetPlayer(rewiredPlayerId);
        player.controllers.AddLastActiveControllerChangedDelegate(UpdateControllerType);
        UpdateControllerType(player, player.controllers.GetLastActiveController());
    }

    private void UpdateControllerType(Player player, Controller controller)
    {
        // Null when no device has been used yet; the icon is then left as it was.
        if (controller != null)
        {
            ToggleInputType(controller.type);
        }
    }

    void OnDestroy()
    {
        if (player != null && ReInput.isReady)
        {
            player.controllers.RemoveLastActiveControllerChangedDelegate(UpdateControllerType);
        }
    }
}
