using UnityEngine;

namespace MiteVik
{
	/// <summary>
	/// The developer console's window, opened and closed with the console key. Like DevCon it is
	/// created on first use and lives across scenes. While it is open, debug keys and the menus
	/// leave the input to it.
	/// </summary>
	public class DevConView : MonoBehaviour
	{
		static DevConView _instance = null;

		public static DevConView Instance
		{
			get
			{
				if(_instance == null)
				{
					_instance = new GameObject("_DevConView").AddComponent<DevConView>();
				}

				return _instance;
			}
		}

		public bool IsOpen { get; private set; }

		void Awake()
		{
			DontDestroyOnLoad(gameObject);
		}

		public static void Toggle()
		{
			Instance.IsOpen = !Instance.IsOpen;
		}
	}
}
