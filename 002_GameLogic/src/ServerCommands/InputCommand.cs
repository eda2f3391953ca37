using GameLogic.Math;

namespace GameLogic.ServerCommands
{
	/// <summary>
	/// One tick of one local player's input. Delta time and the analog stick are kept quantized,
	/// as InputCommandSerializer sends them, so the sender's prediction and the server read the
	/// same values. The buttons are bits of mask; InputCommandSerializer sends the lowest 22.
	/// </summary>
	public struct InputCommand
	{
		/// <summary>
		/// The button bits of mask.
		/// </summary>
		public static class Flag
		{
			public const int Action = 1;
			public const int Left = 2;
			public const int Right = 4;
			public const int Interact_1 = 8;
			public const int Interact_2 = 16;
			public const int Down = 32;
			public const int LeftBumper = 64;
			public const int RightBumper = 128;
			public const int AlertOrEmote = 256;
			public const int Morph = 512;
			public const int SecondaryAction = 1024;
			public const int QuaternaryAction = 262144;
		}

		/// <summary>
		/// The runner's berry buttons, also bits of mask.
		/// </summary>
		public static class Action
		{
			public const int ThrowBerry = 2048;
			public const int GiveBerryHotkey = 4096;
			public const int DropBerryHotkey = 8192;
		}

		// 20 bits of delta time in steps of 10 microseconds (at most about 10 seconds).
		const float DeltaTimeStep = 0.00001f;
		const int MaxDeltaTimeQuantized = (1 << 20) - 1;
		// Each stick axis goes as one signed byte, -127 to 127.
		const float AnalogSteps = 127f;

		public int inputID;
		public int deltaTimeQuantized;
		public int leftAnalogXQuantized;
		public int leftAnalogYQuantized;
		public uint clientSimTick;
		public uint serverSimTick;
		public int mask;
		public float throttle;

		public float deltaTime
		{
			get { return deltaTimeQuantized * DeltaTimeStep; }
			set { deltaTimeQuantized = Mathf.Clamp(0, (int)System.Math.Round(value / DeltaTimeStep), MaxDeltaTimeQuantized); }
		}

		public float leftAnalogX
		{
			get { return UnquantizeAnalog(leftAnalogXQuantized); }
			set { leftAnalogXQuantized = QuantizeAnalog(value); }
		}

		public float leftAnalogY
		{
			get { return UnquantizeAnalog(leftAnalogYQuantized); }
			set { leftAnalogYQuantized = QuantizeAnalog(value); }
		}

		public Vector2 leftAnalogVector
		{
			get { return new Vector2(leftAnalogX, leftAnalogY); }
		}

		public bool action { get { return IsSet(Flag.Action); } set { Set(Flag.Action, value); } }
		public bool left { get { return IsSet(Flag.Left); } set { Set(Flag.Left, value); } }
		public bool right { get { return IsSet(Flag.Right); } set { Set(Flag.Right, value); } }
		public bool down { get { return IsSet(Flag.Down); } set { Set(Flag.Down, value); } }
		public bool secondaryAction { get { return IsSet(Flag.SecondaryAction); } set { Set(Flag.SecondaryAction, value); } }
		public bool quaternaryAction { get { return IsSet(Flag.QuaternaryAction); } set { Set(Flag.QuaternaryAction, value); } }
		public bool alertOrEmote { get { return IsSet(Flag.AlertOrEmote); } set { Set(Flag.AlertOrEmote, value); } }

		/// <summary>
		/// A command that was never stamped with a tick, such as the default one returned when no
		/// command is stored, is not valid.
		/// </summary>
		public bool IsValid()
		{
			return clientSimTick != 0;
		}

		public static bool ButtonPressed(int flag, InputCommand current, InputCommand last)
		{
			return current.IsSet(flag) && !last.IsSet(flag);
		}

		public static bool ButtonReleased(int flag, InputCommand current, InputCommand last)
		{
			return !current.IsSet(flag) && last.IsSet(flag);
		}

		bool IsSet(int flag)
		{
			return (mask & flag) != 0;
		}

		void Set(int flag, bool value)
		{
			mask = value ? mask | flag : mask & ~flag;
		}

		// Kept in 0..255 (the byte of the signed value) so a value read back from the wire equals
		// the one written.
		static int QuantizeAnalog(float value)
		{
			return (int)System.Math.Round(Mathf.Clamp(-1f, value, 1f) * AnalogSteps) & 0xFF;
		}

		static float UnquantizeAnalog(int quantized)
		{
			return (sbyte)quantized / AnalogSteps;
		}
	}
}
