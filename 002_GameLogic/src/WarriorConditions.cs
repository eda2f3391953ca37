/*
 * Builds the plan list for warrior agents and supplies checks and executes aimed at runners, berry
 * carriers, warriors, the queen and the snail. The full set puts four urgent plans first in a
 * fixed order: QueenDanger, OtherResourceWin, OtherQueenAlmostDead, OtherSnailWin. Nine shuffled
 * plans follow, and an ExecuteQueen plan is the fallback. Most checks read the opposing team's
 * Statistics through GetOppositeColor. Executes pick own or opposing entries by plan.isOther and
 * write into the agent's slot of targetLocations. Executes that read index 0 are paired with
 * checks that test that kind of list for entries.
 */
using GameLogic.Tutorial;

namespace GameLogic
{
  namespace AI
  {
    namespace HeuristicAgent
    {
      public class WarriorConditions : Conditions
      {
        /// <summary>
        /// Without an objective the warrior gets the full plan set.
        /// </summary>
        public WarriorConditions(System.Random rnd)
        {
          CreateDefaultPlans(rnd);
        }

        public WarriorConditions(AIObjective.Type objective, System.Random rnd)
        {
          switch (objective)
          {
            case AIObjective.Type.All:
              CreateDefaultPlans(rnd);
              break;

            // These three objectives share one always-true stationary plan, which becomes the
            // default below.
            case AIObjective.Type.Stationary:
            case AIObjective.Type.Economy:
            case AIObjective.Type.Snail:
            {
              plans.Add(new Plan("Stationary", CheckTrue, ExecuteStationary));
              break;
            }

            case AIObjective.Type.AvoidQueen:
            {
              // Inserted in reverse, so the final order is RunnerExists, RunnerBerryExists,
              // WarriorExists, NearWarrior, NearRunner, NearBerryRunner, then Stationary;
              // Stationary's always-true check ends any search that reaches it.
              plans.Insert(0, new Plan("Stationary", CheckTrue, ExecuteStationary));
              plans.Insert(0, new Plan("NearBerryRunner", CheckNearBerryRunner, ExecuteBerryRunner, true, true));
              plans.Insert(0, new Plan("NearRunner", CheckNearRunner, ExecuteRunner, true, true));
              plans.Insert(0, new Plan("NearWarrior", CheckNearWarrior, ExectureWarrior, true, true));
              plans.Insert(0, new Plan("WarriorExists", CheckWarriorExists, ExectureWarrior, false, true));
              plans.Insert(0, new Plan("RunnerBerryExists", CheckRunnerBerryExists, ExecuteBerryRunner, false, true));
              plans.Insert(0, new Plan("RunnerExists", CheckRunnerExists, ExecuteRunner, false, true));
              break;
            }

            case AIObjective.Type.Attack:
            {
              // Same reverse build as AvoidQueen with QueenExists and NearQueen added:
              // RunnerExists, RunnerBerryExists, WarriorExists, QueenExists, NearWarrior,
              // NearRunner, NearBerryRunner, NearQueen, Stationary.
              plans.Insert(0, new Plan("Stationary", CheckTrue, ExecuteStationary));
              plans.Insert(0, new Plan("NearQueen", CheckNearQueen, ExecuteQueen, true, true));
              plans.Insert(0, new Plan("NearBerryRunner", CheckNearBerryRunner, ExecuteBerryRunner, true, true));
              plans.Insert(0, new Plan("NearRunner", CheckNearRunner, ExecuteRunner, true, true));
              plans.Insert(0, new Plan("NearWarrior", CheckNearWarrior, ExectureWarrior, true, true));
              plans.Insert(0, new Plan("QueenExists", CheckQueenExists, ExecuteQueen, false, true));
              plans.Insert(0, new Plan("WarriorExists", CheckWarriorExists, ExectureWarrior, false, true));
              plans.Insert(0, new Plan("RunnerBerryExists", CheckRunnerBerryExists, ExecuteBerryRunner, false, true));
              plans.Insert(0, new Plan("RunnerExists", CheckRunnerExists, ExecuteRunner, false, true));
              break;
            }
          }

          // Runs after every case, so for All it replaces the ExecuteQueen default from
          // CreateDefaultPlans with the first listed plan, QueenDanger; for the other cases it is
          // the top plan.
          defaultPlan = plans[0];
        }

        private void CreateDefaultPlans(System.Random rnd)
        {
          // Built with Insert(0), so before the shuffle the order is NearWarrior, NearRunner,
          // NearBerryRunner, NearQueen, WarriorExists, RunnerExists, RunnerBerryExists,
          // ResourceWin, SnailWin.
          plans.Insert(0, new Plan("SnailWin", CheckSnailWin, ExecuteSnail));
          plans.Insert(0, new Plan("ResourceWin", CheckResourceWin, ExecuteBerryRunner));
          plans.Insert(0, new Plan("RunnerBerryExists", CheckRunnerBerryExists, ExecuteBerryRunner, false, true));
          plans.Insert(0, new Plan("RunnerExists", CheckRunnerExists, ExecuteRunner, false, true));
          plans.Insert(0, new Plan("WarriorExists", CheckWarriorExists, ExectureWarrior, false, true));
          plans.Insert(0, new Plan("NearQueen", CheckNearQueen, ExecuteQueen, true, true));
          plans.Insert(0, new Plan("NearBerryRunner", CheckNearBerryRunner, ExecuteBerryRunner, true, true));
          plans.Insert(0, new Plan("NearRunner", CheckNearRunner, ExecuteRunner, true, true));
          plans.Insert(0, new Plan("NearWarrior", CheckNearWarrior, ExectureWarrior, true, true));
          // Only the nine plans above are shuffled.
          Shuffle(rnd);
          // These four go in after the shuffle and each lands on top, ending as QueenDanger,
          // OtherResourceWin, OtherQueenAlmostDead, OtherSnailWin ahead of the shuffled nine.
          plans.Insert(0, new Plan("OtherSnailWin", CheckOtherSnailWin, ExecuteSnail, false, true));
          plans.Insert(0, new Plan("OtherQueenAlmostDead", CheckOtherQueenAlmostDead, ExecuteQueen, false, true));
          plans.Insert(0, new Plan("OtherResourceWin", CheckOtherResourceWin, ExecuteBerryRunner, false, true));
          plans.Insert(0, new Plan("QueenDanger", CheckQueenDanger, ExecuteQueen));
          // Runs when no listed check passes; ExecuteQueen leaves the target unchanged if the
          // chosen queen entry has no entity.
          defaultPlan = new Plan("ExecuteQueen", CheckTrue, ExecuteQueen, false, true);
        }

        // Conditions
        private bool CheckNearQueen(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          bool near = false;
          // The queen entry is not a list, so its entity is tested before its distance; the limit
          // is 4.0.
          if (stats.distanceToQueen[GetOppositeColor(entity.teamColor)].entity != null)
            near = stats.distanceToQueen[GetOppositeColor(entity.teamColor)].value < 4.0f;

          return near;
        }

        private bool CheckNearWarrior(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Only the first enemy warrior entry is compared, against a strict 4.0.
          return stats.distanceToWarrior[GetOppositeColor(entity.teamColor)].Count > 0 &&
           stats.distanceToWarrior[GetOppositeColor(entity.teamColor)][0].value < 4.0f;
        }

        private bool CheckNearBerryRunner(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          return stats.distanceToBerryRunner[GetOppositeColor(entity.teamColor)].Count > 0 &&
           stats.distanceToBerryRunner[GetOppositeColor(entity.teamColor)][0].value < 4.0f;
        }

        private bool CheckNearRunner(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Runners use a wider limit, 5.0, than warriors, berry runners and the queen, which use
          // 4.0.
          return stats.distanceToRunner[GetOppositeColor(entity.teamColor)].Count > 0 &&
           stats.distanceToRunner[GetOppositeColor(entity.teamColor)][0].value < 5.0f;
        }

        private bool CheckOtherQueenAlmostDead(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // The enemy queen at one life or fewer passes: 1 passes and 2 does not.
          return stats.queenLives[GetOppositeColor(entity.teamColor)] <= 1;
        }

        private bool CheckOtherResourceWin(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Fewer than 4 enemy resources remaining, such as 3, together with an enemy berry runner
          // to chase.
          return stats.remainingResources[GetOppositeColor(entity.teamColor)] < 4 &&
            stats.distanceToBerryRunner[GetOppositeColor(entity.teamColor)].Count > 0;
        }

        private bool CheckOtherSnailWin(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Needs the enemy to be riding with remainingSnail under 8; 7.5 passes and 8 does not.
          return stats.isRidingSnail[GetOppositeColor(entity.teamColor)] && stats.remainingSnail[GetOppositeColor(entity.teamColor)] < 8f;
        }

        private bool CheckQueenDanger(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Either a surroundingQueen value above 2 for the own queen or the own queen down to one
          // life triggers it.
          return stats.surroundingQueen[entity.teamColor].value > 2f || stats.queenLives[entity.teamColor] <= 1;
        }

        private bool CheckResourceWin(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Same thresholds as OtherResourceWin but for the agent's own team and its berry
          // runners.
          return stats.remainingResources[entity.teamColor] < 4 && stats.distanceToBerryRunner[entity.teamColor].Count > 0;
        }

        private bool CheckSnailWin(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Own team riding the snail with remainingSnail under 8.
          return stats.isRidingSnail[entity.teamColor] && stats.remainingSnail[entity.teamColor] < 8f;
        }

        // Execute
        private void ExecuteRunner(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          Team.Color teamColor = entity.teamColor;
          if (plan.isOther) teamColor = GetOppositeColor(entity.teamColor);
          int minTargetIndex = 0;
          // Index 0 is read without a count check; the runner plans pair this with checks that the
          // runner list has entries.
          manager.targetLocations[entity.teamColor][entity.inputID] = stats.distanceToRunner[teamColor][minTargetIndex];
        }

        private void ExecuteBerryRunner(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          Team.Color teamColor = entity.teamColor;
          if (plan.isOther) teamColor = GetOppositeColor(entity.teamColor);
          int minTargetIndex = 0;
          // Same pattern for berry runners: the team comes from plan.isOther and index 0 of its
          // list becomes the target.
          manager.targetLocations[entity.teamColor][entity.inputID] = stats.distanceToBerryRunner[teamColor][minTargetIndex];
        }

        private void ExectureWarrior(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          Team.Color teamColor = entity.teamColor;
          if (plan.isOther) teamColor = GetOppositeColor(entity.teamColor);
          int minTargetIndex = 0;
          // Same pattern for warriors; the existence and near checks confirm the opposing warrior
          // list has entries.
          manager.targetLocations[entity.teamColor][entity.inputID] = stats.distanceToWarrior[teamColor][minTargetIndex];
        }

        protected void ExecuteQueen(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          Team.Color teamColor = entity.teamColor;
          if (plan.isOther) teamColor = GetOppositeColor(entity.teamColor);
          // Without a queen entity the previous target stays, which is also what the fallback plan
          // does then.
          if (stats.distanceToQueen[teamColor].entity != null)
            manager.targetLocations[entity.teamColor][entity.inputID] = stats.distanceToQueen[teamColor];
        }

        private void ExecuteSnail(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          Team.Color teamColor = entity.teamColor;
          if (plan.isOther)
            teamColor = GetOppositeColor(entity.teamColor);

          // The snail entry is a single value, so no count check is needed before it becomes the
          // target.
          manager.targetLocations[entity.teamColor][entity.inputID] = stats.distanceToSnail[teamColor];
        }
      }
    }
  }
}
