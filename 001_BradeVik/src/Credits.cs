using UnityEngine;

/// <summary>
/// The options' credits page: the credits roll upward from their starting place and start over
/// each time the page opens.
/// </summary>
public class Credits : MonoBehaviour
{
    [SerializeField]
    private RectTransform content;
    [SerializeField]
    private float scrollSpeed = 50f;

    private Vector2 startPosition;

    void Awake()
    {
        startPosition = content.anchoredPosition;
    }

    public void Reset()
    {
        content.anchoredPosition = startPosition;
    }

    void Update()
    {
        content.anchoredPosition += Vector2.up * scrollSpeed * Time.unscaledDeltaTime;
    }
}
