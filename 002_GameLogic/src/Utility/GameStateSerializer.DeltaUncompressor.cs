namespace GameLogic.Utility
{
    public partial class GameStateSerializer
    {
        partial class DeltaUncompressor
        {
            /// <summary>
            /// Reads what DeltaCompressor.DeltaCompress32BitField writes: a match bit, then, if
            /// the field changed, its value (a whole value when forced). An unchanged field takes
            /// the baseline value. Returns whether a value was read.
            /// </summary>
            public unsafe bool DeltaCompress32BitField(BitStreamReader stream, DeltaEncodingType deltaEncodingType, int bits, int* fromField, int* toField, bool force)
            {
                byte type = 0;
                stream.SerializeByte(ref type, 1);

                if (type == DeltaCompressorMatch && !force)
                {
                    *toField = *fromField;
                    return false;
                }

                DeltaEncodingType de = force ? DeltaEncodingType.Normal : deltaEncodingType;

                if (force && deltaEncodingType == DeltaEncodingType.Delta)
                    bits = 32;

                switch (de)
                {
                    case DeltaEncodingType.Normal:
                        int value = 0;
                        stream.SerializeInt(ref value, bits);
                        *toField = value;
                        break;

                    case DeltaEncodingType.Delta:
                        DeltaEncodeField(stream, bits, *fromField, toField);
                        break;

                    case DeltaEncodingType.QuantizedFloat:
                        int quantized = 0;
                        stream.SerializeInt(ref quantized, 18);
                        *(float*)toField = UnQuantizeFloat(quantized);
                        break;
                }

                return true;
            }
        }
    }
}
