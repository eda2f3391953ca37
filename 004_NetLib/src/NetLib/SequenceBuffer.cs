namespace NetLib
{
    /// <summary>
    /// Comparisons of 16-bit sequence numbers that wrap around: a sequence is newer than another
    /// when it is less than half the range ahead of it, so 0 is newer than 65535.
    /// </summary>
    public static class Sequence
    {
        public static bool GreaterThan(ushort s1, ushort s2)
        {
            return s1 != s2 && (ushort)(s1 - s2) < 32768;
        }

        public static bool LessThan(ushort s1, ushort s2)
        {
            return GreaterThan(s2, s1);
        }
    }

    /// <summary>
    /// Entries kept by 16-bit sequence number, in slot sequence % size. The slot count is rounded
    /// up to a power of two, so that it divides 65536 and neighbouring sequences keep distinct slots
    /// when the numbers wrap. Entries are reused: Insert hands back the slot's old object.
    /// </summary>
    public class SequenceBuffer<T> where T : class, new()
    {
        private const uint Empty = 0xFFFFFFFF;

        public int size { get; private set; }
        private ushort sequence;
        private uint[] entrySequences;
        private T[] entries;

        public SequenceBuffer(int size)
        {
            this.size = 1;
            while (this.size < size)
            {
                this.size *= 2;
            }
            entrySequences = new uint[this.size];
            entries = new T[this.size];
            for (int i = 0; i < this.size; ++i)
            {
                entries[i] = new T();
            }
            Reset();
        }

        public void Reset()
        {
            sequence = 0;
            for (int i = 0; i < size; ++i)
            {
                entrySequences[i] = Empty;
            }
        }

        // the newest inserted sequence + 1
        public ushort GetSequence()
        {
            return sequence;
        }

        // returns null when the sequence is too old to be kept; slots skipped by a jump ahead are emptied
        public T Insert(ushort sequence)
        {
            if (Sequence.LessThan(sequence, (ushort)(this.sequence - size)))
            {
                return null;
            }

            if (Sequence.GreaterThan((ushort)(sequence + 1), this.sequence))
            {
                int skipped = (ushort)(sequence - this.sequence);
                for (int i = 0; i < skipped && i < size; ++i)
                {
                    entrySequences[(ushort)(this.sequence + i) % size] = Empty;
                }
                this.sequence = (ushort)(sequence + 1);
            }

            int index = sequence % size;
            entrySequences[index] = sequence;
            return entries[index];
        }

        public void Remove(ushort sequence)
        {
            int index = sequence % size;
            if (entrySequences[index] == sequence)
            {
                entrySequences[index] = Empty;
            }
        }

        // true when the slot for this sequence holds nothing
        public bool Available(ushort sequence)
        {
            return entrySequences[sequence % size] == Empty;
        }

        public T Find(ushort sequence)
        {
            int index = sequence % size;
            return entrySequences[index] == sequence ? entries[index] : null;
        }

        // null for an empty slot
        public T GetAtIndex(int index)
        {
            return entrySequences[index] != Empty ? entries[index] : null;
        }
    }
}
