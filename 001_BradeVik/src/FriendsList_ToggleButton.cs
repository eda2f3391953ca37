/*
 * Expands or collapses one group of friend rows. ToggleBox tints and animates the arrow, closes
 * any open submenu, and shows or hides the group's content. SetTextValue writes the header text as
 * the title followed by a value.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class FriendsList_ToggleButton : MonoBehaviour
{
    [SerializeField] private string title;
    [SerializeField] private TMPro.TextMeshProUGUI text;
    [SerializeField] private Image arrow;
    [SerializeField] private RectTransform content;
    [SerializeField] private Toggle _toggle;
    [SerializeField] private FriendsList friendsList;
    public Toggle toggle { get { return _toggle; } }

    private Sequence clickSequence;

    public void ToggleBox(bool val)
    {
        Vector3 rotation;
        Color color;
        if (val)
        {
            rotation = Vector3.zero;
            color = Color.white;
        }
        else
        {
            // Collapsed turns the arrow -90 degrees about z, and expanded returns it to zero.
            rotation = new Vector3(0, 0, -90);
            color = new Color(0.953f, 0.789f, 0.945f, 1);
        }

        arrow.color = color;

        if(clickSequence == null)
        {
            clickSequence = DOTween.Sequence();
        }

        // The running sequence is killed first, so quick repeated toggles never leave two tweens
        // fighting over the arrow. The arrow turns over 0.5s while it shrinks to half size in the
        // first 0.25s and grows back in the last 0.25s.
        clickSequence.Kill();
        clickSequence = DOTween.Sequence();
        clickSequence.Insert(0, arrow.rectTransform.DORotate(rotation, 0.5f));
        clickSequence.Insert(0, arrow.rectTransform.DOScale(new Vector3(0.5f, 0.5f, 1), .25f));
        clickSequence.Insert(.25f, arrow.rectTransform.DOScale(Vector3.one, .25f));
        clickSequence.Play();
        friendsList.CloseSubmenu();
        if (val)
        {
            // On expand, content is shown only if it has rows, so an empty group stays hidden.
            // Every child must carry a FriendListCell for CheckCell.
            if (content.childCount > 0)
            {
                content.gameObject.SetActive(val);
            }
            for (int i = 0; i < content.childCount; i++)
            {
                content.GetChild(i).GetComponent<FriendListCell>().CheckCell();
            }
        }
        else
        {
            content.gameObject.SetActive(val);
        }
    }

    public void SetTextValue(string val)
    {
        // Plain concatenation: a title ending in a space plus "3" gives a header like "Online 3".
        text.text = title + val;
    }
}
