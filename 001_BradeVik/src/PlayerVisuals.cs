using GameLogic;
using UnityEngine;

/// <summary>
/// The parts of a player's visual that other components ask about: the emote bubble over the
/// player, and whether the player is a bot, which wears a helmet.
/// </summary>
public class PlayerVisuals : MonoBehaviour
{
    public Emote emote;

    private EntityState entityState;

    void Awake()
    {
        entityState = GetComponent<EntityState>();
    }

    public bool NeedsBotHelmet()
    {
        Entity entity = entityState.entityStateForVisuals;
        return entity != null && entity.isAIControlled;
    }
}
