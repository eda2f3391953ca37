/*
 * Shows one friend in the friend list: their name, league, online status, party size and avatar.
 * UpdateForFriend fills the cell, and CheckHasImage keeps the animator's HasProfile flag in step
 * with whether an avatar sprite is set, both immediately and again when the avatar loads.
 */
using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ColorUtility = BradeVik.KillerQueenX.ColorUtility;

[RequireComponent(typeof(Button))]
public class FriendListCell : MonoBehaviour {

    [HideInInspector]
    public string userId;
   
    [SerializeField]
    private Button button;

    public Color enabledHighlightColor;

    public DropShadowText nameText;
    public TextMeshProUGUI status;
    public Image playerImage;

    [SerializeField]
    private Animator _animator;

    public Image playerCount1;
    public Image playerCount2;

    [SerializeField] 
    private Sprite[] playerCountSprites;
    
    public Image leagueImage;
    public Image hexBorder;

    private AvatarManager avatarManager;

    public void Init(AvatarManager avatarManager) {
        this.avatarManager = avatarManager;
    }

    public void CheckCell() {
        CheckHasImage();
    }

    /// <summary>
    /// Counts up to 4 use one icon. Larger counts show the 4 icon plus a second icon for the rest,
    /// so 6 shows icons 4 and 2.
    /// </summary>
    public void UpdatePartyCount(int count) {
        if (count <= 4) {
            playerCount1.sprite = playerCountSprites[count];
            playerCount2.gameObject.SetActive(false);
            return;
        }
        playerCount1.sprite = playerCountSprites[4];
        playerCount2.gameObject.SetActive(true);
        playerCount2.sprite = playerCountSprites[count-4];
    }

    /// <summary>
    /// The party-count icon is visible only while the friend is online. Offline friends get muted
    /// name and border colours and an empty status line.
    /// </summary>
    public void UpdateForFriend(Account friend) {
        this.userId = friend.userId;

        ColorBlock colors = button.colors;
        bool showAvatar = false;
        nameText.SetText(friend.displayName);
        playerCount1.gameObject.SetActive(friend.online);

        leagueImage.sprite = LeagueSpriteUtility.GetSmallSpriteForLeague(friend.profile.currentLeague);

        if (friend.online) {
            Party localParty = GameManager.GMInstance.partyManager.GetActiveParty();
            UpdatePartyCount(friend.partyMemberCount);
            switch (friend.profile.status) {
                case GameLogic.Profile.Status.InGame:
                    status.text = "In Match";
                    status.color = new Color(0.9529412f, 0.7882353f, 0.945098f);
                    nameText.top.color = Color.white;
                    hexBorder.color = Color.white;
                    break;
                case GameLogic.Profile.Status.Searching:
                    hexBorder.color = Color.white;
                    status.text = "In Lobby";
                    showAvatar = true;
                    nameText.top.color = Color.white;
                    break;
                case GameLogic.Profile.Status.Invited:
                    status.text = "Invite Sent";
                    status.color = new Color(0.2039216f, 0.9098039f, 1);
                    hexBorder.color = new Color(0.2039216f, 0.9098039f, 1);
                    nameText.top.color = Color.white;
                    break;
                case GameLogic.Profile.Status.Member:
                    status.text = "In Party";
                    status.color = Color.white;
                    hexBorder.color = new Color(0.2039216f, 0.9098039f, 1);
                    nameText.top.color = Color.white;
                    break;
                case GameLogic.Profile.Status.CustomMatchLobby:
                    status.text = "Custom Match Lobby";
                    status.color = new Color(0.9529412f, 0.7882353f, 0.945098f);
                    nameText.top.color = Color.white;
                    hexBorder.color = Color.white;
                    break;
            }
        }
        else {
            nameText.top.color = ColorUtility.mutedTextColor;
            hexBorder.color = ColorUtility.mutedTextColor;
            status.text = null;
        }

        // Run before the avatar request and passed again as its callback, so the flag reflects any
        // leftover sprite now and the loaded avatar later.
        CheckHasImage();
        avatarManager.GetAvatar(friend.profile, playerImage, CheckHasImage);

        button.colors = colors;
    }

    /// <summary>
    /// Skipped when there is no animator or it is inactive in the hierarchy.
    /// </summary>
    public void CheckHasImage() {
        if (_animator != null && _animator.gameObject.activeInHierarchy){
            _animator.SetBool("HasProfile", playerImage.sprite != null);
        }
    }
}
