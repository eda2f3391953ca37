using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds a list of upgrade types set in the inspector.
/// </summary>
public class UpgradeAssignment : MonoBehaviour
{
    public List<GameLogic.Upgrade.Type> upgrades = new List<GameLogic.Upgrade.Type>();
    
	// Use this for initialization
	void Start ()
    {
		
	}
	
	// Update is called once per frame
	void Update ()
    {
		
	}
}
