namespace GameLogic
{
	/// <summary>
	/// A glance between two entities, by their ids, waiting to be processed this frame.
	/// </summary>
	public struct GlanceInfo
	{
		public uint entityAID;
		public uint entityBID;
		public Entity.GlanceType glanceType;
	}
}
