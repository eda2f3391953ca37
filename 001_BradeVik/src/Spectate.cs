using UnityEngine;

/// <summary>
/// The spectate scene's screen while a recorded match is being found. Cancelling returns to the
/// main menu.
/// </summary>
public class Spectate : MonoBehaviour
{
    public void Cancel()
    {
        GameManager.GMInstance.Quit();
    }
}
