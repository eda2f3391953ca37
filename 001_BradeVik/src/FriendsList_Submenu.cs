using System.Collections.Generic;
using BradeVik.KillerQueenX;
using UnityEngine;
using UnityEngine.UI;

// Handle friends list submenu like invite/remove from party
public class FriendsList_Submenu : MonoBehaviour
{
    [SerializeField] private FriendsList friendsList;
    [SerializeField] private GameObject onlineOptions;
    [SerializeField] private GameObject offlineOptions;
    [SerializeField] private RectTransform submenuRect;

    [SerializeField] public Button inviteButton;
    [SerializeField] public Button removeButton;
    [SerializeField] public Button profileButton;
    [SerializeField] private CanvasGroup canvasGroup;

    private Account currentFriend;
    private PartyManager partyManager;
    private FriendsList.IFriendsListController controller;
    private List<GameObject> offlineOptionsObjects;
    private List<GameObject> onlineOptionsObjects;

    /// <summary>
    /// The option rows are captured once here. Options added at runtime are not counted by
    /// SomeOptionsAreEnabled.
    /// </summary>
    void Awake()
    {
        partyManager = GameManager.GMInstance.partyManager;
        partyManager.OnFriendPartyStatusChanged += OnFriendPartyStatusChanged;

        offlineOptionsObjects = new List<GameObject>();
        onlineOptionsObjects = new List<GameObject>();

        Transform onlineChildren = onlineOptions.transform;
        Transform offlineChildren = offlineOptions.transform;

        for (int i = 0; i < offlineChildren.childCount; i++)
        {
            offlineOptionsObjects.Add(offlineChildren.GetChild(i).gameObject);
        }

        for(int i = 0; i < onlineChildren.childCount; i++)
        {
            onlineOptionsObjects.Add(onlineChildren.GetChild(i).gameObject);
        }
    }

    // Set up submenu for friend
    public bool SetSubmenu(FriendsList.IFriendsListController controller, Account friend)
    {
        this.controller = controller;
        canvasGroup.interactable = true;
        currentFriend = friend;

        // The offline options, including Profile, are always shown. The online options are shown
        // only for friends who are online.
        offlineOptions.gameObject.SetActive(true);
        onlineOptions.gameObject.SetActive(currentFriend.online);

        if (currentFriend.online)
        {
            UpdateOnlineButtons();
        }
        else
        {
            profileButton.Select();
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(submenuRect);
        // This must come after the button updates, because it counts options that are active in
        // the hierarchy.
        return SomeOptionsAreEnabled();
    }

    // Called by submenu Profile button to show friend's profile
    public void ViewProfile()
    {
        controller.ViewProfile(currentFriend);
    }

    // Called by submenu Invite to Party button to invite friend to party
    public void Invite()
    {
        controller.Invite(currentFriend);
        friendsList.CloseSubmenu();
    }

    // Called by submenu Remove from Party to remove friend from party
    public void RemoveFromParty()
    {
        controller.RemoveFromParty(currentFriend);
    }

    /// <summary>
    /// Which buttons appear depends on the friend's status: an Online friend can be invited, a
    /// Member friend can be removed only when the active party is remote and includes them, and
    /// any other listed status hides all online options.
    /// </summary>
    public void UpdateOnlineButtons()
    {
        GameLogic.Profile.Status friendsStatus = currentFriend.profile.status;
        switch (friendsStatus)
        {
            // do not dislpay any buttomns
            case GameLogic.Profile.Status.Searching:
            case GameLogic.Profile.Status.CustomMatchLobby:
            case GameLogic.Profile.Status.InGame:
            case GameLogic.Profile.Status.Hosting:
                DeactiveOnlineButtons();
                break;

            case GameLogic.Profile.Status.Online:
                onlineOptions.SetActive(true);
                inviteButton.gameObject.SetActive(true);
                removeButton.gameObject.SetActive(false);
                inviteButton.Select();
                break;

            case GameLogic.Profile.Status.Member:
                inviteButton.gameObject.SetActive(false);

                // Friend status is Member, so the active party is read here to check whether that
                // friend belongs to it.
                Party party = partyManager.GetActiveParty();
                bool isActivePlayerInRemoteParty = false;

                if (party.isRemoteParty && party.GetPartyMembersByUserId(currentFriend.profile.playerId).Count > 0)
                {
                    isActivePlayerInRemoteParty = true;
                }

                if (isActivePlayerInRemoteParty)
                {
                    onlineOptions.SetActive(true);
                    removeButton.gameObject.SetActive(true);
                    removeButton.Select();
                }
                else
                {
                    DeactiveOnlineButtons();
                }

                break;
        }

        // This runs after the buttons are toggled so Up from Profile points at the button that is
        // actually showing.
        UpdateProfileButtonNavigation();
        LayoutRebuilder.ForceRebuildLayoutImmediate(submenuRect);
    }

    private void DeactiveOnlineButtons()
    {
        inviteButton.gameObject.SetActive(false);
        removeButton.gameObject.SetActive(false);
        onlineOptions.SetActive(false);
        profileButton.Select();
    }

    private void UpdateProfileButtonNavigation()
    {
        // Update friend profile view navigation. If invite is active up will send to invite button. If invite not active up will go to remove button. need to update keyboard/controller navigation properties for profile
        Button BottomButton = inviteButton.gameObject.activeSelf ? inviteButton : removeButton;
        Navigation profileNavigation = profileButton.navigation;
        profileNavigation.selectOnUp = BottomButton;
        profileButton.navigation = profileNavigation;
    }

    /// <summary>
    /// Refreshes the open submenu live when the shown friend's party status changes; a hidden
    /// submenu ignores the event.
    /// </summary>
    private void OnFriendPartyStatusChanged(Account friend)
    {
        if (friend.userId == currentFriend.userId && gameObject.activeInHierarchy)
        {
            UpdateOnlineButtons();
        }
    }

    private int GetActiveGameObjectCount(List<GameObject> gos)
    {
        int active = 0;
        foreach (GameObject go in gos)
        {
            if (go.activeInHierarchy)
            {
                active++;
            }
        }
        return active;
    }

    /// <summary>
    /// When no option is visible the submenu hides itself and returns false, so the caller closes
    /// it.
    /// </summary>
    private bool SomeOptionsAreEnabled()
    {
        bool hasActiveOptions = true;
        if (GetActiveGameObjectCount(offlineOptionsObjects) == 0 && GetActiveGameObjectCount(onlineOptionsObjects) == 0)
        {
            hasActiveOptions = false;
            gameObject.SetActive(false);
        }

        return hasActiveOptions;
    }

    private void OnDestroy()
    {
        partyManager.OnFriendPartyStatusChanged -= OnFriendPartyStatusChanged;
    }
}
