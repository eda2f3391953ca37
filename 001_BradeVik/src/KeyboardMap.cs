/*
 * Fills a fixed pool of widgets with the player's keyboard bindings. SetInputs hides every widget,
 * resets controlsIndex, and calls AssignActionsFromCategory for each user-assignable Rewired
 * action category. For each keyboard map and each of its actions with a binding, that method fills
 * the next widget with the first binding's description and key name and picks a key sprite.
 * controlsIndex carries over between categories, so widgets fill in order. Widgets left unfilled
 * stay hidden.
 */
using UnityEngine;
using Rewired;
using UnityEngine.UI;
using BradeVik.KillerQueenX;

public class KeyboardMap : LayoutMap
{
    [SerializeField] private KeyboardMap_Control[] controls;

    [SerializeField] private Sprite _smallButton;
    [SerializeField] private Sprite _bigButton;
    [SerializeField] private Sprite _medButton;
    [SerializeField] private Sprite _extButton;

    /// <summary>
    /// The next free widget. It is reset only by SetInputs.
    /// </summary>
    private int controlsIndex;

    public override void SetInputs(Player player)
    {
        for (int i = 0; i < controls.Length; i++)
        {
            controls[i].gameObject.SetActive(false);
        }

        controlsIndex = 0;

        for (int i = 0; i < ReInput.mapping.ActionCategories.Count; i++)
        {
            InputCategory category = ReInput.mapping.ActionCategories[i];

            if (category != null)
            {
                if (category.userAssignable)
                {
                    AssignActionsFromCategory(ReInput.mapping.ActionCategories[i].id, player);
                }
            }
        }
    }

    private void AssignActionsFromCategory(int categoryID, Player player)
    {
        // Keyboard maps for controller id 0 of this player.
        var keyboardMaps = player.controllers.maps.GetMaps(ControllerType.Keyboard, 0);
        for (int i = 0; i < keyboardMaps.Count; i++)
        {
            var actions = ReInput.mapping.UserAssignableActionsInCategory(categoryID, true);

            foreach (Rewired.InputAction action in actions)
            {
                ActionElementMap[] maps = keyboardMaps[i].GetElementMapsWithAction(action.name);

                if (maps != null && maps.Length > 0)
                {
                    // Once every widget is used, this and each later category return at once, so
                    // extra bindings are dropped.
                    if (controlsIndex >= controls.Length) { return; }
                    KeyboardMap_Control control = controls[controlsIndex];
                    if (control == null) { return; }
                    control.gameObject.SetActive(true);
                    control.actionText.SetText(maps[0].actionDescriptiveName);
                    control.inputText.text = maps[0].elementIdentifierName;

                    Sprite sprite = _smallButton;

                    // The sprite follows the key name: "Space" gets the big sprite, "Tab", "Shift"
                    // and "ESC" get the medium one, and any other key gets the small one.
                    switch (maps[0].elementIdentifierName)
                    {
                        case "Space":
                            sprite = _bigButton;
                            break;
                        case "Tab":
                        case "Shift":
                            sprite = _medButton;
                            break;
                        case "ESC":
                            sprite = _medButton;
                            break;
                        default:
                            sprite = _smallButton;
                            break;
                    }
                    control.button.sprite = sprite;
                    // Resizes the image to the sprite's own size, so wide keys take more room.
                    control.button.SetNativeSize();

                    // The clamp keeps the index at most controls.Length. Example: with 8 widgets,
                    // after the eighth fill it is 8, and the check above ends filling.
                    controlsIndex = Mathf.Clamp(controlsIndex + 1, 0, controls.Length);
                }

            }
        }
    }
}
