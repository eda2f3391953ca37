using GameLogic.ServerCommands;

namespace GameLogic
{
	/// <summary>
	/// The input one player entity thinks with for one tick: this tick's and the previous tick's
	/// command, and whether the entity's children are simulated too.
	/// </summary>
	public struct ClientInputFrame
	{
		public InputCommand currentInputCommand;
		public InputCommand lastInputCommand;
		public bool simulateChildren;
	}
}
