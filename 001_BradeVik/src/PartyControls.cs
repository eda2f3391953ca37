using UnityEngine;

/// <summary>
/// The party buttons under the controller panel, in a keyboard and a controller version. Every
/// member can leave a party of more than one; the leader also gets the leader's buttons.
/// </summary>
public class PartyControls : MonoBehaviour
{
    public CanvasGroup canvasGroup;

    [SerializeField]
    private GameObject buttons;
    [SerializeField]
    private GameObject leaderButtons;
    [SerializeField]
    private GameObject leavePartyButton;

    public void SetButtonsActive(bool active)
    {
        buttons.SetActive(active);
    }

    public void SetLeaderControls(bool isLeader)
    {
        SetButtonsActive(true);
        leaderButtons.SetActive(isLeader);
    }

    public void CheckPartyCount(int partyCount)
    {
        leavePartyButton.SetActive(partyCount > 1);
    }
}
