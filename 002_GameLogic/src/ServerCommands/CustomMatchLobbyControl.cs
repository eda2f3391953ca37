namespace GameLogic.ServerCommands
{
	/// <summary>
	/// A custom match lobby action from a client; the subclasses carry each action's fields.
	/// On the wire: the type, inputID, then the subclass's fields. A reader reads the type first
	/// (SerializeType), creates the control with Create and lets it read the rest.
	/// </summary>
	public class CustomMatchLobbyControl
	{
		public enum Type
		{
			StartSkinSelect,
			StartMatch = StartSkinSelect,
			MovePlayer,
			SetReady,
			AddBot,
			SetLevelActive,
			RemovePlayer,
			AddReservedPlayer
		}

		public Type type;
		public int inputID;

		public CustomMatchLobbyControl(Type type)
		{
			this.type = type;
		}

		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.CustomMatchLobbyControl, this);
		}

		public virtual void Serialize<T>(T bs) where T : GameLogic.Utility.IBitStream
		{
			// A reader has already read the type to create this control.
			if (bs.IsWriting())
			{
				SerializeType(bs, ref type);
			}
			bs.SerializeInt(ref inputID, 32);
		}

		public static void SerializeType<T>(T bs, ref Type type) where T : GameLogic.Utility.IBitStream
		{
			int t = (int)type;
			bs.SerializeInt(ref t, 32);
			type = (Type)t;
		}

		/// <summary>
		/// The control of the given type, or null for an unknown type.
		/// </summary>
		public static CustomMatchLobbyControl Create(Type type)
		{
			switch (type)
			{
				case Type.StartSkinSelect: return new CustomMatchLobbyControl(type);
				case Type.MovePlayer: return new CustomMatchLobbyControlMovePlayer();
				case Type.SetReady: return new CustomMatchLobbyControlSetReady();
				case Type.AddBot: return new CustomMatchLobbyControlAddBot();
				case Type.SetLevelActive: return new CustomMatchLobbyControlSetLevelActive();
				case Type.RemovePlayer: return new CustomMatchLobbyControlRemovePlayer();
				case Type.AddReservedPlayer: return new CustomMatchLobbyControlAddReservedPlayer();
				default: return null;
			}
		}
	}
}
