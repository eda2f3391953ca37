/*
 * Holds one binding widget's key image, action label and key-name text, which KeyboardMap fills.
 */
using BradeVik.KillerQueenX;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class KeyboardMap_Control : MonoBehaviour
{
    [SerializeField] public Image button;
    [SerializeField] public DropShadowText actionText;
    [SerializeField] public TextMeshProUGUI inputText;
}
