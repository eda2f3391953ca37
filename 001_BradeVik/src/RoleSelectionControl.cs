/*
 * Drives a three-option role picker built from child transforms named Worker, Either and Queen,
 * tracking the highlighted index and whether it is confirmed. In Multi mode it also shows a
 * colored player name and a per-row spotlight, and rows that are not locally controlled get their
 * Role and Button components disabled. Single mode follows the globally last-used controller.
 * Move, MoveTo and SetSelection change the index and redraw the highlight; ConfirmSelection then
 * plays the select effect and stops raycasts. Controller callbacks show button glyphs only for
 * joystick or custom input.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameLogic.WebService.Model;
using static GameLogic.Player;
using System;
using DG.Tweening;
using Rewired;

public class RoleSelectionControl
{
	/// <summary>
	/// Indices into roles; SetSelection casts a PreferredRole straight to one of these, and
	/// preferredRole maps them back.
	/// </summary>
	private const int WorkerIndex = 0;
	private const int EitherIndex = 1;
	private const int QueenIndex = 2;
	public enum Type {
		Single,
		Multi
	}

	public delegate void MousePointerEnter(RoleSelectionControl control);

	public Transform[] roles;
	/// <summary>
	/// Highlighted option, 0 to 2, starting on Worker.
	/// </summary>
	public int currentRoleIndex = 0;
	/// <summary>
	/// Once true, Move, MoveTo and ConfirmSelection return at once; SetSelection does not check it.
	/// </summary>
	public bool confirmed = false;
	public ID id;

	private Type type;
	private bool locallyControlled;
	private GameObject spotlightGO;
	private CanvasGroup canvasGroup;
	private TextMeshProUGUI userNameText;
	private TextMeshProUGUI userNameTextBG;
	private int rowIndex;
	private Color userColor;
	/// <summary>
	/// Seconds of unscaled time since the last reported input; see CheckTimeSinceLastInput.
	/// </summary>
	private float timeSincelastInput = 0.0f;
	private Button button;

	/// <summary>
	/// Starts with an empty lambda, so the event is non-null before anyone subscribes.
	/// </summary>
	public event MousePointerEnter OnMousePointerEnter = a => {};

	/// <summary>
	/// The container's parent must also hold Spotlight and Name/Shadow/Top in Multi mode; each
	/// option needs Selected and Unselected children.
	/// </summary>
	public RoleSelectionControl(Type type, GameObject roleSelectionContainer, string displayName, ID id, bool locallyControlled, int rowIndex = 0)
	{
		this.type = type;
		this.rowIndex = rowIndex;
		this.id = id;
		this.locallyControlled = locallyControlled;
		canvasGroup = roleSelectionContainer.GetComponent<CanvasGroup>();
		roles = new Transform[3];
		roles[WorkerIndex] = roleSelectionContainer.transform.Find("Worker");
		roles[EitherIndex] = roleSelectionContainer.transform.Find("Either");
		roles[QueenIndex] = roleSelectionContainer.transform.Find("Queen");


		// Multi rows get their own name, color and spotlight, with the spotlight hidden until
		// confirmation.
		if(type == Type.Multi) {
			spotlightGO = roleSelectionContainer.transform.parent.Find("Spotlight").gameObject;
			spotlightGO.SetActive(false);

			userNameText = roleSelectionContainer.transform.parent.Find("Name/Shadow/Top").GetComponent<TextMeshProUGUI>();
			userNameTextBG = roleSelectionContainer.transform.parent.Find("Name/Shadow").GetComponent<TextMeshProUGUI>();
			userColor = ColorForUserIndex();
			userNameText.color = userColor;
			string displayNameSan = GameManager.GMInstance.stringSanitizer.SanitizeString(displayName);
			userNameText.text = displayNameSan;
			userNameTextBG.text = displayNameSan;

			if(locallyControlled) {
				InitRoleComponents(id.inputID);
				var player = GameManager.GMInstance.inputManager.PlayerByInputId(id.inputID);
				// This per-player callback is removed again in ConfirmSelection or OnDestroy.
				player.player.controllers.AddLastActiveControllerChangedDelegate(UpdateControllerType);
				UpdateControllerType(player.player, player.player.controllers.GetLastActiveController());
				roles[WorkerIndex].Find("Selected/NameControllerContainer/Controller").GetComponent<ControllerUI>().SetPlayer(player.rewiredPlayerId);
				roles[EitherIndex].Find("Selected/NameControllerContainer/Controller").GetComponent<ControllerUI>().SetPlayer(player.rewiredPlayerId);
				roles[QueenIndex].Find("Selected/NameControllerContainer/Controller").GetComponent<ControllerUI>().SetPlayer(player.rewiredPlayerId);
			}
			else {
				// Remote rows are display-only: disabling Role and Button stops hover and clicks
				// from moving them.
				roles[WorkerIndex].GetComponent<Role>().enabled = false;
				roles[EitherIndex].GetComponent<Role>().enabled = false;
				roles[QueenIndex].GetComponent<Role>().enabled = false;

				roles[WorkerIndex].GetComponent<Button>().enabled = false;
				roles[EitherIndex].GetComponent<Button>().enabled = false;
				roles[QueenIndex].GetComponent<Button>().enabled = false;
			}
		}
		else {
			// Single mode reacts to whichever controller was last used anywhere.
			InitRoleComponents(id.inputID);
			ReInput.controllers.AddLastActiveControllerChangedDelegate(UpdateControllerType);
			UpdateControllerType(ReInput.controllers.GetLastActiveController());
		}
		// Draws the initial highlight on index 0.
		HighlightCurrentSelection();
	}

	public void TriggerMousePointerEnter()
	{
		if(OnMousePointerEnter != null)
			OnMousePointerEnter(this);
	}

	private void InitRoleComponents(int inputID) {
		roles[WorkerIndex].GetComponent<Role>().Init(this, WorkerIndex, inputID);
		roles[EitherIndex].GetComponent<Role>().Init(this, EitherIndex, inputID);
		roles[QueenIndex].GetComponent<Role>().Init(this, QueenIndex, inputID);
	}

	public void TriggerRoleSelectionAnimation(string animationName)
	{
		for (int i = 0; i < roles.Length; ++i)
		{
			roles[i].GetComponent<Animator>().SetTrigger(animationName);
		}
	}

	/// <summary>
	/// Rows 0 to 2 get fixed colors, and any other row value falls to the default.
	/// </summary>
	private Color ColorForUserIndex() {
		Color color;
		switch(this.rowIndex) {
			case 0: //p1
				color = new Color32(212, 41, 255, 255);
				break;
			case 1: //p2
				color = new Color32(255, 60, 213, 255);
				break;
			case 2: //p3
				color = new Color32(159, 58, 252, 255);
				break;
			default: //p4
				color = new Color32(206, 106, 252, 255);
				break;
		}
		return color;
	}

	/// <summary>
	/// Activates Selected and hides Unselected only on the current index, does the reverse
	/// elsewhere, and tints the selected icon's Highlight image with the row color when that child
	/// exists.
	/// </summary>
	private void HighlightCurrentSelection()
	{
		for (int i = 0; i < roles.Length; ++i)
		{
			Transform roleTransform = roles[i];
			Transform selectedTransform = roleTransform.Find("Selected");
			Transform unselectedTransform = roleTransform.Find("Unselected");

			if (i == currentRoleIndex)
			{
				selectedTransform.gameObject.SetActive(true);
				unselectedTransform.gameObject.SetActive(false);
				//Update Color
				Transform Highlight = selectedTransform.Find("Icon").Find("Highlight");
				if(Highlight != null)
					Highlight.GetComponent<Image>().color = userColor;
			}
			else
			{
				selectedTransform.gameObject.SetActive(false);
				unselectedTransform.gameObject.SetActive(true);
			}
		}
	}

	public void MoveRight()
	{
		Move(1);
	}

	public void MoveLeft()
	{
		Move(-1);
	}

	/// <summary>
	/// An integer value of 2 highlights the Queen slot, while -1 or 3 leaves the index as it was; a
	/// true confirmed still confirms.
	/// </summary>
	public void SetSelection(PreferredRole role, bool confirmed)
	{
		bool changedSelection = false;
		int newSelection = (int)role;
		if(newSelection >= 0 && newSelection < roles.Length)
		{
			currentRoleIndex = newSelection;
			changedSelection = true;
		}

		if(changedSelection)
		{
			HighlightCurrentSelection();
		}
		if(confirmed)
		{
			ConfirmSelection();
		}
	}

	/// <summary>
	/// Any index outside 0 to 2 reads as Worker.
	/// </summary>
	public PreferredRole preferredRole
	{
		get
		{
			switch(currentRoleIndex)
			{
			case WorkerIndex:
				return PreferredRole.Worker;
			case EitherIndex:
				return PreferredRole.Either;
			case QueenIndex:
				return PreferredRole.Queen;
			default:
				return PreferredRole.Worker;
			}
		}
	}

	/// <summary>
	/// A second call returns at once. For local rows it then stops listening to that player's
	/// controller changes, so the glyphs no longer follow them.
	/// </summary>
	public void ConfirmSelection()
	{
		if (confirmed) {
			return;
		}
		if ((int)type == (int)Type.Single)
		{
			ConfirmSingle();
		}
		else
		{
			ConfirmMulti();
		}

		if(locallyControlled) {
			var player = GameManager.GMInstance.inputManager.PlayerByInputId(id.inputID);
			player.player.controllers.RemoveLastActiveControllerChangedDelegate(UpdateControllerType);
		}

		confirmed = true;
	}

    /// <summary>
    /// Lights the spotlight inside the chosen option and fires its Select trigger.
    /// </summary>
    private void ConfirmSingle() {
		Animator roleAnimator = roles[currentRoleIndex].GetComponent<Animator>();
		roles[currentRoleIndex].Find("Spotlight").gameObject.SetActive(true);
		roleAnimator.SetTrigger("Select");
		canvasGroup.blocksRaycasts = false;
	}

	/// <summary>
	/// Moves the shared row spotlight over the choice, turns the name white and plays Select
	/// directly.
	/// </summary>
	private void ConfirmMulti() {
		Transform roleTransform = roles[currentRoleIndex];
		ShowMultiSpotlight(roleTransform);
		UpdateMultiNameColor(roleTransform);
		canvasGroup.blocksRaycasts = false;
		roleTransform.GetComponent<Animator>().Play("Select");
	}

	private void UpdateController(Transform t) {
		t.Find("Selected/NameControllerContainer/Name")
			.gameObject.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
	}

	private void UpdateMultiNameColor(Transform t) {
		userNameText.color = Color.white;
	}

	/// <summary>
	/// Rows 1 and 2 swap in another sprite, which is loaded on each such confirmation.
	/// </summary>
	private void ShowMultiSpotlight(Transform t) {
		Transform selectedTransform = t.Find("Selected");
		if (rowIndex == 1 || rowIndex == 2) {
			spotlightGO.GetComponent<Image>().sprite = GameManager.GMInstance.assetSystem.LoadAsset<Sprite>("Purple_Spotlight_2_3", "Assets/Sprites/UI/RolePreference/Purple_Spotlight_2_3.png");
		}
		// X offset is the same for every row; Y depends on the row, so row 0 adds (-33, 22), and a
		// row above 3 gets a Y offset of 0.
		float newXPosition = -33f;

		float newYPosition = 0.0f;
		switch(rowIndex) {
			case 0: //p1
				newYPosition = 22f;
				break;
			case 1: //p2
				newYPosition = 4.2f;
				break;
			case 2: //p3
				newYPosition = 5f;
				break;
			case 3: //p4
				newYPosition = -15f;
				break;
		}

		// Aligns only X to the selected option in world space, keeping Y and Z, before the
		// anchored offset is added on top.
		spotlightGO.transform.position = new Vector3(selectedTransform.position.x, spotlightGO.transform.position.y, spotlightGO.transform.position.z);
		Vector2 pos = spotlightGO.GetComponent<RectTransform>().anchoredPosition;

		spotlightGO.GetComponent<RectTransform>().anchoredPosition = new Vector2(pos.x + newXPosition, pos.y + newYPosition);
		// Plays Select on the option's grandparent Animator as well.
		t.parent.parent.GetComponent<Animator>().Play("Select");
	}

	/// <summary>
	/// Steps one option with no wrap: from Queen (2), Move(1) does nothing, and a direction of 0
	/// changes nothing.
	/// </summary>
	private void Move(int direction)
	{
		if (confirmed) {
			return;
		}
		bool changedSelection = false;
		if (direction > 0)
		{
			if(currentRoleIndex + 1 < roles.Length)
			{
				++currentRoleIndex;
				changedSelection = true;
			}
		}
		else if (direction < 0)
		{
			if(currentRoleIndex - 1 >= 0)
			{
				--currentRoleIndex;
				changedSelection = true;
			}
		}

		if(changedSelection) {
			HighlightCurrentSelection();
		}

	}

	/// <summary>
	/// Role passes its own index here, set to 0, 1 or 2 in InitRoleComponents.
	/// </summary>
	public void MoveTo(int roleIndex)
	{
		if (confirmed) {
			return;
		}

		currentRoleIndex = roleIndex;
		HighlightCurrentSelection();
	}

	/// <summary>
	/// Meant to be called each frame with whether input occurred. After more than 10 seconds of
	/// unscaled time without input, it fires Idle on all options and restarts the count; that frame
	/// adds no delta.
	/// </summary>
	public void CheckTimeSinceLastInput(bool input) {
		if (input) {
			timeSincelastInput = 0;
		}
		if(timeSincelastInput > 10) {
			timeSincelastInput = 0;
			TriggerRoleSelectionAnimation("Idle");
		}
		else {
			timeSincelastInput += Time.unscaledDeltaTime;
		}
	}

	/// <summary>
	/// Per-player Rewired callback: keyboard and mouse hide the glyphs, joystick, custom and any
	/// other type show them, and a null controller leaves them unchanged.
	/// </summary>
	public void UpdateControllerType(Rewired.Player player, Controller controller)
	{
		if(controller != null) {
			var showButtonGlyph = true;

			switch(controller.type) {
				case ControllerType.Keyboard:	
				case ControllerType.Mouse:
					showButtonGlyph = false;
					break;
				case ControllerType.Joystick:
					showButtonGlyph = true;
					break;
				case ControllerType.Custom:
					showButtonGlyph = true;
					break;
			}

			for(int i = 0; i < roles.Length; ++i) {
				roles[i].Find("Selected/NameControllerContainer/Controller").gameObject.SetActive(showButtonGlyph);
			}
		}
	}

	/// <summary>
	/// Same rule, for the global last-active callback used in Single mode.
	/// </summary>
	public void UpdateControllerType(Controller controller)
	{
		if(controller != null) {
			var showButtonGlyph = true;

			switch(controller.type) {
				case ControllerType.Keyboard:
				case ControllerType.Mouse:
					showButtonGlyph = false;
					break;
				case ControllerType.Joystick:
					showButtonGlyph = true;
					break;
				case ControllerType.Custom:
					showButtonGlyph = true;
					break;
			}

			for(int i = 0; i < roles.Length; ++i) {
				roles[i].Find("Selected/NameControllerContainer/Controller").gameObject.SetActive(showButtonGlyph);
			}
		}
	}

	/// <summary>
	/// The class is not a MonoBehaviour, so Unity does not call this; its owner must. It removes
	/// the global callback only while Rewired is ready.
	/// </summary>
	public void OnDestroy() {
		//When Destroyed Unregister
		if (ReInput.isReady){
            ReInput.controllers.RemoveLastActiveControllerChangedDelegate(UpdateControllerType);
        }
		if(locallyControlled) {
			var player = GameManager.GMInstance.inputManager.PlayerByInputId(id.inputID);
			player.player.controllers.RemoveLastActiveControllerChangedDelegate(UpdateControllerType);
		}

	}
}
