/*
 * Builds the plan list for runner agents and supplies runner checks and target choices. The
 * constructors pick a plan set from the tutorial objective, or take the full set: a fixed
 * snail-win plan first, then six shuffled plans, with standing still as the fallback. Checks read
 * the agent's own team's entries in Statistics (cherries, warrior transforms, bases, snail state).
 * Each execute writes one of those entries into the agent's slot in the manager's targetLocations.
 * Executes that read index 0 of a list rely on their paired check having seen that list non-empty.
 */
using GameLogic.Tutorial;

namespace GameLogic
{
  namespace AI
  {
    namespace HeuristicAgent
    {
      public class RunnerConditions : Conditions
      {
        /// <summary>
        /// Without an objective the runner gets the full shuffled plan set.
        /// </summary>
        public RunnerConditions(System.Random rnd)
        {
          CreateDefaultPlans(rnd);
        }

        public RunnerConditions(AIObjective.Type objective, System.Random rnd)
        {
          // AvoidQueen has no runner-specific set and gets the full one, like All; every other
          // listed case sets defaultPlan to the first plan it adds.
          switch (objective)
          {
            case AIObjective.Type.AvoidQueen:
            case AIObjective.Type.All:
              CreateDefaultPlans(rnd);
              break;

            case AIObjective.Type.Stationary:
            {
              plans.Add(new Plan("Stationary", CheckTrue, ExecuteStationary));
              this.defaultPlan = plans[0];
              break;
            }

            case AIObjective.Type.Attack:
            {
              // Berry is checked first, so a runner without a berry goes for a cherry when the own
              // team has one, and a runner holding a berry heads to a transform; Berry is also the
              // fallback.
              plans.Add(new Plan("Berry", CheckNoBerry, ExecuteBerry));
              plans.Add(new Plan("Transform", CheckCanTransform, ExecuteWarriorTransform));
              defaultPlan = plans[0];
              break;
            }

            case AIObjective.Type.Economy:
            {
              plans.Add(new Plan("Berry", CheckNoBerry, ExecuteBerry));
              plans.Add(new Plan("ResourceWinBase", CheckResourceWin, ExecuteBase));
              plans.Add(new Plan("NearBase", CheckNearBase, ExecuteBase, true, false));
              defaultPlan = plans[0];
              break;
            }

            case AIObjective.Type.Snail:
            {
              plans.Add(new Plan("WinSnailRide", CheckWinSnailRide, ExecuteSnail));
              plans.Add(new Plan("NearSnail", CheckNearSnail, ExecuteSnail, true, false));
              plans.Add(new Plan("EmptySnail", CheckEmptySnail, ExecuteSnail, true, false));
              defaultPlan = plans[0];
              break;
            }

            default:
              // An objective not listed above reaches this assert with plans empty and defaultPlan
              // unset.
              Game.staticPlatform.Assert(false, "Unknown Runner tutorial objective");
              break;
          }
        }

        private void CreateDefaultPlans(System.Random rnd)
        {
          // Each Insert(0) pushes earlier plans down, so after these six the order is EmptySnail,
          // NearSnail, ResourceWinBase, NearWarriorTransform, LowWarriorTransform, Berry.
          plans.Insert(0, new Plan("Berry", CheckNoBerry, ExecuteBerry));
          plans.Insert(0, new Plan("LowWarriorTransform", CheckLowWarriors, ExecuteWarriorTransform));
          plans.Insert(0, new Plan("NearWarriorTransform", CheckNearWarriorTransform, ExecuteWarriorTransform, true, false));
          plans.Insert(0, new Plan("ResourceWinBase", CheckResourceWin, ExecuteBase));
          plans.Insert(0, new Plan("NearSnail", CheckNearSnail, ExecuteSnail, true, false));
          plans.Insert(0, new Plan("EmptySnail", CheckEmptySnail, ExecuteSnail, true, false));
          // The shuffle mixes only the six plans above, so their priority differs between agents
          // built with different random draws.
          Shuffle(rnd);
          // Inserted after the shuffle, WinSnailRide is always checked first.
          plans.Insert(0, new Plan("WinSnailRide", CheckWinSnailRide, ExecuteSnail));
          // Kept outside the list, so it runs only when all seven listed checks fail.
          defaultPlan = new Plan("Stationary", CheckTrue, ExecuteStationary);
        }

        // Conditions
        private bool CheckNearWarriorTransform(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Index 0 is treated as the nearest transform; the limit is strict, so a value of 4.2
          // passes and 5.0 does not.
          return entity.isHoldingBerry && stats.distanceToWarriorTransform[entity.teamColor].Count > 0 &&
          stats.distanceToWarriorTransform[entity.teamColor][0].value < 5.0f;
        }

        private bool CheckNearBase(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          return entity.isHoldingBerry && stats.distanceToBase[entity.teamColor].Count > 0 &&
          stats.distanceToBase[entity.teamColor][0].value < 5.0f;
        }

        private bool CheckEmptySnail(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // True only while neither team is riding the snail, whatever the agent's distance to it.
          return !stats.isRidingSnail[Team.Color.Red] && !stats.isRidingSnail[Team.Color.Blue];
        }

        private bool CheckNearSnail(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // Adds to the empty-snail test a distance under 5.0 to the own team's snail entry.
          return !stats.isRidingSnail[Team.Color.Red] && !stats.isRidingSnail[Team.Color.Blue] && stats.distanceToSnail[entity.teamColor].value < 5.0f;
        }

        private bool CheckWinSnailRide(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          bool ownRide = stats.isRidingSnail[entity.teamColor];
          // Either team counts, so a Red value of 6 makes almostDone true for a Blue runner too.
          bool almostDone = stats.remainingSnail[Team.Color.Red] < 8f || stats.remainingSnail[Team.Color.Blue] < 8f;

          // Example: with Red at 6 remaining, a Red runner gets true while Red is not riding and
          // false once Red is riding.
          return !ownRide && almostDone;
        }

        private bool CheckNoBerry(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          int numberOfCherries = stats.distanceToCherry[entity.teamColor].Count;
          // Also needs a cherry on the own-team list, since ExecuteBerry would otherwise set an
          // empty target.
          return !entity.isHoldingBerry && numberOfCherries > 0;
        }

        private bool CheckCanTransform(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          return entity.isHoldingBerry && stats.distanceToWarriorTransform[entity.teamColor].Count > 0;
        }

        private bool CheckResourceWin(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // No resource count is read; holding a berry is the whole test.
          return entity.isHoldingBerry;
        }

        /// <summary>
        /// Also requires an own-team transform target, which ExecuteWarriorTransform reads at index
        /// 0 without a count check.
        /// </summary>
        private bool CheckLowWarriors(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          // The ratio of the team's warriors to its runners, e.g. 1 warrior to 3 runners passes
          // and 1 to 2 does not; the runner itself counts, so the runner count is not zero.
          return entity.isHoldingBerry && ((double)stats.numWarrior[entity.teamColor] / stats.numRunner[entity.teamColor]) < 0.4 &&
                 stats.distanceToWarriorTransform[entity.teamColor].Count > 0;
        }

        // Execute
        private void ExecuteWarriorTransform(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          int minTargetIndex = 0;
          // Each plan using this execute checks that the own-team transform list has entries,
          // which keeps index 0 in range.
          manager.targetLocations[entity.teamColor][entity.inputID] = stats.distanceToWarriorTransform[entity.teamColor][minTargetIndex];
        }

        private void ExecuteSnail(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          Team.Color teamColor = entity.teamColor;
          if (plan.isOther)
            teamColor = GetOppositeColor(entity.teamColor);

          // The lookup team follows plan.isOther, but the result always goes into the agent's own
          // slot.
          manager.targetLocations[entity.teamColor][entity.inputID] = stats.distanceToSnail[teamColor];
        }

        private void ExecuteBase(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          Team.Color teamColor = entity.teamColor;
          if (plan.isOther)
            teamColor = GetOppositeColor(entity.teamColor);

          // With no base on the chosen team the previous target is left in place.
          if (stats.distanceToBase[teamColor].Count > 0)
          {
            manager.targetLocations[entity.teamColor][entity.inputID] = stats.distanceToBase[teamColor][0];
          }
        }

        private void ExecuteBerry(Plan plan, Statistics stats, Entity entity, AIManager manager)
        {
          Team.Color teamColor = entity.teamColor;
          if (plan.isOther)
            teamColor = GetOppositeColor(entity.teamColor);

          int numberOfCherries = stats.distanceToCherry[teamColor].Count;
          // With no cherries the target is set to NumberEntity.Empty rather than kept.
          if (numberOfCherries > 0)
          {
            int minTargetIndex = 0;
            manager.targetLocations[entity.teamColor][entity.inputID] = stats.distanceToCherry[teamColor][minTargetIndex];
          }
          else
            manager.targetLocations[entity.teamColor][entity.inputID] = NumberEntity.Empty;
        }
      }
    }
  }
}
