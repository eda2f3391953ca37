/*
 * Drives the matchmaking wait screen: it shows the status line, wait statistics, elapsed time,
 * rotating tips and a looping snail. The status comes from two sources. Matchmaker state events
 * arrive through OnMatchFinderStateUpdate, and each frame Update polls the game for the
 * WaitingForConnections mode. Both go through SetState, which re-renders the text only when the
 * state actually changes. The animator takes part in several flows: timers and state changes fire
 * its triggers, and it exposes public methods (SetText, AdvanceTipBG, ResetBG, AnimateSnail, the
 * cancel-container plays) for it to call back. Only the party leader can cancel, either by holding
 * a button or through the cancel container's event, and both routes end in the guarded
 * CancelQuickMatch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using DG.Tweening;
using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Utility;
using static MatchManager;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class FindMatchUI : MonoBehaviour {
    public enum State {
        None,
        FindingMatch,
        FoundMatch,
        Placing,
        WaitingForConnections
    }

    private UIManager uiManager;

    public DropShadowText statusText;
    public GameObject statsContainer;
    public DropShadowText activeGamesValueText;
    public DropShadowText currentTicketsValueText;
    public TMPro.TextMeshProUGUI elapsedText;
    public TMPro.TextMeshProUGUI estimatedText;
    public TMPro.TextMeshProUGUI tipText;
    public TMPro.TextMeshProUGUI tipTextShadow;
    public GameObject tipTextContainer;
    public Image tipImage;
    public GameObject tipControllerContainer;
    public ControllerMap tipSwitchPro;
    public ControllerMap tipSwitchJoycon;
    public ControllerMap tipSwitchHandheld;
    public ControllerMap tipXbox;
    public ControllerMap tipPS4;
    public ControllerMap tipGeneric;
    public KeyboardMap tipKeyboard;
    public CancelContainer cancelContainer;

    public Sprite[] BGs;
    public Sprite[] Brushstrokes;
    private int currentBG;
    public Image background;
    public Image brushstroke;
    public Image backgroundFadeTo;
    public Image brushstrokeFadeTo;
    public Image outroBG;
    public Animator animator;

    private GameManager gameManager;
    private InputManager inputManager;
    private PartyManager partyManager;

    private State state;
    private int estimatedWaitTime;

    private float elapsedTime;
    private Tip[] tips;
    private int currTip;
    private UIManager.MenuAction matchType;

    /// <summary>
    /// Setting 0 shows "--" instead of a number, so an unknown wait estimate is not displayed as
    /// zero seconds.
    /// </summary>
    public int Estimated
    {
        get
        {
            return estimatedWaitTime;
        }
        set
        {
            if (value == 0)
            {
                estimatedText.text = string.Format("Estimated Time: -- sec");
            }
            else
            {
                estimatedText.text = string.Format("Estimated Time: {0} sec", value);   
            }
            estimatedWaitTime = value;
        }
    }

    public int ActiveGames
    {
        set { activeGamesValueText.SetText(string.Format("{0}", value)); }
    }

    public int CurrentTickets
    {
        set { currentTicketsValueText.SetText(string.Format("{0}", value)); }
    }


    /// <summary>
    /// Set once a cancel starts, so CancelQuickMatch runs the cancel only once even if both the
    /// held button and the container event fire.
    /// </summary>
    private bool cancelInProgress;

    [SerializeField]
    private RectTransform snail;


    [SerializeField]
    private Animator snailAnimator;

    /// <summary>
    /// Local X limits for the snail's walk. Moving from -859 to 587 covers 1446 units, which takes
    /// about 72 seconds at the default speed of 20.
    /// </summary>
    private float snailLeftBounds = -859f;
    private float snailRightBounds = 587f;
    public float snailSpeed = 20f;

    [Serializable]
    private struct Tip {
        public string type;
        public string text;
        public string image;
    }

    // hashes
    private int snailMoveHash;

    /// <summary>
    /// The UI manager is found by object name and subscribed to here, so a UIManager object must
    /// exist before this screen wakes. The tips file is read fully into one JSON array of Tip
    /// records. The state starts at FindingMatch and the text is rendered without animation,
    /// because nothing is showing yet.
    /// </summary>
    private void Awake() {
        gameManager = GameManager.GMInstance;
        inputManager = gameManager.inputManager;
        partyManager = gameManager.partyManager;

        uiManager = GameObject.Find("UIManager").GetComponent<UIManager>();
        uiManager.matchFinder.OnStateUpdate += OnMatchFinderStateUpdate;

        currentBG = 0;

        snailMoveHash = Animator.StringToHash("Base Layer.Default");
        var json = GamePlatform.Instance.LoadResource("tips.json", "");
        string jsonString = null;
        using (StreamReader sr = new StreamReader(json))
        {
            jsonString = sr.ReadToEnd();
        }

        tips = JsonHelper.FromJson<Tip>(jsonString);
        tipControllerContainer.SetActive(false);
        state = State.FindingMatch;
        matchType = uiManager.lastMenuAction;
        statsContainer.SetActive(false);

        UpdateText(false);

        BradeVik.KillerQueenX.ColorUtility.pod.Purple.PushValues(outroBG);
    }

    /// <summary>
    /// Remote-party figures are copied first, and then the matchmaker's current state is applied
    /// directly, so the screen is correct before the next state event arrives. Every 15 seconds
    /// nextTip fires the tip animation.
    /// </summary>
    private void Start()
    {
        ShowNextTip();

        InvokeRepeating("nextTip", 15f, 15f);
        snailAnimator.Play(snailMoveHash, 0, 0);

        Party localParty = partyManager.GetActiveParty();
        if (localParty.isRemoteParty)
        {
            Estimated = localParty.estimatedWaitTime;
            ActiveGames = localParty.activeGames;
            CurrentTickets = localParty.currentTickets;
        }

        OnMatchFinderStateUpdate (uiManager.matchFinder.matchmakerClient.state);	
        cancelContainer.gameObject.SetActive (partyManager.isPartyLeader);
                
        // Only the leader's container is shown, and only a shown container is initialised and
        // wired to the cancel handler.
        if (cancelContainer.gameObject.activeSelf) {
            cancelContainer.Init();
            cancelContainer.OnCancelButtonHeld += CancelQuickMatch;
        }
    }
    
    // Update is called once per frame
    void Update ()
    {
        elapsedTime += Time.deltaTime;
        // The cast truncates, so 12.9 seconds shows as 12.
        elapsedText.text = string.Format ("Elapsed Time: {0:d} sec", (int)elapsedTime);
        HandleInput ();

        cancelContainer.ToggleInputType(ReInput.controllers.GetLastActiveControllerType());


        // Game-side WaitingForConnections takes over from the matchmaker states. It is checked every frame,
        // and SetState ignores repeats.
        if (gameManager.running && gameManager.currentClient != null)
        {
            if (gameManager.currentClient.gameLogic.gameState.gameMode == GameLogic.GameState.GameMode.WaitingForConnections)
            {
                statsContainer.SetActive(false);
                SetState(State.WaitingForConnections);
            }
        }
    }

    private void OnDestroy()
    {
        uiManager.matchFinder.OnStateUpdate -= OnMatchFinderStateUpdate;
    }

    /// <summary>
    /// Repeated states are ignored, so the per-frame WaitingForConnections check does not retrigger
    /// the text swap animation every frame.
    /// </summary>
    private void SetState(State state) {
        if (this.state != state) {
            this.state = state;
            UpdateText(true);
        }
    }

    private string currentText;
    /// <summary>
    /// With animate set, the new string is only stored in currentText and the SwapText trigger is
    /// fired, and SetText later writes it to the label. Without animate, the label is written at
    /// once but currentText is left unchanged. An identical string does not retrigger the
    /// animation.
    /// </summary>
    public void UpdateText(bool animate) {
        string statusString = "";

        switch (state) {
            case State.FindingMatch:
                switch (matchType) {
                    case UIManager.MenuAction.Custom:
                        statusString = "Creating Custom Match";
                        break;
                    case UIManager.MenuAction.Ranked:
                        statusString = "Finding Ranked Match";
                        break;
                    case UIManager.MenuAction.QuickMatch:
                    case UIManager.MenuAction.Unranked:
                        statusString = "Finding Quick Match";
                        break;
                    default:
                        statusString = "Finding Match";
                        break;
                }
                break;
            case State.FoundMatch:
                statusString = "Accepting Match";
                break;
            case State.Placing:
                statusString = "Placing";
                break;
            case State.WaitingForConnections:
                statusString = "Connecting to players";
                break;
        }

        if (animate) {
            if (statusString != currentText) {
                currentText = statusString;
                animator.SetTrigger("SwapText");
            }
        }
        else
        {
            statusText.SetText(statusString);
        }
    }

    /// <summary>
    /// Applies the string stored by the last animated UpdateText.
    /// </summary>
    public void SetText()
    {
        statusText.SetText(currentText);
    }

    /// <summary>
    /// Any frame in which the UI cannot be interacted with ends the check for all players. Only
    /// input 0 of the party leader drives the cancel hold display, and holding button 8 for 2
    /// seconds cancels.
    /// </summary>
    private void HandleInput () {
        var activePlayers = inputManager.ActivePlayers ();
        foreach (InputManager.PlayerMap p in activePlayers) {
            if (!uiManager.CanInteract) {
                return;
            }

            if (partyManager.isPartyLeader && p.inputId == 0) {
                cancelContainer.ToggleHeld(inputManager.GetButton(p, 8));
                if (inputManager.GetButtonHeld(p, 8, 2f) && !cancelInProgress) {
                    CancelQuickMatch();
                }
            }
        }
    }

    private void nextTip()
    {
        animator.SetTrigger("ShowTip");
    }

    public void AnimateSnail()
    {
        StartCoroutine(AnimateSnailEnumerator());
    }

    /// <summary>
    /// The loop runs until the coroutine is stopped. The tweens are speed-based, so snailSpeed is
    /// units per second rather than a duration. Each leg flips the snail's X scale as it starts, so
    /// it faces its direction of travel: 1 going right, -1 going left.
    /// </summary>
    IEnumerator AnimateSnailEnumerator()
    {
        while (true) {
            var firstTween = snail.DOLocalMoveX(snailRightBounds, snailSpeed).SetEase(Ease.Linear).SetSpeedBased().OnStart(() =>
            {
                var theScale = snail.transform.localScale;
                theScale.x = 1;
                snail.transform.localScale = theScale;
            });
            firstTween.Play();
            yield return firstTween.WaitForCompletion();

            var secondTween = snail.DOLocalMoveX(snailLeftBounds, snailSpeed).SetEase(Ease.Linear).SetSpeedBased().OnStart(() =>
            {
                var theScale = snail.transform.localScale;
                theScale.x = -1;
                snail.transform.localScale = theScale;

            });
            secondTween.Play();
            yield return secondTween.WaitForCompletion();
        }
    }

    /// <summary>
    /// Prepares the next background and brushstroke on the fade-to images. The same index selects
    /// from both arrays, so they must be kept in matching order.
    /// </summary>
    public void AdvanceTipBG()
    {
        currentBG = (int)Mathf.Repeat(currentBG + 1, BGs.Length-1);
        backgroundFadeTo.sprite = BGs[currentBG];
        brushstrokeFadeTo.sprite = Brushstrokes[currentBG];

    }

    /// <summary>
    /// Copies the current pair onto the base images.
    /// </summary>
    public void ResetBG()
    {
        background.sprite = BGs[currentBG];
        brushstroke.sprite = Brushstrokes[currentBG];
    }

    /// <summary>
    /// Tips cycle in file order and wrap around. With 3 tips the order is 0, 1, 2, 0. Types other
    /// than "text" and "input" leave the tip display unchanged.
    /// </summary>
    private void ShowNextTip() {
        var tip = tips[currTip];
        currTip = (currTip + 1) % tips.Length;
        if (tip.type == "text") {
            tipTextContainer.SetActive(true);
            tipControllerContainer.SetActive(false);
            tipText.text = tip.text;
            // The lazy pattern removes rich-text tags one by one, so "<b>Jump</b> now" becomes
            // "Jump now" for the shadow copy.
            var theShadowText = Regex.Replace(tip.text, "<.*?>", string.Empty);
            tipTextShadow.text = theShadowText;
            Sprite tipImageSprite = GameManager.GMInstance.assetSystem.LoadAsset<Sprite>(tip.image, tip.image);
            tipImage.sprite = tipImageSprite;
        } else if (tip.type == "input") {
            LayoutMap map = null;
            tipTextContainer.SetActive(false);
            tipControllerContainer.SetActive(true);
            // Every map is hidden first, so only the chosen one is visible afterwards.
            tipSwitchPro.gameObject.SetActive(false);
            tipSwitchJoycon.gameObject.SetActive(false);
            tipSwitchHandheld.gameObject.SetActive(false);
            tipXbox.gameObject.SetActive(false);
            tipKeyboard.gameObject.SetActive(false);
            tipPS4.gameObject.SetActive(false);
            tipGeneric.gameObject.SetActive(false);
            var rewiredPlayer = inputManager.GetRewiredPlayerByInputId(0);
            var lastController = rewiredPlayer.controllers.GetLastActiveController();

            // The last active controller decides whether a pad layout is used, but the layout
            // itself is picked from the player's first joystick. Anything that is not a joystick
            // falls back to the keyboard map.
            if (lastController != null && lastController.type == ControllerType.Joystick) {
                switch (gameManager.inputManager.CheckSupportedController(rewiredPlayer.controllers.Joysticks[0])) {
                    case InputManager.SupportedControllerTypes.SwitchPro:
                        map = tipSwitchPro;
                        break;
                    case InputManager.SupportedControllerTypes.JoyConL:
                    case InputManager.SupportedControllerTypes.JoyConR:
                        map = tipSwitchJoycon;
                        break;
                    case InputManager.SupportedControllerTypes.JoyConDual:
                    case InputManager.SupportedControllerTypes.SwitchConsole:
                        map = tipSwitchHandheld;
                        break;
                    case InputManager.SupportedControllerTypes.Xbox360:
                    case InputManager.SupportedControllerTypes.XboxOne:
                        map = tipXbox;
                        break;
                    case InputManager.SupportedControllerTypes.DualShock4:
                        map = tipPS4;
                        break;
                    case InputManager.SupportedControllerTypes.Generic:
                    default:
                        map = tipGeneric;
                        break;
                }
            }

            if (map == null) {
                map = tipKeyboard;
            }

            if (map != null) {
                map.gameObject.SetActive(true);
                map.SetInputs(rewiredPlayer);
            }
        }
    }

    /// <summary>
    /// Statistics are refreshed on every event. Custom matches always show a fixed 15-second
    /// estimate. Matchmaker states without a case here leave the screen state as it is.
    /// </summary>
    private void OnMatchFinderStateUpdate(MatchmakerClient.State matchFinderState) {
        MatchmakerClient matchmakerClient = uiManager.matchFinder.matchmakerClient;
        ActiveGames = matchmakerClient.activeGames;
        CurrentTickets = matchmakerClient.currentTickets;

        if (this.matchType == UIManager.MenuAction.Custom) {
            Estimated = 15;
        } else {
            Estimated = matchmakerClient.estimatedWaitTimeInSeconds;
        }


        switch (matchFinderState) {
            case MatchmakerClient.State.Searching:
                SetState(State.FindingMatch);
                break;
            case MatchmakerClient.State.Found:
                SetState(State.FoundMatch);
                break;
            case MatchmakerClient.State.Placing:
                SetState(State.Placing);
                break;
        }
    }

    public void PlayCancelContainerIntro(){
		cancelContainer.PlayAnim("Intro");
	}

	public void PlayCancelContainerOutro(){
		cancelContainer.PlayAnim("Outro");
	}

    /// <summary>
    /// Unsubscribes from the container first, so a continued hold cannot call back in. It then
    /// plays the escape sound and hands the cancel to the UI manager.
    /// </summary>
    public void CancelQuickMatch() {
        if (!cancelInProgress) {
            cancelContainer.OnCancelButtonHeld -= CancelQuickMatch;
            SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.simpleNotifyEscape));
            cancelInProgress = true;
            uiManager.CancelQuickMatch();
        }
    }
}
