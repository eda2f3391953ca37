/*
 * Reads or writes one input command using the same field order and bit widths in both directions,
 * so a change to one side changes both. When reading, the passed command is filled in place.
 */
using GameLogic.Utility.Extensions;

namespace GameLogic.Utility
{
    public class InputCommandSerializer {
        /// <summary>
        /// Bit width of the mask field, taken from the most significant bit of the constant.
        /// </summary>
        static int maxCommandBits = Extensions.Extensions.FindMostSignificantBit(4194304).index;

			public static void Serialize<T> (T bs, ref ServerCommands.InputCommand command) where T : IBitStream
			{
				// Serializing ints instead of bytes because we need negative values
				bs.SerializeInt (ref command.inputID, 3);
				bs.SerializeInt (ref command.deltaTimeQuantized, 20);

			    bs.SerializeInt(ref command.leftAnalogXQuantized, 8);
			    bs.SerializeInt (ref command.leftAnalogYQuantized, 8);

                bs.SerializeUInt(ref command.clientSimTick, 32);
			    bs.SerializeUInt(ref command.serverSimTick, 32);


                if (bs.IsWriting())
				{
					var maskCopy = command.mask;
					// The mask goes through a local in both directions and is assigned back to the
					// command only when reading.
					bs.SerializeInt (ref maskCopy, maxCommandBits);
					bs.SerializeFloat(ref command.throttle, 32);
				}
				else
				{
					int mask = 0;
					bs.SerializeInt (ref mask, maxCommandBits);
					command.mask = mask;
					bs.SerializeFloat(ref command.throttle, 32);
				}
			}
		}
}
