/*
 * Exception carrying a numeric Code, fixed when constructed, alongside its message.
 */
using System;

namespace NetLib
{
    public class NetLibException : Exception
    {   
        public NetLibException(int code, string message): base(message)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }
}
