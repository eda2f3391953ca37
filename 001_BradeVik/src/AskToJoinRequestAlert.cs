using static BradeVik.KillerQueenX.Utility.DiscordUtility;
using UnityEngine;

public class AskToJoinRequestAlert : MonoBehaviour
{
	[SerializeField]
	private DropShadowText titleText;
	[SerializeField]
	private AlertUI alertUI;
	private AskToJoinRequest request;
	private UIManager uiManager;
	
	public void Init(UIManager uiManager, AskToJoinRequest request)
	{
                this.uiManager = uiManager;
                this.request = request;
                this.titleText.SetText(request.username);
                // The alert is set up first, then shown as an overlay, and only then is the first
                // button selected, so focus lands on a visible button.
                alertUI.Init();
                this.uiManager.ShowOverlay(gameObject);
                alertUI.FindFirstSelectable();
        }

        public void Accept()
	{
		// The request is answered before the overlay closes, and the same way for Decline.
		this.request.Accept();
		uiManager.CloseOverlay(false);
	}

	public void Decline()
	{
		this.request.Decline();
		uiManager.CloseOverlay(false);
	}
}
