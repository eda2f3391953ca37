/*
 * Enumerates four attack color values, from Normal at 0 to Red at 3.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public enum MorningStarAttackColors
{
    Normal,
    Green,
    Yellow,
    Red
}
