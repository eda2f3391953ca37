using UnityEngine;

/// <summary>
/// The spectate scene's screen while a recorded match is being found.
/// </summary>
public class Spectate : MonoBehaviour
{
}
