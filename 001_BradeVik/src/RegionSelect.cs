/*
 * Fills an overlay with one button per region endpoint and reports the picked region when the
 * overlay closes. Clicking a button stores that endpoint, saves its region as the preference and
 * closes the overlay; Cancel clears the choice and closes. WillDismiss then raises OnRegionClicked
 * with the chosen endpoint, or null if none was picked.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using GameLogic.Utility;
using BradeVik.KillerQueenX;

public class RegionSelect : UIView
{
	[SerializeField]
	private Transform regionsContainer;

	[SerializeField]
	private GameObject inviteButtonPrefab;

    private RegionEndpoint selectedRegion;
    private const string PREF_PREFERRED_REGION = "regionSelect.preferredRegion";

	public delegate void OnRegionClickedDelegate(RegionEndpoint endpoint);
	public event OnRegionClickedDelegate OnRegionClicked;

	public override void Init()
	{
		base.Init();

        // Endpoint i sits at child i + 1, so child 1 is tagged when no stored preference matches;
        // a preferred region at endpoint 2 tags child 3.
        int index = 1;
        string preferredRegion = PlatformPlayerPrefs.GetString(PREF_PREFERRED_REGION, "");

        List<RegionEndpoint> endpoints = RegionEndpoints.GetEndpoints();
        for (int i = 0; i < endpoints.Count; i++)
        {
            RegionEndpoint region = endpoints[i];

            if (region.region == preferredRegion)
            {
                index = i + 1;
            }

            GameObject go = GameObject.Instantiate(inviteButtonPrefab, regionsContainer);
            DropShadowText text = go.GetComponentInChildren<DropShadowText>();

            // The lambda captures the loop-local region, so each button reports its own endpoint
            // rather than the last one.
            go.GetComponent<Button>().onClick.AddListener(() => { RegionClicked(region); });

			text.SetText(region.name);
			go.SetActive(true);
        }

        // GetChild needs the container to hold at least index + 1 children by this point.
        regionsContainer.GetChild(index).tag = "FirstSelectable";
    }

    public void Cancel()
    {
        selectedRegion = null;
        uiManager.CloseOverlay(false);
    }

    /// <summary>
    /// Fires on every dismissal, so listeners must handle a null endpoint after Cancel or before
    /// any click.
    /// </summary>
    public override void WillDismiss()
    {
		if (OnRegionClicked != null)
		{
			OnRegionClicked(selectedRegion);
		}
	}

	private void RegionClicked(RegionEndpoint region)
	{
        selectedRegion = region;
        PlatformPlayerPrefs.SetString(PREF_PREFERRED_REGION, region.region);
        PlatformPlayerPrefs.Save();
        uiManager.CloseOverlay(false);
    }
    
    /// <summary>
    /// Walks the invocation list and removes each delegate, leaving the event with no subscribers.
    /// </summary>
    private void OnDestroy()
    {
		if (OnRegionClicked != null)
		{
			foreach(OnRegionClickedDelegate del in OnRegionClicked.GetInvocationList())
			{
				OnRegionClicked -= del;
			}
		}
	}
}
