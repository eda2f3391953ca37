using System.Runtime.CompilerServices;
using GameLogic;
using GameLogic.Math;
using GameLogic.zzzAIOld;


public class PathfinderNode
{
    public float g;
    public float h;
    public int id => graphNode.id;
    public GraphNode graphNode;
    public GraphNode endNode;
    public PathfinderNode cameFrom;
    public float f => g + h;
    public Vector2 pos => graphNode.pos;
    public bool IsGroundNode => graphNode.IsGroundNode;
    public bool IsJumpNode => graphNode.IsJumpNode;
    public bool IsDropNode => graphNode.IsDropNode;
    public bool IsWarpNode => graphNode.IsWarpNode;
    public GraphNode.Type type => graphNode.type;

    /// <summary>
    /// h is the straight-line distance from this node to endNode, halved for a warp node so that
    /// warps look nearer, and g is the cost so far (currentCost) plus this node's own cost, so
    /// f = g + h orders nodes in the open set.
    /// </summary>
    public PathfinderNode(GraphNode graphNode, GraphNode endNode, float currentCost)
    {
        this.graphNode = graphNode;
        this.endNode = endNode;

        var offset = graphNode.pos;
        var endOffset = endNode.pos;

        h = (endOffset - offset).magnitude;

        if (graphNode.IsWarpNode)
        {
            h /= 2f;
        }

        g = currentCost + graphNode.cost;
    }
}
