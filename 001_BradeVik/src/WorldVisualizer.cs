using GameLogic;
using BradeVik.KillerQueenX.Extensions;
using UnityEngine;

/// <summary>
/// Debug view of the simulation: while activated, draws the box of every entity in use in the
/// game MatchManager hands it.
/// </summary>
public class WorldVisualizer : MonoBehaviour
{
    public bool activated;
    public Game game;

    void Update()
    {
        if (!activated || game == null)
        {
            return;
        }

        foreach (Entity entity in game.gameState.entities)
        {
            if (entity.inUse)
            {
                Vector2 center = entity.pos.ToUnityV2();
                Vector2 half = entity.dim.ToUnityV2() / 2;
                Vector2 min = center - half;
                Vector2 max = center + half;
                Debug.DrawLine(new Vector2(min.x, min.y), new Vector2(max.x, min.y), Color.green);
                Debug.DrawLine(new Vector2(max.x, min.y), new Vector2(max.x, max.y), Color.green);
                Debug.DrawLine(new Vector2(max.x, max.y), new Vector2(min.x, max.y), Color.green);
                Debug.DrawLine(new Vector2(min.x, max.y), new Vector2(min.x, min.y), Color.green);
            }
        }
    }
}
