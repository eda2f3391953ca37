/*
 * Describes one team spawn point. It counts as in use until server time passes respawnTime, and
 * Reset clears only its AI flag and objective.
 */
using System;
using GameLogic.Math;
using GameLogic.Tutorial;

namespace GameLogic
{
	public class SpawnLocation
	{
		public SpawnLocation()
		{
		}

		public Team.Color teamColor;
        public Vector2 pos;

		public float respawnTime = 0;
		public int order;
		public uint entityId;
		public bool ai;
		public AIObjective.Type aiObjective;

		public bool InUse(Game game) {
			return respawnTime > game.gameState.serverTime;
		}

		public void Reset() {
			ai = false;
			aiObjective = AIObjective.Type.None;
		}
	}
}
