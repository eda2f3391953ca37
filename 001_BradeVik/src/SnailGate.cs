using UnityEngine;

/// <summary>
/// The visual of a snail's goal gate. MatchManager keeps the level's gates in snailGates; the
/// gate itself is placed by its EntityState.
/// </summary>
public class SnailGate : MonoBehaviour
{
}
