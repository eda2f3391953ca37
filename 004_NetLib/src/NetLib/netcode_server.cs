/*
 * Holds the value types a server passes around: events tagged with client index, kind and message,
 * and a per-client slot recording connection state.
 */
using System;
using NetCode.IO;

namespace NetLib
{
    public struct NetworkEvent
    {
        public enum Type
        {
            None,
            Connect,
            Receive,
            Disconnect,
            // The names GameServer and the client's RemoteNetworkManager use.
            ClientConnected = Connect,
            ClientData = Receive,
            ClientDisconnected = Disconnect,
            /// <summary>
            /// Payload and ClientData share Receive's value, so a switch cannot list them as
            /// separate cases beside Receive.
            /// </summary>
            Payload = Receive
        }
        public int clientIndex;
        public Type type;
        public Message message;
    }

    public struct ServerClient
    {
        public enum State
        {
            NotConnected,
            Connected
        }
        public State state;
        public int clientIndex;
    }
}
