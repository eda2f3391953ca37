/*
 * Attaches an integer snailId, settable in the Unity inspector, to a GameObject.
 */
using UnityEngine;

public class SnailAssignment : MonoBehaviour
{
    public int snailId;
}
