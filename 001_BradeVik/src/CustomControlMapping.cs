using Rewired;
using Rewired.UI.ControlMapper;
using UnityEngine;

/// <summary>
/// The options' controls page, which holds Rewired's control mapper for rebinding actions and shows
/// the keyboard's bindings.
/// </summary>
public class CustomControlMapping : MonoBehaviour
{
    public ControlMapper rewiredControlMapper;

    public KeyboardMap keyboardMap;

    /// <summary>
    /// Opens the mapper with the player's current bindings when the page is shown.
    /// </summary>
    public void Load()
    {
        rewiredControlMapper.Open();
        keyboardMap.SetInputs(ReInput.players.GetPlayer(0));
    }
}
