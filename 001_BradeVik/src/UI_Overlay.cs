using BradeVik.KillerQueenX;
using UnityEngine;
using UnityEngine.UI;
using ColorUtility = BradeVik.KillerQueenX.ColorUtility;

/// <summary>
/// The layer over the menus that scene changes and alerts animate in and out. It shows either
/// nothing, the pod background in a team colour, or the title.
/// </summary>
public class UI_Overlay : MonoBehaviour
{
    public enum OverlayTypes
    {
        None,
        Pod,
        Title
    }

    public Animator animator;

    [SerializeField]
    private Image pod;
    [SerializeField]
    private GameObject title;

    public void ShowOverlay(OverlayTypes type, LevelUtility.Color color = LevelUtility.Color.Purple)
    {
        pod.gameObject.SetActive(type == OverlayTypes.Pod);
        title.SetActive(type == OverlayTypes.Title);

        if (type == OverlayTypes.Pod)
        {
            BackgroundColorSet set = ColorUtility.pod;
            switch (color)
            {
                case LevelUtility.Color.Blue:
                    set.Blue.PushValues(pod);
                    break;
                case LevelUtility.Color.Gold:
                    set.Gold.PushValues(pod);
                    break;
                default:
                    set.Purple.PushValues(pod);
                    break;
            }
        }
    }
}
