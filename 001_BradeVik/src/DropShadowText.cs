using TMPro;
using UnityEngine;

/// <summary>
/// A label drawn twice: the top text over a shadow copy of it. Both copies always hold the same
/// text, while each has its own colour. The two are the children "Top" and "Shadow"; a label
/// that has neither gets both as empty texts.
/// </summary>
public class DropShadowText : MonoBehaviour
{
    public TextMeshProUGUI top;
    public TextMeshProUGUI shadow;

    void Awake()
    {
        if (top == null)
        {
            top = ChildText("Top");
        }
        if (shadow == null)
        {
            shadow = ChildText("Shadow");
        }
    }

    private TextMeshProUGUI ChildText(string childName)
    {
        Transform child = transform.Find(childName);
        if (child == null)
        {
            child = new GameObject(childName).transform;
            child.SetParent(transform, false);
        }
        TextMeshProUGUI text = child.GetComponent<TextMeshProUGUI>();
        return text != null ? text : child.gameObject.AddComponent<TextMeshProUGUI>();
    }

    public void SetText(string text)
    {
        top.text = text;
        shadow.text = text;
    }

    public string GetText()
    {
        return top.text;
    }

    public void SetTopColor(Color color)
    {
        top.color = color;
    }

    public void SetShadowColor(Color color)
    {
        shadow.color = color;
    }
}
