using GameLogic;
using GameLogic.AI;
using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Extensions;
using UnityEngine;

/// <summary>
/// Debug view of the AI: draws the walking graph the bots plan their paths on, and a cross on each
/// bot in the shown game state. The graph belongs to the AI of the local simulation, so a client
/// of a remote server has none to draw.
/// </summary>
public class AIGraphVisualizer : MonoBehaviour
{
    public MatchClient currentClient;
    public GameState currentGameState;

    private NavigationalGraph graph;

    public void Initialize()
    {
        LocalSimulation localSim = GameManager.GMInstance.localSim;
        graph = localSim != null ? localSim.game.aiManager.runGraph : null;
    }

    void Update()
    {
        if (graph != null && graph.nodes != null)
        {
            foreach (GraphNode node in graph.nodes)
            {
                foreach (GraphNode.Link link in node.links)
                {
                    Debug.DrawLine(node.location.ToUnityV2(), link.node.location.ToUnityV2(), Color.green);
                }
            }
        }

        if (currentGameState != null)
        {
            foreach (Entity entity in currentGameState.entities)
            {
                if (entity.inUse && entity.isAIControlled)
                {
                    Vector2 pos = entity.pos.ToUnityV2();
                    Debug.DrawLine(pos + new Vector2(-0.5f, -0.5f), pos + new Vector2(0.5f, 0.5f), Color.yellow);
                    Debug.DrawLine(pos + new Vector2(-0.5f, 0.5f), pos + new Vector2(0.5f, -0.5f), Color.yellow);
                }
            }
        }
    }
}
