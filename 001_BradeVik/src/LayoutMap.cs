using Rewired;
using UnityEngine;

/// <summary>
/// A picture of one input device that labels its buttons with the actions a player has bound to
/// them.
/// </summary>
public class LayoutMap : MonoBehaviour
{
    public virtual void SetInputs(Player player)
    {
    }
}
