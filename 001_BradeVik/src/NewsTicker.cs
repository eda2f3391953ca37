using UnityEngine;

/// <summary>
/// The news line along the bottom of the main menu, scrolling its text from right to left once
/// signed in. The party widget beside it takes part of its width as the party grows.
/// </summary>
public class NewsTicker : MonoBehaviour
{
    [SerializeField]
    private RectTransform viewport;
    [SerializeField]
    private RectTransform text;
    [SerializeField]
    private float scrollSpeed = 100f;

    private bool running;
    private float fullWidth = -1;

    public void Run()
    {
        running = true;
        text.anchoredPosition = new Vector2(viewport.rect.width, text.anchoredPosition.y);
    }

    /// <summary>
    /// Leaves the party widget's width free at the ticker's right end.
    /// </summary>
    public void UpdateWithPartyWidget(float partyWidgetWidth)
    {
        if (fullWidth < 0)
        {
            fullWidth = viewport.sizeDelta.x;
        }
        viewport.sizeDelta = new Vector2(fullWidth - partyWidgetWidth, viewport.sizeDelta.y);
    }

    void Update()
    {
        if (!running)
        {
            return;
        }
        Vector2 position = text.anchoredPosition;
        position.x -= scrollSpeed * Time.unscaledDeltaTime;
        // Once the text has left on the left it starts again from the right.
        if (position.x < -text.rect.width)
        {
            position.x = viewport.rect.width;
        }
        text.anchoredPosition = position;
    }
}
