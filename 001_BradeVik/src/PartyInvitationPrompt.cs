using BradeVik.KillerQueenX;
using UnityEngine;

/// <summary>
/// The overlay that offers a party invitation, naming who sent it.
/// </summary>
public class PartyInvitationPrompt : MonoBehaviour
{
    [SerializeField]
    private DropShadowText titleText;

    public void SetInvitation(PartyInvitation invitation)
    {
        titleText.SetText(invitation.ownerDisplayName);
    }
}
