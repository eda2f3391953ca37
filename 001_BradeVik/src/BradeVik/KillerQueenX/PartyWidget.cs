/*
 * Lays out the party as a row of hex icons and lets the party leader remove members. UpdateHexes
 * renders each party update, placing the local account's members first and then everyone else,
 * shifting the widget by party size, loading avatars and hiding unused icons. Clicking an icon
 * either opens the leader's own profile or shows the confirmation alert built in Awake. The
 * selection is held in selectedPartyMember until Remove Player or Cancel clears it.
 */
using TMPro;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using GameLogic;
using BradeVik.KillerQueenX.Utility;

namespace BradeVik.KillerQueenX
{
	using Rewired;

    public class PartyWidget : MonoBehaviour
    {
		public List<FindMatchPlayerHexIcon> hexIcons;
        [SerializeField]
        private RectTransform backgroundRect;
		public GameObject alertContainer;
		public GameObject alertViewPrefab;

        AlertUI removePartyMemberAlert;
		Button removePlayerSubmitButton;

		PartyManager partyManager;
		IPlatformClient platformClient;
		PartyMember selectedPartyMember;

		InputManager inputManager;
		AvatarManager avatarManager;
		ProfileCache profileCache;

		RectTransform rectTransform;
		Vector2 initialPartyWidgetRectPos;

        [SerializeField]
        private NewsTicker newsTicker;

        void Awake()
		{
			GameManager gameManager = GameManager.GMInstance;
			rectTransform = GetComponent<RectTransform>();
			initialPartyWidgetRectPos = rectTransform.anchoredPosition;
			partyManager = gameManager.partyManager;
			platformClient = gameManager.platformClient;
			inputManager = gameManager.inputManager;
			profileCache = gameManager.profileCache;
			avatarManager = new AvatarManager(gameManager.avatarCache);

			// The alert is built once here: its body text is hidden, a Remove Player button is
			// made from the cancel button prefab and wired to DropPartyMember, and the whole alert
			// stays hidden until ClickedHex selects a member.
			removePartyMemberAlert = Instantiate(alertViewPrefab, alertContainer.transform).GetComponent<AlertUI>();

			removePartyMemberAlert.bodyText.gameObject.SetActive(false);

			GameObject removePlayerButtonInstance = Instantiate(removePartyMemberAlert.cancelButtonPrefab, removePartyMemberAlert.buttonContainer.transform);

			removePlayerButtonInstance.GetComponent<DropShadowText>().SetText("Remove Player");

			removePlayerSubmitButton = removePlayerButtonInstance.GetComponent<Button>();

			removePlayerSubmitButton.onClick.AddListener(() =>
			{
				DropPartyMember();
			});
			removePartyMemberAlert.gameObject.SetActive(false);

			foreach (FindMatchPlayerHexIcon hexIcon in hexIcons)
			{
				Button button = hexIcon.GetComponent<Button>();
				FindMatchPlayerHexIcon thisHexIcon = hexIcon;
				button.onClick.AddListener(() =>
				{
					ClickedHex(thisHexIcon);
				});
                hexIcon.CheckHasImage();
            }
		}

		void Update()
		{
			if (selectedPartyMember != null)
			{
				// While a member is selected, Cancel from any active player closes the alert.
				foreach (InputManager.PlayerMap playerMap in inputManager.ActivePlayers())
				{
					if (inputManager.GetButtonDown(playerMap, (int)GameInput.Cancel))
					{
						DeselectPartyMember();
					}
				}
			}
		}

		void Start()
		{
			partyManager.OnPartyUpdated += OnPartyUpdated;

			UpdateHexes(partyManager.GetActiveParty());
		}

		private void OnDestroy()
		{
			partyManager.OnPartyUpdated -= OnPartyUpdated;
			avatarManager.DestroySprites();
		}

		public void ClickedHex(FindMatchPlayerHexIcon hexIcon)
		{
			if (controlsEnabled && partyManager.isPartyLeader)
			{
				Party party = partyManager.GetActiveParty();
				PartyMember pm = hexIcon.partyMember;
				if (pm == null)
					return;
				// The signed-in account's input 0 is treated as the leader's own slot, and it
				// opens the profile only when exactly one screen is on the UI stack.
				bool isLocalPlayer1 = pm.userId == platformClient.GetAccount().userId && pm.inputId == 0;

				if (isLocalPlayer1)
				{
					if(UIManager.Instance.UIScreenStack.Count == 1)
					{
						UIManager.Instance.ShowProfile();
					}
				}
				else
				{
					bool canRemovePlayer = false;

					// Other users can always be removed, but the local account's extra inputs can
					// be removed only in a party that isn't remote. For example, a second local
					// pad with inputId 1 in a remote party gets no alert.
					if (pm.userId != platformClient.GetAccount().userId)
						canRemovePlayer = true;
					else if (pm.inputId != 0 && !party.isRemoteParty)
						canRemovePlayer = true;

					if (canRemovePlayer)
					{
						selectedPartyMember = pm;
						removePartyMemberAlert.gameObject.SetActive(true);
						removePartyMemberAlert.titleText.SetText(pm.displayName);
						removePlayerSubmitButton.Select();
					}
				}
			}
		}

		bool controlsEnabled = false;

		public void SetControlsEnabled(bool enabled)
		{
			controlsEnabled = enabled;
			if (!controlsEnabled && selectedPartyMember != null)
			{
				DeselectPartyMember();
			}
		}

		/// <summary>
		/// Requires selectedPartyMember to be set, as ClickedHex does before showing the alert that
		/// leads here.
		/// </summary>
		public void DropPartyMember()
		{
			partyManager.DropPlayer(selectedPartyMember.userId, selectedPartyMember.inputId);
			DeselectPartyMember();
		}

		public void DeselectPartyMember()
		{
			removePartyMemberAlert.gameObject.SetActive(false);
			selectedPartyMember = null;
		}

		/// <summary>
		/// Set after the first widening of backgroundRect and never reset, so the background grows
		/// by newWidth only once over this widget's lifetime.
		/// </summary>
		bool set = false;

		void OnPartyUpdated(Party party)
		{
			UpdateHexes(party);
		}

		/// <summary>
		/// Fills hexes from startHexIndex with members whose userId matches the local account (ours
		/// true) or doesn't (ours false). It writes the first unfilled index back to startHexIndex
		/// so the second pass continues after the first. Trace with members [local, remote, local]:
		/// the true pass puts members 0 and 2 into hexes 0 and 1 and returns 2; the false pass then
		/// puts member 1 into hex 2.
		/// </summary>
		void UpdateHexes(Party party, ref int startHexIndex,bool ours)
		{
			int partyCount = 0;

			if (party != null)
			{
				partyCount = party.partyCount;
			}

			int playerInParty = 0;
			int i = startHexIndex;
			for (; i < hexIcons.Count; i++)
            {
                FindMatchPlayerHexIcon hexIcon = hexIcons[i];

                Account localAccount = platformClient.GetAccount();

                float newWidth = 0f;

                bool isDone = false;
                // playerInParty persists across hexes, and the increment still runs after a match,
                // so each hex resumes scanning after the member placed in the previous one. A hex
                // that finds no match ends the pass.
                for (; playerInParty < partyCount && isDone == false; playerInParty++)
				{
					// The avatar slot used is the member's list position plus one, not
					// partyMember.inputId.
					int inputId = playerInParty + 1;
					PartyMember partyMember = party.partyMembers[playerInParty];
					bool matches = partyMember.userId == localAccount.userId;

					// Widths by party size: 2–3 give 85, 4 gives 175, 5 gives 295, 6–7 give 387
					// and 8 gives 483. Any other count leaves 0.
					switch (partyCount)
					{
						case 2:
							{
								newWidth = 85;
								break;
							}
						case 3:
							{
								newWidth = 85;
								break;
							}
						case 4:
							{
								newWidth = 175;
								break;
							}
						case 5:
							{
								newWidth = 295;
								break;
							}
						case 6:
							{
								newWidth = 387;
								break;
							}
						case 7:
							{
								newWidth = 387;
								break;
							}
						case 8:
							{
								newWidth = 483;
								break;
							}
					}

					if (backgroundRect != null && !set)
					{
						set = true;
						backgroundRect.sizeDelta = new Vector2(
							backgroundRect.sizeDelta.x + newWidth,
							backgroundRect.sizeDelta.y
						);
					}

					hexIcon.gameObject.SetActive(true);
					// Resetting to the stored start position before subtracting keeps the shift
					// from accumulating. With four members, x ends up 175 left of where it
					// started.
					rectTransform.anchoredPosition = initialPartyWidgetRectPos;
					rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x - newWidth, rectTransform.anchoredPosition.y);

                    if (newsTicker != null)
                    {
                        newsTicker.UpdateWithPartyWidget(newWidth);
                    }

					if (GameLogic.Game.gameConfiguration.gameParams.switchDemo && matches == ours)
					{
						isDone = true;
						if (hexIcon.playerImage.sprite == null)
						{
							avatarManager.GetAvatar(inputId, hexIcon.playerImage, hexIcon.CheckHasImage);
						}
                        hexIcon.CheckHasImage();
                        continue;
					}
					else
					{

						if (matches == ours)
						{
							hexIcon.UpdateWithPartyMember(partyMember, ours);
							isDone = true;

							if (ours)
							{
								if (localAccount.type == Account.Type.Placeholder)
								{
									avatarManager.GetAvatar(inputId, hexIcon.playerImage, hexIcon.CheckHasImage);
								}
								else
								{
									avatarManager.GetAvatar(localAccount.profile, hexIcon.playerImage, hexIcon.CheckHasImage);
								}
							}
							else
							{
								// Remote avatars need the member's profile first, and the callback
								// uses the first profile returned for the single requested id.
								profileCache.GetProfiles(new List<string> { partyMember.userId }, (List<Profile> profiles) =>
								{
									avatarManager.GetAvatar(profiles[0], hexIcon.playerImage, hexIcon.CheckHasImage);
								});
							}
						}
					}
				}
				if (isDone == false)
					break;
			}
			startHexIndex = i;
		}

		void UpdateHexes(Party party)
		{
			int partyCount = 0;

			if (party != null)
			{
				partyCount = party.partyCount;
			}
			int start = 0;
			UpdateHexes(party, ref start, true);
			UpdateHexes(party, ref start, false);



			// Icons from index partyCount upward are hidden. The two passes together fill at most
			// partyCount icons, because each member matches exactly one pass.
			for (int i = partyCount; i < hexIcons.Count; i++)
			{
				hexIcons[i].gameObject.SetActive(false);
			}
		}
	}
}
