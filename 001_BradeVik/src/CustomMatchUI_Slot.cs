using GameLogic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One seat of the custom match lobby, in a team or in the unassigned column. It shows who sits
/// there: a player with name and avatar, a bot, a seat held for a player still on the way, or no
/// one. Selecting it makes it the lobby's selected seat.
/// </summary>
public class CustomMatchUI_Slot : MonoBehaviour, ISelectHandler
{
    public enum OccupantTypes
    {
        /// <summary>
        /// Held for a player who is invited or still connecting.
        /// </summary>
        None,
        Empty,
        Player,
        Bot
    }

    public ButtonUI button;

    [SerializeField]
    private DropShadowText nameText;
    [SerializeField]
    private Image avatarImage;
    [SerializeField]
    private GameObject readyIcon;
    [SerializeField]
    private Animator animator;

    [HideInInspector]
    public AvatarManager avatarManager;
    [HideInInspector]
    public OccupantTypes occupantType = OccupantTypes.Empty;
    /// <summary>
    /// The lobby's entry for this seat, or null when the seat is empty.
    /// </summary>
    [HideInInspector]
    public CustomMatchLobbyState.Player slot;
    /// <summary>
    /// The game's player in this seat; null for bots and for players not yet in the game.
    /// </summary>
    [HideInInspector]
    public GameLogic.Player player;
    [HideInInspector]
    public int slotVal;
    [HideInInspector]
    public Team.Color team;

    public void Init(int slotVal, Team.Color team)
    {
        this.slotVal = slotVal;
        this.team = team;
        SetState(null, null, true);
    }

    /// <summary>
    /// The avatar is fetched again only when the occupant changes, or when forced.
    /// </summary>
    public void SetState(CustomMatchLobbyState.Player slot, GameLogic.Player player, bool forceUpdate)
    {
        OccupantTypes newOccupantType;
        if (slot == null || slot.state == CustomMatchLobbyState.Player.State.Empty)
        {
            newOccupantType = OccupantTypes.Empty;
        }
        else if (slot.IsBot)
        {
            newOccupantType = OccupantTypes.Bot;
        }
        else if (player != null)
        {
            newOccupantType = OccupantTypes.Player;
        }
        else
        {
            newOccupantType = OccupantTypes.None;
        }

        bool changed = forceUpdate || newOccupantType != occupantType || (player != null && this.player != null && player.id != this.player.id);

        this.slot = slot;
        this.player = player;
        occupantType = newOccupantType;

        switch (occupantType)
        {
            case OccupantTypes.Player:
                nameText.SetText(player.displayNickname);
                break;
            case OccupantTypes.Bot:
                nameText.SetText("Bot");
                break;
            case OccupantTypes.None:
                nameText.SetText("Waiting...");
                break;
            default:
                nameText.SetText("");
                break;
        }
        readyIcon.SetActive(slot != null && slot.IsReady);

        if (changed)
        {
            avatarImage.gameObject.SetActive(occupantType == OccupantTypes.Player || occupantType == OccupantTypes.Bot);
            if (occupantType == OccupantTypes.Player)
            {
                Profile profile = GameManager.GMInstance.profileCache.GetProfileFromCache(player.playerId);
                if (profile != null)
                {
                    avatarManager.GetAvatar(profile, avatarImage);
                }
                else
                {
                    avatarManager.GetAvatar(slot.playerIndex, avatarImage);
                }
            }
            else if (occupantType == OccupantTypes.Bot)
            {
                avatarManager.GetAvatar(slot.playerIndex, avatarImage);
            }
        }
    }

    public void OnSelect(BaseEventData eventData)
    {
        GetComponentInParent<CustomMatchUI>().SetSelected(this);
    }

    public void PlayOutro()
    {
        animator.SetTrigger("Outro");
    }
}
