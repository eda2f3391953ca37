using GameLogic;
using UnityEngine;

/// <summary>
/// The controller diagram placed in a tutorial level. It has one child per role, named after the
/// role's entity type, and shows only the child for the role the level teaches.
/// </summary>
public class TutorialControllerPlacement : MonoBehaviour
{
    public Entity.EntityType role;

    void Start()
    {
        string roleName = role.ToString();
        foreach (Transform child in transform)
        {
            child.gameObject.SetActive(child.name == roleName);
        }
    }
}
