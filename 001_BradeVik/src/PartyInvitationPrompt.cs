using BradeVik.KillerQueenX;
using UnityEngine;

/// <summary>
/// The overlay that offers a party invitation, naming who sent it. Accepting or declining answers
/// the invitation and closes the overlay.
/// </summary>
public class PartyInvitationPrompt : MonoBehaviour
{
    [SerializeField]
    private DropShadowText titleText;

    private PartyInvitation invitation;

    public void SetInvitation(PartyInvitation invitation)
    {
        this.invitation = invitation;
        titleText.SetText(invitation.ownerDisplayName);
    }

    public void Accept()
    {
        GameManager.GMInstance.partyManager.AcceptInvitation(invitation);
        UIManager.Instance.CloseOverlay(false);
    }

    public void Decline()
    {
        GameManager.GMInstance.partyManager.DeclineInvitation(invitation);
        UIManager.Instance.CloseOverlay(false);
    }
}
