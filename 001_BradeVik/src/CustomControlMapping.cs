using Rewired.UI.ControlMapper;
using UnityEngine;

/// <summary>
/// The options' controls page, which holds Rewired's control mapper for rebinding actions.
/// </summary>
public class CustomControlMapping : MonoBehaviour
{
    public ControlMapper rewiredControlMapper;

    /// <summary>
    /// Opens the mapper with the player's current bindings when the page is shown.
    /// </summary>
    public void Load()
    {
        rewiredControlMapper.Open();
    }
}
