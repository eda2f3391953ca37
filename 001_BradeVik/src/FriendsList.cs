/*
 * Shows a friends overlay with the player's own name and avatar above friend rows, split into
 * online and offline groups. Init caches managers from GameManager and subscribes to party, auth
 * and controller-change events. ListFriends builds the rows, and the row counts drive the two
 * toggle headers. Pressing a row opens the submenu beside it, and the submenu's actions go to an
 * IFriendsListController. lastSelected links opening the submenu to closing it, because focus
 * returns to that row on close.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BradeVik.KillerQueenX;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Rewired;

public class FriendsList : UIView
{
    [SerializeField] private Animator hexAnimator;
    [SerializeField] private Image avatarImage;
    [SerializeField] private Image leagueImage;
    [SerializeField] private DropShadowText nameText;
    [SerializeField] private TMPro.TextMeshProUGUI status;

    [SerializeField] private VerticalLayoutGroup onlineLayoutGroup;
    [SerializeField] private VerticalLayoutGroup offlineLayoutGroup;

    [SerializeField] private FriendListCell friendCell;

    [SerializeField] private RectTransform scrollRect;
    [SerializeField] private FriendsList_ToggleButton onlineButton;
    [SerializeField] private FriendsList_ToggleButton offlineButton;
    [SerializeField] public FriendsList_Submenu submenu;

    private PartyManager partyManager;
    private IPlatformClient platformClient;
    private InputManager inputManager;
    private AvatarManager avatarManager;

    /// <summary>
    /// While the submenu is showing, callers are told not to close the whole list, so Back closes
    /// the submenu first.
    /// </summary>
    public bool canClose { get { return !submenu.gameObject.activeSelf; } }

    /// <summary>
    /// Sorted by display name. friends[i] and cells[i] describe the same friend because ListFriends
    /// fills both in one loop, and UpdateCellForFriendAtIndex depends on that.
    /// </summary>
    private List<Account> friends;
    private List<FriendListCell> cells;
    private GameObject lastSelectedGameObject;

    private GameObject viewport;
    [SerializeField] private GameObject controllerImage;
    [SerializeField] private CanvasGroup canvasGroup;
    /// <summary>
    /// The row whose press opened the submenu. FriendPressed uses it to spot a second press on the
    /// same row, and CloseSubmenu gives it focus back.
    /// </summary>
    private Selectable lastSelected;
    private IFriendsListController controller;

    protected override void Start()
    {
        SelectStart();
    }

    /// <summary>
    /// Calls OnSelect and OnPointerEnter with null to show the online header's highlight, then
    /// makes that header the EventSystem's current selection.
    /// </summary>
    public void SelectStart()
    {
        onlineButton.GetComponent<ButtonUI>().OnSelect(null);
        onlineButton.GetComponent<ButtonUI>().OnPointerEnter(null);

        EventSystem.current.SetSelectedGameObject(onlineButton.gameObject);
        lastSelected = onlineButton.toggle;
    }

    /// <summary>
    /// Must run before Update and OnDestroy, which use the managers cached here. It builds no rows
    /// itself: rows come from ListFriends or AuthStatusChanged.
    /// </summary>
    public void Init(IFriendsListController controller)
    {
        GameManager gameManager = GameManager.GMInstance;

        partyManager = gameManager.partyManager;
        platformClient = gameManager.platformClient;
        inputManager = gameManager.inputManager;

        this.controller = controller;
        avatarManager = new AvatarManager(gameManager.avatarCache);

        // Each handler is removed before it is added, so repeated Init calls leave exactly one
        // subscription per event.
        partyManager.OnFriendPartyStatusChanged -= OnFriendPartyStatusChanged;
        partyManager.OnPartyUpdated -= OnPartyUpdated;
        partyManager.OnFriendPartyStatusChanged += OnFriendPartyStatusChanged;
        partyManager.OnPartyUpdated += OnPartyUpdated;

        List<string> list = new List<string>();
        list.Add(platformClient.GetAccount().userId);

        GameLogic.Profile myProfile = platformClient.GetAccount().profile;
        nameText.SetText(platformClient.GetAccount().displayName);
        avatarManager.GetAvatar(myProfile, avatarImage, ()=> CheckHasImage());

        // On a repeat Init the old cells are detached and destroyed and the layouts are forced to
        // settle, so stale rows neither linger in the layout nor count as rows for a frame.
        if (cells != null)
        {
            for (int i = 0; i < cells.Count; i++)
            {
                cells[i].transform.SetParent(null, false);
                Destroy(cells[i].gameObject);
            }

            cells.Clear();
            offlineLayoutGroup.SetLayoutVertical();
            onlineLayoutGroup.SetLayoutVertical();
            Canvas.ForceUpdateCanvases();
        }
        // Sets the hex animator from the sprite in place right now. The callback given to
        // GetAvatar runs this again when the avatar is delivered.
        CheckHasImage();
        // The same remove-then-add pattern keeps a single controller-change delegate registered.
        Rewired.ReInput.controllers.RemoveLastActiveControllerChangedDelegate(UpdateControllerType);
        Rewired.ReInput.controllers.AddLastActiveControllerChangedDelegate(UpdateControllerType);
        platformClient.OnAuthStatusUpdated -= AuthStatusChanged;
        platformClient.OnAuthStatusUpdated += AuthStatusChanged;
    }

    private void Update()
    {
        // Reads the first active player only, so ActivePlayers must hold at least one entry.
        InputManager.PlayerMap player1 = inputManager.ActivePlayers()[0];
        if (submenu.gameObject.activeSelf && inputManager.GetButtonUp(player1, Rewired.Platforms.Custom.KQXMapping.UniversalAction.Cancel))
        {
            CloseSubmenu();
        }
    }

    /// <summary>
    /// Deselecting lastSelected clears its highlight. The Rewired delegate is removed only while
    /// ReInput is ready.
    /// </summary>
    public void OnDestroy()
    {
        controller = null;
        if (lastSelected != null)
        {
            lastSelected.OnDeselect(null);
            lastSelected = null;
        }
        if (Rewired.ReInput.isReady)
        {
            ReInput.controllers.RemoveLastActiveControllerChangedDelegate(UpdateControllerType);
        }

        partyManager.OnFriendPartyStatusChanged -= OnFriendPartyStatusChanged;
        partyManager.OnPartyUpdated -= OnPartyUpdated;
        platformClient.OnAuthStatusUpdated -= AuthStatusChanged;

        avatarManager.DestroySprites();
        // Drops cached profiles of players who are not party members.
        GameManager.GMInstance.profileCache.ClearNonPartyMembers();
    }

    /// <summary>
    /// Rebuilds every row on any auth change. Destroy is deferred to the end of the frame, so the
    /// old cells are detached first and ListFriends counts only the new rows.
    /// </summary>
    public void AuthStatusChanged(AuthStatus status)
    {
        // cells is first created in ListFriends, so that must have run before an auth change
        // arrives.
        for (int i = 0; i < cells.Count; i++)
        {
            cells[i].transform.SetParent(null, false);
            Destroy(cells[i].gameObject);
        }
        ListFriends(platformClient.GetFriends());
    }

    /// <summary>
    /// Sets the party size on each member's row. Members with no row in the list are skipped.
    /// </summary>
    private void OnPartyUpdated(Party party)
    {
        for (int i = 0; i < party.partyCount; i++)
        {
            PartyMember member = party.partyMembers[i];
            FriendListCell cell = FriendListCellForUserId(member.userId);

            if(cell != null)
            {
                cell.UpdatePartyCount(party.partyCount);
            }
        }
    }

    /// <summary>
    /// Always starts a new cells list. OrderBy is stable, so friends with equal names keep their
    /// input order. Example: three friends, two online, give online rows under onlineLayoutGroup,
    /// headers reading title+"2" and title+"1", and both toggles on.
    /// </summary>
    public void ListFriends(List<Account> friends)
    {
        cells = new List<FriendListCell>();

        this.friends = friends.OrderBy(friend => friend.displayName).ToList();
        for (int i = 0; i < this.friends.Count; i++)
        {
            Account friend = this.friends[i];
            Transform parent = friend.online ? onlineLayoutGroup.transform : offlineLayoutGroup.transform;
            FriendListCell FLC = Instantiate(friendCell, parent);

            Button button = FLC.GetComponent<Button>();
            FriendListCell cell = FLC.GetComponent<FriendListCell>();

            cell.Init(avatarManager);
            cell.UpdateForFriend(friend);
            cells.Add(cell);

            // A C# for loop shares one variable across iterations, so without this copy every
            // listener would see the final i, which equals friends.Count.
            int thisFriendIndex = i;
            button.onClick.AddListener(() => FriendPressed(thisFriendIndex, button));
        }

        // childCount counts only the new rows, because old rows were detached before their
        // deferred Destroy.
        onlineButton.toggle.isOn = onlineLayoutGroup.transform.childCount > 0;
        offlineButton.toggle.isOn = offlineLayoutGroup.transform.childCount > 0;

        onlineButton.ToggleBox(onlineLayoutGroup.transform.childCount > 0);
        offlineButton.ToggleBox(offlineLayoutGroup.transform.childCount > 0);

        // An empty group is hidden rather than shown as a blank block.
        onlineLayoutGroup.gameObject.SetActive(onlineLayoutGroup.transform.childCount > 0);
        offlineLayoutGroup.gameObject.SetActive(offlineLayoutGroup.transform.childCount > 0);

        onlineButton.SetTextValue(onlineLayoutGroup.transform.childCount.ToString());
        offlineButton.SetTextValue(offlineLayoutGroup.transform.childCount.ToString());

        // The layout is rebuilt now, so the scroll content has its final size before focus goes
        // back to the online header.
        LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect);
        SelectStart();
    }

    /// <summary>
    /// A second press on the row that opened the submenu closes it. An offline friend opens it only
    /// while the submenu's profile button is active. If SetSubmenu finds no enabled option it hides
    /// itself and returns false, and CloseSubmenu then gives focus back to the row.
    /// </summary>
    public void FriendPressed(int index, Selectable selectable)
    {
        if(submenu.gameObject.activeSelf && lastSelected == selectable)
        {
            CloseSubmenu();
            SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.uiPanelOut));
            return;
        }

        Account account = friends[index];
        if (!account.online && !submenu.profileButton.gameObject.activeSelf)
        {
            return;
        }

        SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.uiPanelIn));

        lastSelected = selectable;

        // Keeps the submenu's x, takes the pressed row's world y, and zeroes z, so the submenu
        // lines up with that row.
        submenu.transform.position = new Vector3(submenu.transform.position.x, selectable.transform.position.y, 0);
        submenu.gameObject.SetActive(true);

        if (!submenu.SetSubmenu(controller, account))
        {
            CloseSubmenu();
        }
    }

    /// <summary>
    /// Back is two-stage: first the submenu closes, then the overlay closes.
    /// </summary>
    public void BackPressed()
    {
        if (submenu.gameObject.activeSelf)
        {
            CloseSubmenu();
        }
        else
        {
            uiManager.CloseOverlay(false);
        }
    }

    /// <summary>
    /// Clearing lastSelected after focus is restored means the next press on the same row opens the
    /// submenu again instead of closing it.
    /// </summary>
    public void CloseSubmenu()
    {
        submenu.gameObject.SetActive(false);
        if (lastSelected != null)
        {
            lastSelected.Select();
            lastSelected = null;
        }
    }

    /// <summary>
    /// Keyboard or mouse hides the controller image. Any other device type shows it. A null
    /// controller leaves it unchanged.
    /// </summary>
    public void UpdateControllerType(Rewired.Controller controller)
    {
        if (controller != null)
        {
            switch (controller.type)
            {
                case Rewired.ControllerType.Keyboard:
                case Rewired.ControllerType.Mouse:
                    controllerImage.gameObject.SetActive(false);
                    return;
            }
            controllerImage.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Linear search that returns the first row with a matching userId, or null if none matches.
    /// </summary>
    private FriendListCell FriendListCellForUserId(string userId)
    {
        FriendListCell returnCell = null;

        for (int i = 0; i < cells.Count; i++)
        {
            FriendListCell cell = cells[i];
            if(cell.userId == userId)
            {
                returnCell = cell;
                break;
            }
        }

        return returnCell;
    }

    private void UpdateCellForFriendAtIndex(int index)
    {
        Account account = friends[index];
        cells[index].UpdateForFriend(account);
    }

    private void OnFriendPartyStatusChanged(Account friend)
    {
        // IndexOf matches using Account's Equals, so the Account raised by the event must equal an
        // entry in friends.
        int index = friends.IndexOf(friend);
        UpdateCellForFriendAtIndex(index);
    }

    public void CheckHasImage()
    {
        if(hexAnimator != null)
        {
            // HasProfile is true once the avatar image has a sprite.
            hexAnimator.SetBool("HasProfile", avatarImage.sprite != null);
        }
    }

    /// <summary>
    /// The actions the submenu can trigger. Passing them through this interface lets the list and
    /// submenu run with any implementation.
    /// </summary>
    public interface IFriendsListController
    {
        void Invite(Account friend);
        void RemoveFromParty(Account friend);
        void ViewProfile(Account friend);
    }

    /// <summary>
    /// Default implementation that sends each action to GameManager's party manager or UIManager.
    /// </summary>
    public class FriendsListController : IFriendsListController
    {
        private PartyManager partyManager;
        public FriendsListController()
        {
            partyManager = GameManager.GMInstance.partyManager;
        }

        public void Invite(Account friend)
        {
            partyManager.InviteFriendToParty(friend);
            SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.friendInvite));
        }

        public void RemoveFromParty(Account friend)
        {
            // The friend's local profile is reset to Online right away, so the row and the submenu
            // show them as invitable before the party manager reports back.
            friend.profile.status = GameLogic.Profile.Status.Online;
            // partyCount is also zeroed, so the row no longer shows a party size.
            friend.profile.partyCount = 0;
            partyManager.DropPlayer(friend.userId, -1);
            SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.friendLeft));
        }

        public void ViewProfile(Account friend)
        {
            UIManager.Instance.ShowProfile(friend.profile);
        }
    }
}
