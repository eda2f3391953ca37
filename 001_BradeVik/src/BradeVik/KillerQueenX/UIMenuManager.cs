/*
 * Drives the five-button main menu panel, which has two button layouts keyed by a state string:
 * "Main Menu" and "Online". Button clicks reach RouteMenu through listeners added in
 * SetMainMenuState, and RouteMenu picks an action from the current state and the clicked button's
 * name. Changing layout goes through SetMenuState, which fires an animator "Swap" trigger; the new
 * labels and wiring are applied when SetNewButtons runs, and input returns when FullSwapComplete
 * runs, with isSwapping blocking further state changes in between. Party leadership gates most
 * buttons through TogglePartyLeaderControls, and controller panel updates rewire right-hand
 * navigation.
 */
using System;
using GameLogic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Rewired;
using DG.Tweening;

namespace BradeVik.KillerQueenX
{
    // This class opens and closes the main menu
    public class UIMenuManager : MonoBehaviour
    {
        /// <summary>
        /// Read-only view of menuState; RouteMenu only reacts to the values "Main Menu" and
        /// "Online".
        /// </summary>
        public string MenuStateString
        {
            get
            {
                return menuState;
            }
        }

        private UIManager uimanager;
        private GameObject buttons;
        /// <summary>
        /// Current layout key; it starts at "Main Menu" and is also forced to it by
        /// SetMainMenuState, which Awake calls.
        /// </summary>
        private string menuState = "Main Menu";
        public Button quitButton;

        /// <summary>
        /// Starts true, so the first CloseMenu call takes effect and a first OpenMenu call does
        /// nothing; each method flips it, so repeated calls in the same direction are ignored.
        /// </summary>
        private bool menuOpen = true;
        private Button btn_1; // play
        private Button btn_2; // ranked
        private Button btn_3; // custom lobby
        private Button btn_4; // quick match
        private Button btn_5; // cancel

        [SerializeField]
        private Animator animator;
        /// <summary>
        /// View name stored by CloseMenu and pushed onto the UI manager by CloseComplete; an empty
        /// name pushes nothing.
        /// </summary>
        private String _targetView;

        /// <summary>
        /// Layout key queued by SwapOut and applied by SetNewButtons once the swap animation
        /// reaches that point.
        /// </summary>
        private string swapButtons;

        [SerializeField]
        private RankedTimeout rankedTimeoutNotice;

        /// <summary>
        /// Lookups use GameObject.Find by name, so UIManager and Btn_1 to Btn_5 must be active in
        /// the scene when this runs; the same object names double as RouteMenu keys through
        /// btn.name. The buttons must be resolved before SetMainMenuState and the first
        /// OnControllerPanelUpdated call, which both dereference them.
        /// </summary>
        void Awake()
        {
            uimanager = GameObject.Find("UIManager").GetComponent<UIManager>();
            buttons = gameObject.transform.Find("Buttons").gameObject;

            btn_1 = GameObject.Find("Btn_1").gameObject.GetComponent<Button>();
            btn_2 = GameObject.Find("Btn_2").gameObject.GetComponent<Button>();
            btn_3 = GameObject.Find("Btn_3").gameObject.GetComponent<Button>();
            btn_4 = GameObject.Find("Btn_4").gameObject.GetComponent<Button>();
            btn_5 = GameObject.Find("Btn_5").gameObject.GetComponent<Button>();
            RemoveQuitButton();

            SetMainMenuState();
            // Applies the panel's current navigation once before subscribing, so the menu is wired
            // even if the panel never raises OnUIUpdated; OnDestroy removes the same handler.
            OnControllerPanelUpdated(uimanager.controllerPanel);
            uimanager.controllerPanel.OnUIUpdated += OnControllerPanelUpdated;
        }

        void RemoveQuitButton()
        {
        }

        public void ApplicationQuit()
        {
            Debug.Log("--- ON APP QUIT");
            Application.Quit();
        }

        void OnDestroy()
        {
            uimanager.controllerPanel.OnUIUpdated -= OnControllerPanelUpdated;
        }

        /// <summary>
        /// Does nothing unless UIManager allows interaction. The outer switch picks the layout and
        /// the inner one the button name; names outside the cases are ignored. Example: in "Main
        /// Menu" with switchDemo off, "Btn_2" closes the menu toward "Spectate" only if the manager
        /// validates SpectateRandom, while "Btn_4" closes toward "Options" with no validation.
        /// </summary>
        public void RouteMenu(String name)
        {
            if(UIManager.Instance.CanInteract)
            {
                switch(menuState)
                {
                    case "Main Menu":
                        switch(name)
                        {
                            case "Btn_1":
                                // In switchDemo mode Btn_1 starts a local match directly instead
                                // of going to the online layout.
                                if(Game.gameConfiguration.gameParams.switchDemo)
                                {
                                    uimanager.StartLocalMatch();
                                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect));

                                }
                                else
                                {
                                    SetMenuState("Online");
                                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect));
                                }
                                break;
                            case "Btn_2":
                                if(uimanager.ValidateMenuAction(UIManager.MenuAction.SpectateRandom))
                                {
                                    // CloseMenu only remembers the view; it is pushed later by
                                    // CloseComplete.
                                    CloseMenu("Spectate");
                                }
                                break;
                            case "Btn_3":
                                if(uimanager.ValidateMenuAction(UIManager.MenuAction.ShowProfile))
                                {
                                    CloseMenu("Profile");
                                }
                                break;
                            case "Btn_4":
                                CloseMenu("Options");
                                break;
                            case "Btn_5":
                                if(uimanager.ValidateMenuAction(UIManager.MenuAction.Tutorial))
                                {
                                    CloseMenu("Tutorial");
                                }
                                break;
                            // Reached only when a caller passes "Quit"; SetMainMenuState adds no
                            // listener to the quit button.
                            case "Quit":
                                uimanager.Push("Quit");
                                break;
                        }

                        break;
                    case "Online":
                        switch(name)
                        {
                            case "Btn_1":
                                // Quick Play checks flags in order: beta flow with role select not
                                // skipped, then local match, then legacy quick match; unranked
                                // matchmaking is the fallback.
                                if(Game.gameConfiguration.gameParams.forceBetaUIFlow && !GameManager.GMInstance.cvars.skipRoleSelect)
                                {
                                    uimanager.Push("RoleSelect");
                                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect));
                                }
                                else if(Game.gameConfiguration.gameParams.playLocalMatch)
                                {
                                    uimanager.StartLocalMatch();
                                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect));
                                }
                                else if (Game.gameConfiguration.gameParams.playLegacyQuickmatch)
                                {
                                    uimanager.StartQuickMatch(false);
                                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect));
                                }
                                else
                                {
                                    uimanager.StartUnrankedMatch();
                                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect));
                                }
                                break;
                            case "Btn_2":
                                // Ranked also switches the scene audio to the "FindingMatch" cue
                                // through StartRankedMatch.
                                StartRankedMatch();
                                break;
                            case "Btn_3":
                                uimanager.StartCustomMatch();
                                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect));
                                break;
                            case "Btn_4":
                                break;
                            case "Btn_5":
                                // Back returns to the main layout through the same animated swap.
                                SetMenuState("Main Menu");
                                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect));
                                break;
                        }
                        break;
                }
            }
        }

        private void StartRankedMatch()
        {
            uimanager.StartRankedMatch();
            SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect));
            SoundManager.FadeSoundImmediateFlag();
            SoundManager.PlaySceneStartAudio("FindingMatch");
        }

        /// <summary>
        /// With animation, only the animator's "Active" flag is cleared and the view is pushed
        /// later by CloseComplete; without animation the panel jumps one width left and y is reset
        /// to 0. Example: x = 0 and width = 600 give (-600, 0). Either way the menu stops taking
        /// input at once.
        /// </summary>
        public void CloseMenu(String targetView = "", bool animated = true)
        {
            if(menuOpen)
            {
                RectTransform rt = gameObject.GetComponent<RectTransform>();
                Vector2 newPosition = new Vector2(rt.anchoredPosition.x - rt.rect.width, 0);
                _targetView = targetView;

                if(animated)
                {
                    animator.SetBool("Active", false);
                }
                else
                {
                    rt.anchoredPosition = newPosition;
                }
                menuOpen = false;
                ToggleMainMenuInteractable(false);
            }
        }

        /// <summary>
        /// Mirror of CloseMenu: x moves one width right, so x = -600 with width 600 returns to (0,
        /// 0). A UIView on the same object is required for UpdateUI, and the selection is cleared
        /// after UpdateUI may have chosen a FirstSelectable. Input is not re-enabled here; Focus or
        /// FullSwapComplete do that.
        /// </summary>
        public void OpenMenu(bool animated = true)
        {
            if(!menuOpen)
            {
                RectTransform rt = gameObject.GetComponent<RectTransform>();
                Vector2 newPosition = new Vector2(rt.anchoredPosition.x + rt.rect.width, 0);
                if(animated)
                {
                    animator.SetBool("Active", true);
                }
                else
                {
                    rt.anchoredPosition = newPosition;
                }
                gameObject.GetComponent<UIView>().UpdateUI();
                EventSystem.current.SetSelectedGameObject(null);
                menuOpen = true;
            }
        }

        /// <summary>
        /// Enabling is refused while the UI manager reports it is not on the main menu, so the
        /// panel stays non-interactive behind other views; disabling always applies and also clears
        /// the selection so no hidden button keeps focus.
        /// </summary>
        public void ToggleMainMenuInteractable(bool val)
        {
            if(!uimanager.OnMainMenu && val)
            {

            }
            else
            {
                if(!val)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
                GetComponent<CanvasGroup>().interactable = val;
                GetComponent<CanvasGroup>().blocksRaycasts = val;
            }
        }

        /// <summary>
        /// Re-enables input and places the selection only when nothing, or Btn_1, is selected.
        /// Non-leaders land on Btn_4 because TogglePartyLeaderControls leaves only Btn_4 and Quit
        /// interactable for them.
        /// </summary>
        public void Focus()
        {
            ToggleMainMenuInteractable(true);
            if(EventSystem.current.currentSelectedGameObject == null ||
                EventSystem.current.currentSelectedGameObject == btn_1.gameObject)
            {
                if(!GameManager.GMInstance.partyManager.isPartyLeader)
                {
                    EventSystem.current.SetSelectedGameObject(btn_4.gameObject);
                    btn_4.Select();
                    btn_4.OnSelect(null);
                }
                else
                {
                    EventSystem.current.SetSelectedGameObject(btn_1.gameObject);
                    btn_1.Select();
                    btn_1.OnSelect(null);
                }
            }
        }

        /// <summary>
        /// Links right-navigation from every child of Buttons into the controller panel only for
        /// the party leader; non-leaders get null, so pressing right does not leave the menu. The
        /// panel's return target is Btn_1 under the same rule.
        /// </summary>
        void OnControllerPanelUpdated(ControllerPanel panel)
        {
            Selectable firstSelectable = GameManager.GMInstance.partyManager.isPartyLeader ? panel.GetFirstSelectable() : null;
            for(int i = 0; i < buttons.transform.childCount; i++)
            {
                Button b = buttons.transform.GetChild(i).GetComponent<Button>();
                Navigation nav = b.navigation;
                nav.selectOnRight = firstSelectable;
                b.navigation = nav;
            }

            panel.UpdateHexReturnNavigation(GameManager.GMInstance.partyManager.isPartyLeader ? btn_1 : null);
        }

        /// <summary>
        /// Ignored while a swap is running, so rapid presses cannot queue a second layout; "Online"
        /// is refused for non-leaders and leaves menuState unchanged.
        /// </summary>
        public void SetMenuState(String newState)
        {
            if(!isSwapping)
            {
                if(newState == "Online" && !GameManager.GMInstance.partyManager.isPartyLeader)
                {
                    return;
                }
                menuState = newState;
                SwapOut(menuState);
            }
        }

        private bool isSwapping;
        /// <summary>
        /// Input and selection are removed before the "Swap" trigger; the new layout appears only
        /// when SetNewButtons runs, and input returns only through FullSwapComplete, which also
        /// clears isSwapping.
        /// </summary>
        private void SwapOut(String x)
        {
            ToggleMainMenuInteractable(false);
            EventSystem.current.SetSelectedGameObject(null);
            isSwapping = true;
            swapButtons = x;
            animator.SetTrigger("Swap");
        }

        public void SetNewButtons()
        {
            ModifyButtons(swapButtons);
        }

        /// <summary>
        /// Until this runs, isSwapping stays true and SetMenuState ignores every request.
        /// </summary>
        void FullSwapComplete()
        {
            isSwapping = false;
            ToggleMainMenuInteractable(true);
        }

        void CloseComplete()
        {
            if(!String.IsNullOrEmpty(_targetView))
            {
                uimanager.Push(_targetView);
            }
        }

        /// <summary>
        /// Btn_2 is disabled and Btn_1 is linked straight to Btn_3, so vertical navigation skips
        /// the ranked button; HideRankedTimeout restores the Btn_1, Btn_2, Btn_3 chain.
        /// </summary>
        public void ShowRankedTimeout(Profile profile)
        {
            rankedTimeoutNotice.gameObject.SetActive(true);
            rankedTimeoutNotice.profile = profile;

            btn_2.interactable = false;

            RouteButtonNavigation(btn_1, btn_3);
        }

        public void HideRankedTimeout()
        {
            rankedTimeoutNotice.gameObject.SetActive(false);
            btn_2.interactable = true;

            RouteButtonNavigation(btn_1, btn_2);
            RouteButtonNavigation(btn_2, btn_3);
        }

        /// <summary>
        /// Applies the layout queued by SwapOut. For "Online", the ranked button depends on the
        /// account's timeout, and with no account the notice is hidden; Btn_4 is hidden and Btn_3
        /// links down to Btn_5, which becomes "Back". "Main Menu" rebuilds through
        /// SetMainMenuState. Both paths end with TogglePartyLeaderControls, which may disable
        /// buttons again.
        /// </summary>
        private void ModifyButtons(String newMenuState)
        {
            switch(newMenuState)
            {
                case "Online":
                    btn_1.GetComponentInChildren<DropShadowText>().SetText("Quick Play");
                    btn_2.GetComponentInChildren<DropShadowText>().SetText("Ranked");
                    Account account = GameManager.GMInstance.platformClient.GetAccount();
                    if(account != null)
                    {
                        Profile profile = account.profile;
                        if(profile.InRankedTimeout())
                        {
                            ShowRankedTimeout(profile);
                        }
                        else
                        {
                            HideRankedTimeout();
                        }
                    }
                    else
                    {
                        HideRankedTimeout();
                    }

                    quitButton.gameObject.SetActive(false);

                    btn_3.GetComponentInChildren<DropShadowText>().SetText("Custom Match");

                    btn_4.gameObject.SetActive(false);
                    RouteButtonNavigation(btn_3, btn_5);
                    btn_5.gameObject.SetActive(true);
                    btn_5.GetComponentInChildren<DropShadowText>().SetText("Back");
                    RouteButtonNavigation(btn_3, btn_5);
                    break;
                case "Main Menu":
                    RemoveQuitButton();
                    SetMainMenuState();

                    // In beta builds the full Btn_1 to Btn_5 vertical chain is relinked after the
                    // rebuild.
                    if(Game.gameConfiguration.gameParams.beta)
                    {
                        btn_2.gameObject.SetActive(true);
                        RouteButtonNavigation(btn_1, btn_2);
                        RouteButtonNavigation(btn_2, btn_3);

                        RouteButtonNavigation(btn_3, btn_4);
                        RouteButtonNavigation(btn_4, btn_5);
                    }
                    break;
            }

            TogglePartyLeaderControls(GameManager.GMInstance.partyManager.isPartyLeader);
        }

        /// <summary>
        /// Clears runtime click listeners first; each call adds one per visible button, so without
        /// clearing a single click would route several times. Unity's Navigation is a struct, so
        /// each edit is copied out, changed and assigned back.
        /// </summary>
        private void SetMainMenuState()
        {
            menuState = "Main Menu";
            RemoveAllNonPersistentListeners();
            if(Game.gameConfiguration.gameParams.switchDemo)
            {
                btn_1.onClick.AddListener(() => { RouteMenu(btn_1.name); });
                btn_1.GetComponentInChildren<DropShadowText>().SetText("Play");

                btn_2.gameObject.SetActive(true);
                btn_2.GetComponentInChildren<DropShadowText>().SetText("Options");
                // In switchDemo the second button shows "Options" and routes as "Btn_4", so it
                // opens Options rather than Spectate; it links down to Btn_5, skipping the hidden
                // Btn_3 and Btn_4.
                btn_2.onClick.AddListener(() => { RouteMenu("Btn_4"); });
                Navigation r2 = btn_2.navigation;
                r2.selectOnDown = btn_5;
                btn_2.navigation = r2;

                btn_5.gameObject.SetActive(true);
                Navigation r5 = btn_5.navigation;
                r5.selectOnUp = btn_2;
                btn_5.navigation = r5;
                btn_5.onClick.AddListener(() => { RouteMenu(btn_5.name); });

                btn_3.gameObject.SetActive(false);
                btn_4.gameObject.SetActive(false);
                quitButton.gameObject.SetActive(false);
            }
            else
            {
                btn_1.gameObject.SetActive(true);
                btn_1.GetComponentInChildren<DropShadowText>().SetText(GetMainMenuButtonText("Btn_1"));
                btn_1.onClick.AddListener(() => { RouteMenu(btn_1.name); });

                btn_2.gameObject.SetActive(true);
                btn_2.GetComponentInChildren<DropShadowText>().SetText(GetMainMenuButtonText("Btn_2"));
                btn_2.onClick.AddListener(() => { RouteMenu(btn_2.name); });

                btn_3.gameObject.SetActive(true);
                btn_3.GetComponentInChildren<DropShadowText>().SetText(GetMainMenuButtonText("Btn_3"));
                btn_3.onClick.AddListener(() => { RouteMenu(btn_3.name); });
                Navigation r3 = btn_3.navigation;
                r3.selectOnDown = btn_4;
                btn_3.navigation = r3;

                btn_4.gameObject.SetActive(true);
                btn_4.GetComponentInChildren<DropShadowText>().SetText(GetMainMenuButtonText("Btn_4"));
                btn_4.onClick.AddListener(() => { RouteMenu(btn_4.name); });

                btn_5.gameObject.SetActive(true);
                btn_5.GetComponentInChildren<DropShadowText>().SetText(GetMainMenuButtonText("Btn_5"));
                Navigation r4 = btn_5.navigation;
                r4.selectOnUp = btn_4;
                btn_5.navigation = r4;
                btn_5.onClick.AddListener(() => { RouteMenu(btn_5.name); });

                HideRankedTimeout();
                quitButton.gameObject.SetActive(true);
                // r4 still holds the selectOnUp set above, so reassigning keeps both the up and
                // down links for Btn_5.
                r4.selectOnDown = quitButton;
                btn_5.navigation = r4;
                Navigation rQ = quitButton.navigation;
                rQ.selectOnUp = btn_5;
                quitButton.navigation = rQ;
            }
        }

        /// <summary>
        /// For non-leaders, the menu returns to the main layout (or refocuses if already there) and
        /// only Btn_4 and Quit stay enabled, linked to each other with nothing above Btn_4. For
        /// leaders, all buttons are enabled except that in the online layout Btn_2 stays off while
        /// the ranked timeout notice shows; outside it the chain is relinked and SetMainMenuState
        /// rebuilds labels and listeners. Controller panel navigation is refreshed last for the
        /// current leadership.
        /// </summary>
        public void TogglePartyLeaderControls(bool isPartyLeader)
        {
            if(!isPartyLeader)
            {
                if(menuState != "Main Menu")
                {
                    SetMenuState("Main Menu");
                }
                else
                {
                    Focus();
                }

                btn_1.interactable = false;
                btn_2.interactable = false;
                btn_3.interactable = false;
                btn_4.interactable = true;
                btn_5.interactable = false;
                quitButton.interactable = true;

                RouteButtonNavigation(btn_4, quitButton);
                RouteButtonNavigation(null, btn_4);
            }
            else
            {
                btn_1.interactable = true;
                btn_3.interactable = true;
                btn_4.interactable = true;
                btn_5.interactable = true;
                quitButton.interactable = true;

                if(menuState == "Online")
                {
                    btn_2.interactable = !rankedTimeoutNotice.gameObject.activeSelf;
                }
                else
                {
                    btn_2.interactable = true;
                    RouteButtonNavigation(btn_4, btn_5);
                    RouteButtonNavigation(btn_3, btn_4);
                    SetMainMenuState();
                }
            }
            OnControllerPanelUpdated(uimanager.controllerPanel);
        }

        /// <summary>
        /// Sets a two-way vertical link: top goes down to bottom and bottom goes up to top. A null
        /// side is skipped but still becomes the other side's target, so (null, Btn_4) clears
        /// Btn_4's up link.
        /// </summary>
        private void RouteButtonNavigation(Button topButton, Button bottomButton)
        {
            if(topButton != null)
            {
                Navigation leftNav = topButton.navigation;
                leftNav.selectOnDown = bottomButton;
                topButton.navigation = leftNav;
            }

            if(bottomButton != null)
            {
                Navigation r2Nav = bottomButton.navigation;
                r2Nav.selectOnUp = topButton;
                bottomButton.navigation = r2Nav;
            }
        }

        /// <summary>
        /// Labels for the main layout; any name other than Btn_1 to Btn_5 yields "Quit".
        /// </summary>
        private string GetMainMenuButtonText(string x)
        {
            switch(x)
            {
                case "Btn_1":
                    return "Play";
                case "Btn_2":
                    return "Spectate";
                case "Btn_3":
                    return "Profile";
                case "Btn_4":
                    return "Options";
                case "Btn_5":
                    return "Tutorial";
                default:
                    return "Quit";
            }
        }

        /// <summary>
        /// RemoveAllListeners drops only listeners added from script, not ones set in the
        /// Inspector. Every child of Buttons must carry a Button.
        /// </summary>
        private void RemoveAllNonPersistentListeners()
        {
            foreach(Transform child in buttons.transform)
            {
                child.gameObject.GetComponent<Button>().onClick.RemoveAllListeners();
            }
        }
    }

}
