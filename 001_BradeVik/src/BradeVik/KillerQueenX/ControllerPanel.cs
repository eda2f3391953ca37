/*
 * Drives a UI panel from the game's party, platform and input managers. It listens for party,
 * sign-in, friend-list and controller-availability events and funnels each one into UpdateUI.
 * UpdateUI decides which of the signing-in text, start-to-join prompt and news ticker is shown,
 * fills the online friend count and sets the party control buttons. Separately, it watches which
 * controller input player 0 used last and swaps between the keyboard and controller control groups
 * to match. Start's first UpdateUI relies on the fields Awake caches, and OnDestroy removes every
 * subscription Awake adds.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BradeVik.KillerQueenX.Utility;

namespace BradeVik.KillerQueenX
{
	using Rewired;
	public class ControllerPanel : MonoBehaviour
	{
		public delegate void UIUpdated(ControllerPanel panel);
		/// <summary>
		/// Initialised with an empty handler so UpdateUI can raise it without a null check, even
		/// when nothing has subscribed.
		/// </summary>
		public event UIUpdated OnUIUpdated = (ControllerPanel a) => { };
		public PartyControls keyboardPartyControls;
		public PartyControls controllerPartyControls;
		public TextMeshProUGUI signingInText;
		public DropShadowText startToJoinText;
        public GameObject partyControls;
        public PartyWidget partyWidget;
        [SerializeField]
        private Animator animator;
		public CanvasGroup partyWidgetCanvasGroup;

		public TextMeshProUGUI friendsListCount;
        public Button friendsListButton;
		public GameObject friendsListControllerImages;

		GameManager gameManager;
		PartyManager partyManager;
		IPlatformClient platformClient;
		InputManager inputManager;

		/// <summary>
		/// Defaults to false, so the start-to-join prompt may show until ShowStartToJoin(false) is
		/// called.
		/// </summary>
		bool hideStartToJoin;

        [SerializeField]
        private NewsTicker newsTicker;

        private InputManager.PlayerMap mainInputPlayer;

		void Awake ()
		{
			gameManager = GameManager.GMInstance;
			partyManager = gameManager.partyManager;
			platformClient = gameManager.platformClient;
			inputManager = gameManager.inputManager;

			partyManager.OnPartyUpdated += OnPartyUpdated;
			platformClient.OnAuthStatusUpdated += AuthStatusUpdated;
			platformClient.OnFriendListUpdated += OnFriendListUpdated;
            inputManager.OnControllerAvailable += OnControllerAvailable;

            // Only input id 0 is tracked; controllers used by other players do not switch the
            // panel's layout.
            mainInputPlayer = GameManager.GMInstance.inputManager.PlayerByInputId(0);
            mainInputPlayer.player.controllers.AddLastActiveControllerChangedDelegate(UpdateControllerType);
            // Applied once now so the layout reflects the controller already in use, rather than
            // waiting for the next change.
            UpdateControllerType(mainInputPlayer.player, mainInputPlayer.player.controllers.GetLastActiveController());
        }

        void Start()
		{
			startToJoinText.gameObject.SetActive (false);
			UpdateUI ();
		}

		void OnDestroy ()
		{
			partyManager.OnPartyUpdated -= OnPartyUpdated;
			platformClient.OnAuthStatusUpdated -= AuthStatusUpdated;
			platformClient.OnFriendListUpdated -= OnFriendListUpdated;
            inputManager.OnControllerAvailable -= OnControllerAvailable;
            
            // The Rewired player is only touched while ReInput reports ready, since during
            // shutdown Rewired may be torn down before this panel.
            if (Rewired.ReInput.isReady)
            {
                mainInputPlayer.player.controllers.RemoveLastActiveControllerChangedDelegate(UpdateControllerType);
            }
		}

        public void ToggleFriendsListButton(bool val)
        {
            // The animator flag is the inverse of val, so enabling the button sets ToggleFriends
            // to false.
            animator.SetBool("ToggleFriends", !val);
            friendsListButton.interactable = val;
		}

		public void ShowStartToJoin(bool show)
		{
			hideStartToJoin = !show;
			UpdateUI ();
		}

        public void ShowPartyControls(bool show)
        {
            friendsListButton.gameObject.SetActive(show);
            partyControls.SetActive(show);
            
			partyWidget.SetControlsEnabled(show);
        }

        public void ToggleControllerPanel(bool val)
        {
            if(val)
			    animator.SetTrigger("Intro");
            else
                animator.SetTrigger("Outro");
        }

        public void LeaveParty()
        {
            SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.friendGroupDisband));
            gameManager.partyManager.LeaveParty();
        }

        /// <summary>
        /// Only hexIcons indices 1 and 2 are rewired, so the list needs at least three entries, and
        /// index 0 keeps its own left navigation.
        /// </summary>
        public void UpdateHexReturnNavigation(Selectable returnSelection)
        {
            // This is messy, if number of hex icons changes we have to update this
            for (int i = 1; i < 3; i++)
            {
                Button button = partyWidget.hexIcons[i].GetComponent<Button>();
                
                var nav = button.navigation;
                nav.selectOnLeft = returnSelection;
                button.navigation = nav;
            }
        }

        public Selectable GetFirstSelectable()
        {
            Selectable firstSelectable = null;

            // Returns the Button on hex index 1 only when that icon is active, otherwise null, so
            // callers must cope with a null selection.
            FindMatchPlayerHexIcon hexIcon = partyWidget.hexIcons[1];
            if (hexIcon.gameObject.activeSelf)
            {
                firstSelectable = hexIcon.GetComponent<Button>();
            }
            return firstSelectable;
        }

		private void FriendListUpdated(List<Account> friends)
		{
			if (friends != null)
			{
                // Only friends flagged online are counted. A null list shows 0, whereas UpdateUI
                // clears the count to empty text when the user is not authenticated.
                List<Account> onlineFriends = friends.FindAll(x => x.online);
                
				friendsListCount.text = onlineFriends.Count.ToString();
                
            }
			else
			{
				friendsListCount.text = "0";
			}
		}

		private void OnFriendListUpdated(System.Object sender, FriendListUpdatedEventArgs args)
		{
			FriendListUpdated(args.friends);
		}

		void AuthStatusUpdated (AuthStatus authStatus)
		{
			UpdateUI ();

			// Because UpdateUI ran first, the ticker's visibility is already settled when Run
			// starts. Run is called on every Authed notification, not just the first.
			if (authStatus == AuthStatus.Authed)
				newsTicker.Run ();
		}

		private void OnPartyUpdated(Party party)
		{
			UpdateUI ();
		}

        private void OnControllerAvailable(bool available)
        {
            UpdateUI();
        }

        private void UpdateUI()
		{
			// Returns without changing anything when either manager is missing.
			if (platformClient == null || partyManager == null)
				return;

			var authStatus = platformClient.authStatus;
			var party = partyManager.GetActiveParty ();

			// While the status is WaitingForAuth, both prompt and ticker are hidden. Once signed
			// in, the prompt replaces the ticker only when it isn't suppressed, a controller is
			// available and the party accepts controller joins; otherwise the ticker shows.
			signingInText.gameObject.SetActive (authStatus == AuthStatus.WaitingForAuth);

			if (!signingInText.gameObject.activeSelf)
			{
				if (!hideStartToJoin && inputManager.ControllerAvailable () && partyManager.ControllersCanJoin ())
				{
					startToJoinText.SetText ("Controller Detected, Press Start to Join");
					startToJoinText.gameObject.SetActive (true);
					newsTicker.gameObject.SetActive (false);
				}
				else
				{
					startToJoinText.gameObject.SetActive (false);
					newsTicker.gameObject.SetActive (true);
				}
			}
			else
			{
				startToJoinText.gameObject.SetActive (false);
				newsTicker.gameObject.SetActive (false);
			}

			// partyCount is 0 without an active party, and only the keyboard controls receive it,
			// through CheckPartyCount below.
			int partyCount = party == null ? 0 : party.partyMembers.Count;

			if (authStatus == AuthStatus.Authed)
			{
				FriendListUpdated(platformClient.GetFriends());

				// Leader controls are set only for a remote party while authenticated. A
				// local-only or missing party, or any unauthenticated state, turns both button
				// sets off.
				if (party != null && party.isRemoteParty)
				{
					bool isLeader = partyManager.isPartyLeader;
					keyboardPartyControls.SetLeaderControls (isLeader);
					controllerPartyControls.SetLeaderControls (isLeader);
				}
				else
				{
					keyboardPartyControls.SetButtonsActive (false);
					controllerPartyControls.SetButtonsActive (false);
				}
			}
			else
			{
				friendsListCount.text = string.Empty;
				keyboardPartyControls.SetButtonsActive (false);
				controllerPartyControls.SetButtonsActive (false);
			}

			keyboardPartyControls.CheckPartyCount (partyCount);
			// Raised last so listeners see the fully updated panel.
			OnUIUpdated (this);
		}

        public void UpdateControllerType(Player player, Controller controller)
        {
			// A null controller, for example when none has been used yet, leaves the current
			// layout as it is.
			if (controller != null)
			{
				ForceUpdateControllerType(controller.type);
			}
        }

        void ForceUpdateControllerType(ControllerType controllerType)
        {
            // Keyboard and mouse show the keyboard group, and every other controller type,
            // including the default case, shows the controller group. Alpha, interactable and
            // blocksRaycasts are set together so the hidden group is neither seen nor clickable.
            switch (controllerType)
            {
                case ControllerType.Keyboard:
                case ControllerType.Mouse:
                    // Set friend list to use keyboard controls
                    keyboardPartyControls.canvasGroup.alpha = 1;
                    keyboardPartyControls.canvasGroup.interactable = true;
                    keyboardPartyControls.canvasGroup.blocksRaycasts = true;
                    controllerPartyControls.canvasGroup.alpha = 0;
                    controllerPartyControls.canvasGroup.interactable = false;
                    controllerPartyControls.canvasGroup.blocksRaycasts = false;
					friendsListControllerImages.SetActive(false);
                    break;
                case ControllerType.CustomController:
                    // Set friend list to use controller controls
                    keyboardPartyControls.canvasGroup.alpha = 0;
                    keyboardPartyControls.canvasGroup.interactable = false;
                    keyboardPartyControls.canvasGroup.blocksRaycasts = false;
                    controllerPartyControls.canvasGroup.alpha = 1;
                    controllerPartyControls.canvasGroup.interactable = true;
                    controllerPartyControls.canvasGroup.blocksRaycasts = true;
					friendsListControllerImages.SetActive(true);
					break;
                case ControllerType.Joystick:
                    // Set friend list to use controller controls
                    keyboardPartyControls.canvasGroup.alpha = 0;
                    keyboardPartyControls.canvasGroup.interactable = false;
                    keyboardPartyControls.canvasGroup.blocksRaycasts = false;
                    controllerPartyControls.canvasGroup.alpha = 1;
                    controllerPartyControls.canvasGroup.interactable = true;
                    controllerPartyControls.canvasGroup.blocksRaycasts = true;
					friendsListControllerImages.SetActive(true);
                    break;
                default:
                    // Set friend list to use controller controls
                    keyboardPartyControls.canvasGroup.alpha = 0;
                    keyboardPartyControls.canvasGroup.interactable = false;
                    keyboardPartyControls.canvasGroup.blocksRaycasts = false;
                    controllerPartyControls.canvasGroup.alpha = 1;
                    controllerPartyControls.canvasGroup.interactable = true;
                    controllerPartyControls.canvasGroup.blocksRaycasts = true;
					friendsListControllerImages.SetActive(true);
                    break;
            }
        }
	}
}
