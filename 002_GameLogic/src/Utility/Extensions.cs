using GameLogic.Math;

namespace GameLogic.Utility.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Bits needed to send the values 0 to end - 1 of an enum whose last member End is never
        /// sent; at least one. For example an End of 4 needs 2 bits and an End of 5 needs 3.
        /// </summary>
        public static int NumberOfBitsRequiredForEnumExcludingEnd(this int end)
        {
            int bits = 1;
            while ((1 << bits) < end)
            {
                bits++;
            }
            return bits;
        }

        /// <summary>
        /// The zero-based index of the highest set bit, e.g. 22 for 4194304; found is false and
        /// index -1 for zero.
        /// </summary>
        public static (bool found, int index) FindMostSignificantBit(int value)
        {
            uint bits = (uint)value;
            int index = -1;
            while (bits != 0)
            {
                bits >>= 1;
                index++;
            }
            return (index >= 0, index);
        }

        public static bool IsNullOrWhitespace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }

    public static class BitStreamExtensions
    {
        /// <summary>
        /// x then y, as 32-bit floats.
        /// </summary>
        public static bool SerializeVector2(this IBitStream stream, ref Vector2 value)
        {
            return stream.SerializeFloat(ref value.x, 32) && stream.SerializeFloat(ref value.y, 32);
        }
    }
}
