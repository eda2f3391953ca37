/*
 * Picks a target for one agent from a subclass's plan list. The subclass fills plans in priority
 * order and sets defaultPlan. PlanAhead then runs the first plan whose check passes, and runs
 * defaultPlan when none does. Checks and executes share one signature and read the precomputed
 * Statistics, and executes write the chosen target into the manager's targetLocations, keyed by
 * team color and input ID. PlanAhead first copies the current target into prevLocations, so the
 * manager holds both the last target and the new one.
 */
using System.Collections.Generic;

namespace GameLogic
{
  namespace AI
  {
    namespace HeuristicAgent
    {
      public abstract class Conditions
      {
        /// <summary>
        /// Ordered by priority; PlanAhead runs only the first plan whose check returns true.
        /// </summary>
        protected List<Plan> plans;
        /// <summary>
        /// PlanAhead runs this when no listed plan matches and calls it directly, so a subclass
        /// must set it before planning.
        /// </summary>
        protected Plan defaultPlan;

        public Conditions()
        {
          plans = new List<Plan>();
          defaultPlan = null;
        }

        /// <summary>
        /// Walks every index and swaps it with a position drawn from the whole list, so only plans
        /// inserted before the call get a random order; plans inserted afterwards keep their place.
        /// </summary>
        protected void Shuffle(System.Random rnd)
        {
          for (int i = 0; i < plans.Count; ++i)
          {
            int j = rnd.Next(plans.Count);
            Plan tmp = plans[i];
            plans[i] = plans[j];
            plans[j] = tmp;
          }
        }

        /// <summary>
        /// Maps Red to Blue and Blue to Red; any other color, including None, gives None.
        /// </summary>
        protected Team.Color GetOppositeColor(Team.Color color)
        {
          if (color == Team.Color.Red)
            return Team.Color.Blue;
          else if (color == Team.Color.Blue)
            return Team.Color.Red;
          else
            return Team.Color.None;
        }

        public Plan PlanAhead(Game game, Statistics stats, Entity entity, AIManager manager)
        {
          // No plans for non-existing entities
          if (entity == null)
            return null;

          // Keep track of the last target location
          if (manager.targetLocations[entity.teamColor].ContainsKey(entity.inputID))
          {
            // Copied before any execute step overwrites the entry, so prevLocations holds the
            // target from the previous call; with no current target nothing is copied.
            manager.prevLocations[entity.teamColor][entity.inputID] = manager.targetLocations[entity.teamColor][entity.inputID];
          }

          // Check plans from top to bottom
          foreach (Plan p in plans)
          {
            // When the condition is true, execute and break from the loop
            if (p.Check(stats, entity, manager))
            {
              // Plans later in the list are not checked at all on this call.
              p.Execute(stats, entity, manager);

              // Log
              if (Game.gameConfiguration.ai.debug)
                LogPlan(game, manager, p, entity);

              return p;
            }
          }

          // Execute default plan if nothing found
          defaultPlan.Execute(stats, entity, manager);

          // Log
          if (Game.gameConfiguration.ai.debug)
            LogPlan(game, manager, defaultPlan, entity);

          // Return default plan if nothing found
          return defaultPlan;
        }

        // Generic
        public bool CheckTrue(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Always true, so a plan using it matches whenever it is reached and ends the search
          // there.
          return true;
        }

        // Conditions
        public bool CheckRunnerExists(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Reads the opposing team's list; any entry in it means an enemy runner was measured.
          return stats.distanceToRunner[GetOppositeColor(entity.teamColor)].Count > 0;
        }

        public bool CheckRunnerBerryExists(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          return stats.distanceToBerryRunner[GetOppositeColor(entity.teamColor)].Count > 0;
        }

        public bool CheckWarriorExists(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          return stats.distanceToWarrior[GetOppositeColor(entity.teamColor)].Count > 0;
        }

        public bool CheckQueenExists(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // The queen entry is a single value rather than a list, so existence is tested by its
          // entity being set.
          return stats.distanceToQueen[GetOppositeColor(entity.teamColor)].entity != null;
        }

        // Execute general
        public void ExecuteFollowTarget(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          manager.targetLocations[entity.teamColor][entity.inputID] = stats.followEntity;
        }

        public void ExecuteFollowLocation(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Targets a position held by the manager rather than an entity from Statistics.
          manager.targetLocations[entity.teamColor][entity.inputID] = new NumberEntity(manager.debugFollowPosition);
        }

        public void ExecuteStationary(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Built from the agent's own entity and 0, so the agent's target is itself.
          manager.targetLocations[entity.teamColor][entity.inputID] = new NumberEntity(entity, 0d);
        }

        // Log
        private void LogPlan(Game game, AIManager manager, Plan p, Entity entity)
        {
          string isPrefix = entity.isRunner ? "Runner" : (entity.isWarrior ? "Warrior" : "Queen");
          Player player = game.gameState.GetPlayer(entity.actorNr, entity.inputID);
          string nickname = player.nickname + ": ";

          Game.staticLogger.Debug(string.Concat(nickname, "Executing plan: ", p.name));

          // The second debug line, with collider center, check method name and target id, is
          // written only when the current target has an entity.
          if (manager.targetLocations[entity.teamColor][entity.inputID].entity != null)
            Game.staticLogger.Debug(nickname + entity.colliderCenter + " " + p.check.Method.Name + "  " + manager.targetLocations[entity.teamColor][entity.inputID].entity.id + " " + manager.targetLocations[entity.teamColor][entity.inputID].ToString());
        }
      }
    }
  }
}
