using UnityEngine;
using UnityEngine.UI;

public class AdHoc_Room : MonoBehaviour
{
	[SerializeField]
	private Image avatar;
	[SerializeField]
	private DropShadowText playerName;
	[SerializeField]
	private DropShadowText roomInfo;
	[SerializeField]
	private Button button;

	private int roomIndex;

	public System.Action<int> roomClicked;

	void Start()
	{
		button.onClick.AddListener(OnClick);
	}

	public void SetRoom(AvatarManager avatarManager, int roomIndex, string name, string info, Sprite sprite)
	{
		this.roomIndex = roomIndex;
		playerName.SetText(name);
		roomInfo.SetText(info);
		avatar.sprite = sprite;
		// The avatar lookup takes roomIndex + 1, so room 0 asks for avatar 1; the sprite set just
		// above shows until that call fills it in.
		avatarManager.GetAvatar(roomIndex + 1, avatar, null);
	}

	public void UpdateRoomInfo(string info)
	{
		roomInfo.SetText(info);
	}

	public void OnClick()
	{
		// Throws if nothing has subscribed to roomClicked.
		roomClicked(roomIndex);
	}
}
