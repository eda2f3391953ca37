using System.Collections.Generic;
using BradeVik.KillerQueenX;
using UnityEngine;

public class BerryDepositLayout : MonoBehaviour {
	/// <summary>
	/// Not read by any code in this class.
	/// </summary>
	public List<string> rows;
	public float spacing;
	
	// Use this for initialization
	void Start () {

	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
