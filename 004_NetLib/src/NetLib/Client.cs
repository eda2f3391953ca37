/*
 * Connects a client to one server and turns the connection into a stream of connect, receive and
 * disconnect events. Three layers are stacked, and the listener callbacks join them. Outgoing
 * messages go from Connection.GeneratePacket to the Reliable.IO endpoint, then through
 * ReliableTransmitPacket to NetCode, then through NetCodeSendPacket to the Network Next session.
 * Incoming packets arrive at NextPacketReceived, pass to NetCode, and are pulled by ReceivePackets
 * into the endpoint, which hands them to Connection through ReliableProcessPacket. The caller runs
 * Connect, then Service every tick, then drains GetEvent and calls FreeEvent for each event.
 */
using System;
using System.Runtime.InteropServices;
using NetworkNext;
using NetCode.IO;
using Reliable.IO;
using ConnectionState = NetCode.IO.Client.ClientState;

namespace NetLib
{
    public class Client : NetworkNext.Client.Listener, NetCode.IO.Client.Listener, Reliable.IO.Endpoint.Listener
    {
        /// <summary>
        /// Disconnected has the same value as NotConnected, so the two compare equal and a dropped
        /// client looks like one that never connected.
        /// </summary>
        public enum State
        {
            NotConnected,
            Connecting,
            Connected,
            Disconnected = NotConnected
        }

        public ulong protocolId;
        public string clientAddress;
        /// <summary>
        /// Holds the last time passed to the constructor or to Service; Connect uses it as the
        /// starting time for the new Connection.
        /// </summary>
        public double time;

        internal ServerConfig serverConfig;
        internal NetworkNext.Client nextClient;
        internal NetCode.IO.Client client;
        internal Endpoint endpoint;
        internal Connection connection;
        internal DataStream sendDataStream;
        internal DataStream receiveDataStream;
        internal MessageFactory messageFactory;

        public State state { get; private set; }
        public bool isConnected { get { return state == State.Connected; } }
        /// <summary>
        /// Only the Network Next client is created here; the endpoint, the connection and the
        /// NetCode client wait until Connect.
        /// </summary>
        public Client(ServerConfig serverConfig, string clientAddress, ulong protocolId, double time)
        {
            this.serverConfig = serverConfig;
            this.protocolId = protocolId;
            this.clientAddress = clientAddress;
            this.time = time;
            nextClient = new NetworkNext.Client(serverConfig, this);
        }
            
        public void Connect(string serverAddress, Token token, string routeData)
        {
            // create these first because they are used by callbacks
            endpoint = new Endpoint(0, serverConfig.maxPacketSize, Constants.FRAGMENT_ABOVE, 0.0, this);
            messageFactory = new MessageFactory(serverConfig.maxPacketSize);
            connection = new Connection(serverConfig, messageFactory, time);
            sendDataStream = new DataStream(serverConfig.maxPacketSize);
            receiveDataStream = new DataStream(serverConfig.maxPacketSize);

            // A null routeData opens a direct session to serverAddress; otherwise the session
            // follows the given route.
            if (routeData == null)
                nextClient.OpenSessionDirect(serverAddress);
            else
                nextClient.OpenSession(serverAddress, routeData);

            // The NetCode client is created after the session is open and connects with the token;
            // state stays Connecting until GetEvent sees the outcome.
            client = new NetCode.IO.Client(protocolId, clientAddress, time, serverConfig, this);
            client.Connect(token);
            state = State.Connecting;
        }

        /// <summary>
        /// Only asks NetCode to disconnect. The state change, the Disconnect event and the teardown
        /// come from a later GetEvent call.
        /// </summary>
        public void Disconnect()
        {
            if (client != null)
                client.Disconnect();
        }

        /// <summary>
        /// One tick: update the session, update NetCode, send one connection packet, drain incoming
        /// packets, advance the channels and the endpoint, then hand out the acks.
        /// </summary>
        public unsafe void Service(double time)
        {
            this.time = time;

            nextClient.Update();

            if (this.client != null)
            {
                client.Update(time);
                SendPackets();
                ReceivePackets();
                connection.AdvanceTime(time);
                endpoint.Update(time);
                // The endpoint's acks go to every channel so that reliable messages in
                // acknowledged packets are released; the list is then cleared before the next
                // tick.
                int numAcks = 0;
                ushort* acks = endpoint.GetAcks(ref numAcks);
                connection.ProcessAcks(acks, numAcks);
                endpoint.ClearAcks();
            }
        }

        /// <summary>
        /// Messages are dropped without error unless the state is Connected, and that includes
        /// while connecting.
        /// </summary>
        public void SendMessage(int channel, byte[] data, int bitLength)
        {
            if (isConnected)
                connection.SendMessage(channel, data, bitLength);
        }

        /// <summary>
        /// Returns at most one event per call, so the caller loops until it gets false. Received
        /// messages come from the lowest channel first: with one message on channel 0 and two on
        /// channel 2, channel 0's message is returned first.
        /// </summary>
        public bool GetEvent(out NetworkEvent networkEvent)
        {
            networkEvent = new NetworkEvent();

            if (client != null)
            {
                if (state == State.Connecting)
                {
                    if (client.isConnected)
                    {
                        state = State.Connected;
                        networkEvent.type = NetworkEvent.Type.Connect;
                        return true;
                    }
                    else if (client.state <= ConnectionState.Disconnected)
                    {
                        state = State.NotConnected;
                        CloseSession();
                    }
                }
                else if (state != State.NotConnected)
                {
                    if (this.client.isConnected)
                    {
                        // The method returns at the first message it finds, so a busy low channel
                        // is fully drained before a higher channel is looked at.
                        for (int j = 0; j < serverConfig.numChannels; ++j)
                        {
                            Message message = connection.ReceiveMessage(j);
                            if (message != null)
                            {
                                networkEvent.type = NetworkEvent.Type.Receive;
                                networkEvent.clientIndex = 0;
                                networkEvent.message = message;
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // Losing the NetCode connection yields exactly one Disconnect event; after
                        // CloseSession, later calls return false.
                        state = State.NotConnected;
                        networkEvent.type = NetworkEvent.Type.Disconnect;
                        CloseSession();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Must be called for every Receive event to hand the message's reference back to the
        /// factory; other event types hold nothing.
        /// </summary>
        public void FreeEvent(NetworkEvent networkEvent)
        {
            switch (networkEvent.type)
            {
                case NetworkEvent.Type.Receive:
                    this.connection.FreeMessage(networkEvent.message);
                    break;
                default:
                    break;
            }
        }

        public void Destroy()
        {
            CloseSession();

            if (this.nextClient != null)
            {
                this.nextClient.Destroy();
                this.nextClient = null;
            }

            if (client != null)
            {
                client.Destroy();
                client = null;
            }
        }

        public string GetClientInfo()
        {
            return nextClient.GetClientInfo();
        }

        // ------------------------------------------------------------------------

        private void CloseSession()
        {
            if (nextClient != null)
            {
                nextClient.CloseSession();
            }

            if (client != null)
            {
                client.Disconnect();
                client.Destroy();
                client = null;
            }

            if (endpoint != null)
            {
                endpoint.Destroy();
                endpoint = null;
            }

            connection = null;
            sendDataStream = null;
            receiveDataStream = null;

            state = State.NotConnected;
        }

        // Sends next packets to the server from the virtual reliable connection 
        private void SendPackets()
        {
            // The budget covers message payload bits only; with the configured 51200-byte maximum
            // it is 409600 bits.
            int availableBits = serverConfig.maxPacketSize * 8;

            if (isConnected)
            {
                sendDataStream.Clear();

                // The sequence is taken from the endpoint first so that reliable channels record
                // their messages under the same number the endpoint later acks.
                ushort packetSequence = endpoint.NextPacketSequence();

                connection.GeneratePacket(sendDataStream, availableBits, packetSequence);

                // Nothing is sent when no channel had data or serialization failed, because
                // numBytes then stays 0.
                if (sendDataStream.numBytes > 0)
                    endpoint.SendPacket(sendDataStream.data, sendDataStream.numBytes);
            }
        }

        private void ReceivePackets()
        {
            // Pulls every packet NetCode has ready; each is freed once the endpoint has been
            // handed its bytes.
            while (true)
            {
                NetCode.IO.Packet packet = client.ReceivePacket();
                if (!packet.isValid)
                    break;

                endpoint.ReceivePacket(packet.packet, packet.packetBytes);

                client.FreePacket(packet);
            }
        }

        // -------------------------------------------------------------------

        public unsafe void NextPacketReceived(IntPtr client, IntPtr context, byte* packet_data, int packet_bytes)
        {
            // Raw packets from the Network Next session go to NetCode, and ReceivePackets later
            // pulls what NetCode produces from them.
            this.client.ProcessPacket(packet_data, packet_bytes);
        }

        // -------------------------------------------------------------------

        public unsafe void NetCodeSendPacket(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes)
        {
            // Every NetCode output packet leaves through the Network Next session; the address
            // argument is not used.
            nextClient.SendPacket(packet_data, packet_bytes);
        }

        public unsafe int NetCodeReceivePacket(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes)
        {
            // Always reports no data; inbound traffic reaches NetCode through NextPacketReceived
            // instead.
            return 0;
        }

        // -------------------------------------------------------------------

        public unsafe void ReliableTransmitPacket(IntPtr _context, int index, ushort sequence, byte* packet_data, int packet_bytes)
        {
            // Endpoint output is wrapped by NetCode before it reaches the session.
            client.SendPacket(packet_data, packet_bytes);
        }

        public unsafe int ReliableProcessPacket(IntPtr context, int index, ulong sequence, byte* packet_data, int packet_bytes)
        {
            receiveDataStream.Clear();
            // Copies from unmanaged memory into the reusable receive buffer. Marshal.Copy throws
            // if packet_bytes exceeds the buffer's maxPacketSize bytes.
            Marshal.Copy((IntPtr)packet_data, receiveDataStream.data, 0, packet_bytes);
            receiveDataStream.numBytes = packet_bytes;
            connection.ProcessPacket(receiveDataStream);
            return 1;
        }
    }
}
