using Rewired;
using UnityEngine;

/// <summary>
/// Holds a prompt in two versions, one for mouse and keyboard and one for controllers, and shows
/// the one that fits the device last used.
/// </summary>
public class MouseControllerSwapContainer : MonoBehaviour
{
    [SerializeField]
    protected GameObject mouseContainer;
    [SerializeField]
    protected GameObject controllerContainer;

    public void ToggleInputType(ControllerType controllerType)
    {
        bool mouse = controllerType == ControllerType.Keyboard || controllerType == ControllerType.Mouse;
        mouseContainer.SetActive(mouse);
        controllerContainer.SetActive(!mouse);
    }
}
