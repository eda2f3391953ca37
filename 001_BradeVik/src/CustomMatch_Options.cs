using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The options panel of the selected lobby seat: add or remove a bot, invite or remove a player.
/// A seat offers only what fits its occupant, and the first it offers is selected; the buttons call
/// CustomMatchUI.AddBot and AddPlayer.
/// </summary>
public class CustomMatch_Options : MonoBehaviour
{
    [SerializeField]
    private Button botButton;
    [SerializeField]
    private Button playerButton;

    public void SetOptions(CustomMatchUI_Slot slot)
    {
        CustomMatchUI_Slot.OccupantTypes occupant = slot.occupantType;
        botButton.GetComponentInChildren<DropShadowText>().SetText(occupant == CustomMatchUI_Slot.OccupantTypes.Bot ? "Remove Bot" : "Add Bot");
        playerButton.GetComponentInChildren<DropShadowText>().SetText(occupant == CustomMatchUI_Slot.OccupantTypes.Player ? "Remove Player" : "Invite Player");
        botButton.interactable = occupant == CustomMatchUI_Slot.OccupantTypes.Empty || occupant == CustomMatchUI_Slot.OccupantTypes.Bot;
        playerButton.interactable = occupant == CustomMatchUI_Slot.OccupantTypes.Empty || occupant == CustomMatchUI_Slot.OccupantTypes.Player;
        (botButton.interactable ? botButton : playerButton).Select();
    }
}
