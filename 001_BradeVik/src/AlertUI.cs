using UnityEngine;
using UnityEngine.UI;
using BradeVik.KillerQueenX;

[ExecuteInEditMode]
public class AlertUI : UIView
{
	public override bool CanBeClosedByCancel()
	{
		return canBeClosedByCancel;
	}

	public bool canBeClosedByCancel = true;

	public GameObject confirmButtonPrefab;
	public GameObject confirmButtonSlantedPrefab;
	public GameObject cancelButtonPrefab;
	public GameObject buttonContainer;

	public DropShadowText bodyText;
	public DropShadowText titleText;
	
	[SerializeField]
	private Type _type = Type.Normal;
	
	public Type type
	{
		get => _type;
		set
		{
			// Setting the type recolours the text straight away; assigning _type directly, such as
			// through serialization, does not.
			_type = value;
			UpdateFontColorsForType();
		}
	}
	
	public enum Type
	{
		Normal,
		Warning
	}

	public Color normalHeaderColor;
	public Color warningHeaderColor;
	public Color normalBodyColor;
	public Color warningBodyColor;

	public override void UpdateUI()
	{
		Button previousButton = null;
		
		// Chains the buttons left to right in child order, so sibling order decides navigation
		// order.
		for (int i = 0; i < buttonContainer.transform.childCount; i++)
		{
			var currentButton = buttonContainer.transform.GetChild(i).GetComponent<Button>();
			var navigation = currentButton.navigation;
		
			navigation.mode = Navigation.Mode.Explicit;

			// Ok, this looks a bit redundant, but we're writing to local variables, then setting them back to the
			// buttons once. Otherwise we are getting and setting navigation data inside a loop which is ugly and
			// probably computationally inefficient.
			
			if (i == 0)
			{
				// Only the first child is tagged FirstSelectable, so an alert with no buttons has
				// nothing tagged for initial selection.
				currentButton.gameObject.tag = "FirstSelectable";
				// Navigation stays the same
			}
			else
			{
				// Only left and right links are written; the ends keep whatever they had, so focus
				// does not wrap around.
				navigation.selectOnLeft = previousButton;
				
				var previousNavigation = previousButton.navigation;
				previousNavigation.selectOnRight = currentButton;
				
				// Navigation is a struct, so the edited copy must be assigned back or the change
				// is lost.
				previousButton.navigation = previousNavigation;
			}

			currentButton.navigation = navigation;
			previousButton = currentButton;
		}

		base.UpdateUI();
	}

	private void UpdateFontColorsForType()
	{
		Color headerColor;
		Color bodyColor;

		// Any value other than Warning falls back to the normal colours.
		switch (_type)
		{
			case Type.Warning:
				headerColor = warningHeaderColor;
				bodyColor = warningBodyColor;
				break;
			default:
				headerColor = normalHeaderColor;
				bodyColor = normalBodyColor;
				break;
		}
		
		titleText.SetTopColor(headerColor);
		bodyText.SetTopColor(bodyColor);
	}
}
