/*
 * Fixed-capacity ring buffer. Entries start at startIndex and wrap modulo maxSize. Insert silently
 * ignores items when full, and Pop requires a non-empty queue, which callers check with IsEmpty
 * first.
 */
namespace NetLib
{
    // simple Queue that keeps track of size and will not
    // allow modifications if it is full
    internal class Queue<T> where T : class
    {
        int startIndex;

        public T[] array { get; private set; }
        public int numEntries { get; private set; }
        public int maxSize { get; private set; }

        public Queue(int maxSize)
        {
            this.maxSize = maxSize;
            this.array = new T[maxSize];
        }

        public void Insert(T item)
        {
            if (IsFull())
            {
                return;
            }

            // Example: maxSize 4, startIndex 3, two entries; the next slot is (3 + 2) % 4 = 1.
            int index = (this.startIndex + this.numEntries) % this.maxSize;

            this.array[index] = item;
            this.numEntries++;
        }

        public T Pop()
        {
            int index = this.startIndex;

            this.startIndex = (this.startIndex + 1) % this.maxSize;
            this.numEntries--;

            T result = this.array[index];
            // Nulling the slot drops the queue's reference, so the array does not keep a popped
            // item alive.
            this.array[index] = null;

            return result;
        }

        public void Clear()
        {
            this.startIndex = 0;
            this.numEntries = 0;
        }

        public bool IsFull()
        {
            return this.numEntries == this.maxSize;
        }

        public bool IsEmpty()
        {
            return this.numEntries == 0;
        }
    }
}
