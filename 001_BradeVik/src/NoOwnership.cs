/*
 * Shows its object on request and quits through GameManager when QuitClicked is called.
 */
using UnityEngine;
using UnityEngine.UI;

public class NoOwnership : MonoBehaviour
{
    public void QuitClicked()
    {
        GameManager.GMInstance.QuitApplication();
    }

    public void Show()
    {
        gameObject.SetActive( true );
    }
}
