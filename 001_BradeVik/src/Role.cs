/*
 * Acts as one role option that forwards pointer hover and submit to its owning
 * RoleSelectionControl, which Init must set before either handler runs. Both paths move the
 * control's highlight to this option and push the resulting role and confirmed flag to the party
 * manager. Each plays a menu sound. Submit also confirms the choice, and for input id 0 it stores
 * the role as the preferred one.
 */
using UnityEngine;
using UnityEngine.EventSystems;

using GameLogic;

public class Role : MonoBehaviour, IPointerEnterHandler
{
    private RoleSelectionControl control;
    private int index;
    private int inputId;

    private AudioEvent selectSound;
    private AudioEvent toggleSound;

    public void Awake()
    {
        toggleSound = GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuToggle);
        selectSound = GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect);
    }

    public void Init(RoleSelectionControl control, int index, int inputId)
    {
        this.control = control;
        this.index = index;
        this.inputId = inputId;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        control.MoveTo(index);
        SoundManager.PlaySFX(toggleSound);
        GameManager.GMInstance.partyManager.UpdateRole(inputId, control.preferredRole, control.confirmed);
        control.TriggerMousePointerEnter();
    }

    public void Submit()
    {
        control.MoveTo(index);
        control.ConfirmSelection();
        if (inputId == 0)
        {
            GameManager.GMInstance.partyManager.SetPreferredRole(control.preferredRole);
        }
        GameManager.GMInstance.partyManager.UpdateRole(inputId, control.preferredRole, control.confirmed);
        control.TriggerMousePointerEnter();
        SoundManager.PlaySFX(selectSound);
    }
}
