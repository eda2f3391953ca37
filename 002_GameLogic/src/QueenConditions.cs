using GameLogic.Tutorial;

namespace GameLogic
{
  namespace AI
  {
    namespace HeuristicAgent
    {
      /// <summary>
      /// Plans for a bot queen. She fights as the warriors do, from the same plan tables, except
      /// that she is the queen the QueenDanger plan sends fighters back to: for her that plan would
      /// only aim at herself and hold her still, for good once she is on her last life.
      /// </summary>
      public class QueenConditions : WarriorConditions
      {
        public QueenConditions(System.Random rnd) : base(rnd)
        {
          RemoveQueenDanger();
        }

        public QueenConditions(AIObjective.Type objective, System.Random rnd) : base(objective, rnd)
        {
          RemoveQueenDanger();
        }

        /// <summary>
        /// Where QueenDanger was also the default (the tutorial's All objective), the default
        /// becomes the warriors' own default, the chase of the opposing queen.
        /// </summary>
        private void RemoveQueenDanger()
        {
          plans.RemoveAll(p => p.name == "QueenDanger");
          if (defaultPlan.name == "QueenDanger")
            defaultPlan = new Plan("ExecuteQueen", CheckTrue, ExecuteQueen, false, true);
        }
      }
    }
  }
}
