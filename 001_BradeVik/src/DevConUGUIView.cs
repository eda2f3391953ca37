using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Has no behaviour; both methods are empty.
/// </summary>
public class DevConUGUIView : MonoBehaviour
{
	// Use this for initialization
	void Start() {
	}

	// Update is called once per frame
	void Update()
	{
	}
}
