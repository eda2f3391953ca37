using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A prompt with a title and a message, shown as an overlay. Given a button text, a button is shown
/// that closes the prompt and then runs its action; without one the prompt has no button and stays
/// until the code that opened it closes it.
/// </summary>
public class GenericPopupPrompt : MonoBehaviour
{
    [SerializeField]
    private DropShadowText titleText;
    [SerializeField]
    private DropShadowText bodyText;
    [SerializeField]
    private Button confirmButton;
    [SerializeField]
    private Button cancelButton;

    public void SetupPrompt(string title, string body, string confirmText = null, Action onConfirm = null, string cancelText = null, Action onCancel = null)
    {
        titleText.SetText(title);
        bodyText.SetText(body);
        SetupButton(confirmButton, confirmText, onConfirm);
        SetupButton(cancelButton, cancelText, onCancel);
    }

    private void SetupButton(Button button, string text, Action action)
    {
        button.gameObject.SetActive(text != null);
        if (text != null)
        {
            button.GetComponentInChildren<DropShadowText>().SetText(text);
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                UIManager.Instance.CloseOverlay(false);
                if (action != null)
                {
                    action();
                }
            });
        }
    }
}
