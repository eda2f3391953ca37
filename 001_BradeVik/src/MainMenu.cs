/*
 * A menu view whose refresh is passed on to the UI manager's nav menu when one exists.
 */
using BradeVik.KillerQueenX;
using UnityEngine;
using TMPro;
using System.Diagnostics;

public class MainMenu : UIView
{
    protected override void Start()
    {
        base.Start();
    }

    public override void UpdateUI()
    {
        if (UIManager.Instance.navMenu != null)
            UIManager.Instance.navMenu.UpdateUI();
    }

    /// <summary>
    /// Calls to this method compile only when DEBUG is defined. It needs a scene object named Build
    /// with a TextMeshProUGUI, and it leaves the text alone when the revision resource fails to
    /// load.
    /// </summary>
    [Conditional("DEBUG")]
    private void SetBuildNumber()
    {
        TextMeshProUGUI buildNumberField = GameObject.Find("Build").GetComponent<TextMeshProUGUI>();
        var buildVersionFile = Resources.Load<TextAsset>(RevisionUtility.versionFileName);
        string revisionString = buildVersionFile != null ? buildVersionFile.text : null;
        if (revisionString != null)
            buildNumberField.text = "Build " + revisionString;
    }
}
