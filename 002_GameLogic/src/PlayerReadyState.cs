/*
 * Holds a pending ready deadline in game total time and the actor numbers present when it was set.
 */
namespace GameLogic {
	public class PlayerReadyState
	{
		public	int[]	actorsPresentAtStart;
		public	float	timeout;
	}
}
