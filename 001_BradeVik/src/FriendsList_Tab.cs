/*
 * Shows or hides one friends-list tab. The active tab gets full opacity, its tab graphic's x scale
 * set to flip, and its content shown. An inactive tab drops to half opacity and hides its content.
 */
using UnityEngine;
using UnityEngine.UI;

// Handle switching between online and offline tab of friends list
public class FriendsList_Tab : MonoBehaviour
{
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private RectTransform tab;
    [SerializeField] private GameObject content;
    [SerializeField] private int flip;

    public void SetTab(bool val)
    {
        if (val)
        {
            tab.localScale = new Vector3(flip, 1, 1);
            canvasGroup.alpha = 1;
        }
        else
        {
            canvasGroup.alpha = 0.5f;
        }

        content.SetActive(val);
    }
}
