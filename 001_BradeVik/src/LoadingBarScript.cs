/*
 * Drives the boot loading screen: it fills a slider as loading events arrive, shows queued status
 * messages, and waits for a button press before releasing the main-menu load. Awake subscribes to
 * the loading event manager and starts gameManager.LoadMainMenu with CheckIntoLaunchReady. That
 * enumerator keeps yielding until allStepsCompleted is set and the message queue is empty. Each
 * event marks its dictionary entry, and UpdateProgress sets loaded once every entry is true. Only
 * then does Update accept a press, which starts GoToMainMenu, and that sets allStepsCompleted one
 * second later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class LoadingBarScript : MonoBehaviour
{

    public GameManager gameManager;

    public string LoadingSceneName;
    
    public Slider sliderBar;
    public DropShadowText mainText;
    public DropShadowText minorText;

    private AsyncOperation async;

    /// <summary>
    /// Seeded with five false entries by InitEventCompletionStatus; its Count is the denominator of
    /// the slider value.
    /// </summary>
    private Dictionary<LoadingEventManager.LoadEvent, bool> eventCompletionStatus;

    [SerializeField]
    private Animator animator;

    private bool allStepsCompleted;
    private bool toGame;

    private bool loaded;
    
    private void Awake()
    {
        gameManager = GameManager.GMInstance;

        InitEventCompletionStatus();

        gameManager.loadingEventManager.OnLoadEvent += OnLoadEvent;
        gameManager.loadingEventManager.Enable();

        loaded = false;
        allStepsCompleted = false;

        toGame = false;

        LoadMainMenu();
    }
    
    private void Update()
    {
        // toGame stops a second press from starting GoToMainMenu again, and loaded keeps presses
        // from counting before all events have arrived.
        if ( Rewired.ReInput.controllers.GetAnyButtonDown() && !toGame && loaded )
        {
            // A press is ignored while animator layer 0 is playing any clip other than "Normal".
            if( animator != null && animator.GetCurrentAnimatorClipInfo(0)[0].clip.name != "Normal" )
                return;
            
            // A press made while Left Alt or Left Command is held does not count.
            if ( Rewired.ReInput.controllers.Keyboard.GetButton(Rewired.ReInput.controllers.Keyboard.GetButtonIndexByKeyCode(KeyCode.LeftAlt)) 
                || Rewired.ReInput.controllers.Keyboard.GetButton(Rewired.ReInput.controllers.Keyboard.GetButtonIndexByKeyCode(KeyCode.LeftCommand)) )
            {
                return;
            }

            // When the press came from a joystick, that controller is passed to
            // inputManager.ReassignSystemPlayerJoysticks before leaving.
            if ( Rewired.ReInput.controllers.GetLastActiveControllerType() == Rewired.ControllerType.Joystick )
            {
                gameManager.inputManager.ReassignSystemPlayerJoysticks( Rewired.ReInput.controllers.GetLastActiveController() );
            }
            
            toGame = true;
            StartCoroutine(GoToMainMenu());
        }
    }

    private void LoadMainMenu()
    {
        gameManager.loadingEventManager.QueueMessage("Connecting to Internet");
        // Shows one dequeued message every half second, so four queued messages take about two
        // seconds to drain, and CheckIntoLaunchReady keeps waiting until they have.
        InvokeRepeating("DisplayMessage", 0.0f, 0.5f);
        if (animator != null) animator.SetTrigger("ToLoading");
        gameManager.LoadMainMenu(CheckIntoLaunchReady(), () =>
        {
            gameManager.CheckForRankedReconnectGame();
            UIManager.Instance.IntroScene(UI_Overlay.OverlayTypes.Title);
        });
    }

    private IEnumerator CheckIntoLaunchReady()
    {
        while( (!allStepsCompleted || gameManager.loadingEventManager.HasMessagesRemaining()) )
        {
            yield return null;
        }
    }

    private IEnumerator GoToMainMenu()
    {
        if (animator != null) animator.SetTrigger("ToGame");
        SoundManager.PlaySFX( GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect) );
        // A realtime wait still runs when timeScale is zero; the ToGame animation and select sound
        // get one second before the menu load is released.
        yield return new WaitForSecondsRealtime(1f);
        allStepsCompleted = true;
    }

    private void InitEventCompletionStatus()
    {
        eventCompletionStatus = new Dictionary<LoadingEventManager.LoadEvent, bool>();
        eventCompletionStatus[LoadingEventManager.LoadEvent.AssetsLoadedShared] = false;
        eventCompletionStatus[LoadingEventManager.LoadEvent.AssetsLoadedPlayerSprites] = false;
        eventCompletionStatus[LoadingEventManager.LoadEvent.AssetsLoadedMain] = false;
        eventCompletionStatus[LoadingEventManager.LoadEvent.LoginComplete] = false;
        eventCompletionStatus[LoadingEventManager.LoadEvent.VoiceSetupComplete] = false;
    }

    private void OnDestroy()
    {
        Destroy();
    }

    private void Destroy()
    {
        // Undoes the subscription and Enable from Awake so the manager stops calling OnLoadEvent
        // on a destroyed object.
        gameManager.loadingEventManager.OnLoadEvent -= OnLoadEvent;
        gameManager.loadingEventManager.Disable();
    }

    private void OnLoadEvent(LoadingEventManager.LoadEvent e)
    {
        // A repeated event only sets true again. An event outside the five seeded keys is added as
        // a new entry and raises the total.
        eventCompletionStatus[e] = true;
        UpdateProgress();
    }

    private void UpdateProgress()
    {
        int numEvents = eventCompletionStatus.Count;
        int eventsCompleted = 0;

        foreach (KeyValuePair<LoadingEventManager.LoadEvent, bool> pair in eventCompletionStatus)
        {
            if (pair.Value == true)
                eventsCompleted++;
        }

        // Float division keeps the fraction from truncating; e.g. two of five events done gives
        // 0.4.
        sliderBar.value = (float)eventsCompleted / (float)numEvents;

        if ( numEvents == eventsCompleted)
        {
            loaded = true;
            if (animator != null)
            {
                animator.SetTrigger("ToStart");
                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.introLoadMusic));
            }
        }
    }
    
    private void DisplayMessage()
    {
        string message = gameManager.loadingEventManager.DequeueMessage();

        // A null result leaves the previous message showing.
        if ( message != null )
            minorText.SetText(message);
    }
}
