/*
 * Serializable struct holding three strings: an editor name, a name and a guid.
 */
using UnityEngine;

[System.Serializable]
public struct RewiredController
{
    public string editorName;

    public string name;

    public string guid;
}
