/*
 * Gives a submenu button its focus look. Selecting it shows the overlay with 32pt white text.
 * Deselecting hides the overlay with 24pt muted text and clears the hover state. Hovering with the
 * pointer moves the EventSystem selection here, so mouse and controller focus match.
 */
using BradeVik.KillerQueenX;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FriendsList_Submenu_Button : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler
{
    public Image selectedOverlay;
    public TMPro.TextMeshProUGUI text;
    public void OnSelect(BaseEventData eventData)
    {
        selectedOverlay.gameObject.SetActive(true);
        text.fontSize = 32;
        text.color = Color.white;
    }

    public void OnDeselect(BaseEventData eventData)
    {
        selectedOverlay.gameObject.SetActive(false);
        text.color = BradeVik.KillerQueenX.ColorUtility.mutedTextColor;
        text.fontSize = 24;
        GetComponent<Selectable>().OnPointerExit(null);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        EventSystem.current.SetSelectedGameObject(gameObject);
    }

    /// <summary>
    /// Disabling hides the overlay, so the button never comes back looking selected.
    /// </summary>
    private void OnDisable()
    {
        selectedOverlay.gameObject.SetActive(false);
    }
}
