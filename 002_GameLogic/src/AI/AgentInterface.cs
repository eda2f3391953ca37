using GameLogic.Math;

namespace GameLogic.AI
{
    /// <summary>
    /// A bot's controller as AIManager keeps it, one per bot input id. The only one is
    /// HeuristicAgent.Agent, which AIManager casts back to before asking for an action.
    /// </summary>
    public interface AgentInterface
    {
    }

    /// <summary>
    /// Scores how good targetPos is for the entity with the given id; higher is better.
    /// </summary>
    public delegate double HeuristicFunction(AIManager manager, Game game, uint entityId, Vector2 targetPos);

    /// <summary>
    /// What Heuristics.GoalHeuristic scores: reaching a gate with a berry, or becoming a warrior.
    /// </summary>
    public enum GoalType
    {
        MoveGate,
        Transform,
    }

    namespace HeuristicAgent
    {
        /// <summary>
        /// A plan's condition: whether the plan applies to the entity in the given state.
        /// </summary>
        public delegate bool EvaluateCondition(Plan plan, Statistics stats, Entity entity, AIManager manager);

        /// <summary>
        /// A plan's action: sets the entity's target location on the manager.
        /// </summary>
        public delegate void ExecutePlan(Plan plan, Statistics stats, Entity entity, AIManager manager);
    }

    namespace PotentialFields
    {
        /// <summary>
        /// The sign FieldMap.AddForce applies: repulsion pushes cells away, attraction pulls them in.
        /// </summary>
        public enum ForceType
        {
            Repulsive = -1,
            Attractive = 1,
        }
    }
}
