/*
 * Drives a new-character popup: the wishlist button opens a web page and stores a PlayerPrefs
 * flag, and either button hides the popup and gives control back to the main menu.
 */
using UnityEngine;
using DG.Tweening;

public class NewCharacterAlert : MonoBehaviour
{
    [SerializeField]
    private AlertUI alertUI;

    public Animator animator;

    private const string KEY_ADDED_TO_WISHLIST = "NEW_CHARACTER_ADDED_TO_WISHLIST";

    public void ShowNewCharacterAlert()
    {
        GameManager gm = GameManager.GMInstance;
    }

    /// <summary>
    /// The key is missing until AddToWishlist stores 1, and a missing key reads as 0, so this
    /// returns false on a fresh install.
    /// </summary>
    public bool HasClickedAddToWishList()
    {
        return PlayerPrefs.GetInt(KEY_ADDED_TO_WISHLIST, 0) == 1;
    }

    public void AddToWishlist()
    {
        Application.OpenURL("http://wishlist.example/new-character");
        PlayerPrefs.SetInt(KEY_ADDED_TO_WISHLIST, 1);
        Dismiss();
    }

    public void MaybeLater()
    {
        Dismiss();
    }

    /// <summary>
    /// Both buttons end here; it also turns off the overlay and makes the main menu interactable
    /// again.
    /// </summary>
    public void Dismiss()
    {
        gameObject.SetActive(false);
        UIManager.Instance.ToggleMainMenuInteractable(true);
        UIManager.Instance.ActivateOverlay(false);
    }
}
