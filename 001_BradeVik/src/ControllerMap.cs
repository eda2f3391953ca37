using System;
using Rewired;
using UnityEngine;

/// <summary>
/// The layout of a controller: each label sits by one element of the controller, named as Rewired
/// names it, and shows the user-assignable action the player has bound to that element on the
/// controller used last.
/// </summary>
public class ControllerMap : LayoutMap
{
    [Serializable]
    public class ElementLabel
    {
        public string elementIdentifierName;
        public DropShadowText text;
    }

    [SerializeField]
    private ElementLabel[] labels;

    public override void SetInputs(Player player)
    {
        foreach (ElementLabel label in labels)
        {
            label.text.SetText("");
        }

        Controller controller = player.controllers.GetLastActiveController();
        if (controller == null)
        {
            return;
        }

        foreach (Rewired.ControllerMap map in player.controllers.maps.GetMaps(controller.type, controller.id))
        {
            foreach (InputCategory category in ReInput.mapping.ActionCategories)
            {
                if (category == null || !category.userAssignable)
                {
                    continue;
                }
                foreach (InputAction action in ReInput.mapping.UserAssignableActionsInCategory(category.id, true))
                {
                    ActionElementMap[] elementMaps = map.GetElementMapsWithAction(action.name);
                    if (elementMaps == null)
                    {
                        continue;
                    }
                    foreach (ActionElementMap elementMap in elementMaps)
                    {
                        ElementLabel label = Array.Find(labels, l => l.elementIdentifierName == elementMap.elementIdentifierName);
                        if (label != null)
                        {
                            label.text.SetText(elementMap.actionDescriptiveName);
                        }
                    }
                }
            }
        }
    }
}
