using System.Collections.Generic;

namespace NetLib
{
    /// <summary>
    /// Hands out pooled messages, each with a data buffer of maxPacketSize bytes. New never returns
    /// null (the pool grows as needed); a message goes back to the pool when its last reference is
    /// released.
    /// </summary>
    public class MessageFactory
    {
        private int maxPacketSize;
        private Stack<Message> pool = new Stack<Message>();

        public MessageFactory(int maxPacketSize)
        {
            this.maxPacketSize = maxPacketSize;
        }

        // returns a message holding one reference
        public Message New()
        {
            Message message = pool.Count > 0 ? pool.Pop() : new Message { data = new byte[maxPacketSize] };
            message.Initialize();
            message.refCount = 1;
            return message;
        }

        public void Acquire(Message message)
        {
            message.refCount++;
        }

        public void Release(Message message)
        {
            message.refCount--;
            if (message.refCount == 0)
            {
                pool.Push(message);
            }
        }
    }
}
