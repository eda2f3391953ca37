using UnityEngine.UI;

/// <summary>
/// The menus' button. Code that moves the selection away from it by hand deselects it directly.
/// </summary>
public class ButtonUI : Button
{
    public void OnDeselect()
    {
        OnDeselect(null);
    }
}
