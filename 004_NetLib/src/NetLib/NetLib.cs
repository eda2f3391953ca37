using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using GameLogic.Interfaces;
namespace NetLib
{
	/// <summary>
	/// Entry point: it sets the logger, falling back to a console logger when none is given, then
	/// initialises the native libraries.
	/// </summary>
	public static class Context
	{
		/// <summary>
		/// Initialize network system
		/// Pass a ILogger to control how logging is handled
		/// </summary>
		/// <param name="logger">Custom network logger</param>
		/// <returns></returns>
		public static bool Initialize(ILogger logger = null)
		{
			if(logger == null)
			{
				Logger.logger = new ConsoleLogger();
			}
			else
			{
				Logger.logger = logger;
			}
			return NetCode.IO.Library.Init();
		}

		public static void DeInitialize()
		{
			NetCode.IO.Library.DeInit();
		}
	}

	/// <summary>
	/// Connects three layers: Network Next carries UDP, netcode authenticates clients and holds
	/// their slots, and reliable endpoints sequence and ack each slot's packets.
	/// </summary>
	public unsafe class Server : NetCode.IO.Server.Listener, Reliable.IO.Endpoint.Listener, NetworkNext.Server.Listener
	{
		public ServerConfig serverConfig;
		public string serverAddress;
		public uint port;
		public UInt64 protocolId;
		public double time;
		public Byte[] privateKey;

		internal ServerClient[] clients;
		internal Connection[] connections;
		internal NetworkNext.Server nextServer = null;
		internal NetCode.IO.Server netcodeServer = null;
		internal Reliable.IO.Endpoint[] endpoints = null;

		internal DataStream sendDataStream = null;
		internal DataStream receiveDataStream = null;
		internal MessageFactory messageFactory = null;

		public Server(ServerConfig serverConfig, string serverAddress, uint port, UInt64 protocolId, Byte[] privateKey, double time)
		{
			this.serverConfig = serverConfig;
			this.serverAddress = serverAddress;
			this.port = port;
			this.protocolId = protocolId;
			this.privateKey = privateKey;
			this.time = time;
		}

		public Server(ServerConfig serverConfig, string serverAddress, uint port, UInt64 protocolId, Byte[] privateKey)
			: this(serverConfig, serverAddress, port, protocolId, privateKey, 0.0)
		{
		}

		void CreateInternal()
		{
			// One client record, connection and endpoint per slot, indexed by client index from 0
			// to maxClientCount - 1.
			clients = new ServerClient[serverConfig.maxClientCount];
			connections = new Connection[serverConfig.maxClientCount];
			endpoints = new Reliable.IO.Endpoint[serverConfig.maxClientCount];
			messageFactory = new MessageFactory(serverConfig.maxPacketSize);

			for (int i = 0; i < serverConfig.maxClientCount; ++i)
			{
				clients[i].clientIndex = i;
				// The endpoint index equals the slot, and it comes back as index in the Reliable
				// callbacks.
				endpoints[i] = new Reliable.IO.Endpoint(i, serverConfig.maxPacketSize, 1000, 0.0, this);
				connections[i] = new Connection(serverConfig, messageFactory, time);
			}

			sendDataStream = new DataStream(serverConfig.maxPacketSize);
			receiveDataStream = new DataStream(serverConfig.maxPacketSize);

			var publicAddress = serverAddress + ":" + port;
			nextServer = new NetworkNext.Server(publicAddress, serverConfig, this);
			
			// This address is only for internal use
			var internalAddress = "127.0.0.1:40000";
			netcodeServer = new NetCode.IO.Server(protocolId, privateKey, internalAddress, time, this);
		}

		public void Start()
		{
			// Stop first, so a restart releases the previous native objects before new ones are
			// created.
			Stop();
			CreateInternal();
			netcodeServer.Start(serverConfig.maxClientCount);
		}

		public void Service(double time)
		{
			// Update the time
			this.time = time;

			// Update IO for server
			nextServer.Update();

			// Update IO for NetCode clients
			netcodeServer.Update(time);

			// Send and receive packets first
			SendPackets();
			// Packets are sent before receiving, then each connection advances, and acks are read
			// from the endpoint.
			ReceivePackets();

			// Update the times in the endpoints and let them know the current time
			for (int i = 0; i < serverConfig.maxClientCount; ++i)
			{
				var connection = connections[i];
				var endpoint = endpoints[i];
				// Advance time for connection and let it know endpoints scheduel to retransmit old data
				connection.AdvanceTime(time);
				// Update endpoint so it can process the packets that were scheduled in the previous connection call
				endpoint.Update(time);

				// now process ACKs from the endpoint
				int numAcks = 0;
				var acks = endpoint.GetAcks(ref numAcks);

				// The acks must be handed to the connection before ClearAcks, because the pointer
				// refers to the endpoint's ack buffer.
				connection.ProcessAcks(acks, numAcks);
				endpoint.ClearAcks();
			}
		}

		/// <summary>
		/// Retrives the next event in the network queue.
		/// </summary>
		/// <param name="networkEvent">Returned network event</param>
		/// <returns>True if there was an event</returns>
		public bool GetEvent(out NetworkEvent networkEvent)
		{
			// Only one event is returned per call, so callers loop until it returns false; a
			// connect or disconnect comes before any message on that slot.
			networkEvent = new NetworkEvent();
			for (int i = 0; i < serverConfig.maxClientCount; ++i)
			{
				ServerClient client = clients[i];
				if (netcodeServer.ClientConnected(i))
				{
					if (client.state == ServerClient.State.NotConnected)
					{
						// Client became connected.
						ClientConnected(i);
						networkEvent.type = NetworkEvent.Type.Connect;
						networkEvent.clientIndex = i;

						// queue an event and return
						return true;
					}

					// Lower channel indices are drained first.
					for (int channelIndex = 0; channelIndex < serverConfig.numChannels; ++channelIndex)
					{
						Message message = connections[i].ReceiveMessage(channelIndex);
						if (message != null)
						{
							// Return the first message in a client channel
							networkEvent.type = NetworkEvent.Type.Receive;
							networkEvent.clientIndex = i;
							networkEvent.message = message;

							// Queue an event and return
							return true;
						}
					}
				}
				else if (client.state == ServerClient.State.Connected)
				{
					// Client disconnected
					ClientDisconnected(i);
					networkEvent.type = NetworkEvent.Type.Disconnect;
					networkEvent.clientIndex = i;

					// Queue an event and return
					return true;
				}
			}

			// No network event found
			return false;
		}

		/// <summary>
		/// Frees a message.
		/// </summary>
		/// <param name="clientIndex">The clientIndex the message was received from.</param>
		/// <param name="message">The message to free.</param>
		public void FreeMessage(int clientIndex, Message message)
		{
			// Give the message back to the connection
			connections[clientIndex].FreeMessage(message);
		}

		/// <summary>
		/// Frees a network event.
		/// </summary>
		/// <param name="networkEvent">Event to free.</param>
		public void FreeEvent(NetworkEvent networkEvent)
		{
			// Free the referenced message if appropriate
			switch(networkEvent.type)
			{
				// Only Receive events own a message that must be returned to its connection.
				case NetworkEvent.Type.Receive:
					FreeMessage(networkEvent.clientIndex, networkEvent.message);
					break;
			}
		}

		public void Stop()
		{
			if (netcodeServer != null)
			{
				netcodeServer.Stop();
				netcodeServer.Destroy();
				netcodeServer = null;
			}
			if (nextServer != null)
			{
				nextServer.Destroy();
				nextServer = null;
			}
			clients = null;
			connections = null;

			if (endpoints != null)
			{
				// Each endpoint is destroyed so its native memory and GCHandle are released.
				foreach (var endpoint in endpoints)
				{
					endpoint.Destroy();
				}
				endpoints = null;
			}

			sendDataStream = null;
			receiveDataStream = null;
		}

		public void SendMessage(int clientIndex, int channel, byte[] data, int bitLength)
		{
			if (clientIndex < 0 || clientIndex >= serverConfig.maxClientCount)
				throw new ArgumentOutOfRangeException("clientIndex must be >= 0 and < maxClientCount");

			// Messages for clients that are not connected are silently dropped.
			if (IsClientConnected(clientIndex))
			{
				connections[clientIndex].SendMessage(channel, data, bitLength);
			}
		}

		public void DisconnectClient(int clientIndex)
		{
			if (clientIndex < 0 || clientIndex >= serverConfig.maxClientCount)
				throw new ArgumentOutOfRangeException("clientIndex must be >= 0 and < maxClientCount");

			// Local slot state is reset right away, so GetEvent will not report a Disconnect for
			// this slot.
			netcodeServer.DisconnectClient(clientIndex);
			ClientDisconnected(clientIndex);
		}

		public bool IsClientConnected(int clientIndex)
		{
			if (clientIndex < 0 || clientIndex >= serverConfig.maxClientCount)
				throw new ArgumentOutOfRangeException("clientIndex must be >= 0 and < maxClientCount");

			// Both flags must agree: the local state is set to Connected only after GetEvent
			// reports the Connect.
			return clients[clientIndex].state == ServerClient.State.Connected && netcodeServer.ClientConnected(clientIndex);
		}

		public float ClientRoundTripTime(int clientIndex)
		{
			if (clientIndex < 0 || clientIndex >= serverConfig.maxClientCount)
				throw new ArgumentOutOfRangeException("clientIndex must be >= 0 and < maxClientCount");

			float rtt = 0.0f;
			if (IsClientConnected(clientIndex))
				rtt = endpoints[clientIndex].RoundTripTime();

			return rtt;
		}

		void SendPackets()
		{
			// The bit budget for one packet, e.g. a maxPacketSize of 1200 gives 9600 bits.
			var packetBits = serverConfig.maxPacketSize * 8;
			for (int i = 0; i < serverConfig.maxClientCount; ++i)
			{
				if (IsClientConnected(i))
				{
					sendDataStream.Clear();
					// The endpoint's next sequence is taken so the connection can tag messages
					// with the packet that will carry them.
					var sequence = endpoints[i].NextPacketSequence();
					connections[i].GeneratePacket(sendDataStream, packetBits, sequence);
					if (sendDataStream.numBytes > 0)
					{
						endpoints[i].SendPacket(sendDataStream.data, sendDataStream.numBytes);
					}
				}
			}
		}

		void ReceivePackets()
		{
			for (int i = 0; i < serverConfig.maxClientCount; ++i)
			{
				if (IsClientConnected(i))
				{
					// Drains every queued netcode packet for this slot; each one is freed after it
					// has been copied.
					while(true)
					{
						var packet = netcodeServer.ReceivePacket(i);
						if (!packet.isValid)
							break;

						// Pass this packet to the endpoint to process and figure out what reliable packets are in it
						endpoints[i].ReceivePacket(packet.GetBytes(), packet.packetBytes);
						// Must free the packet since we are done with it
						netcodeServer.FreePacket(packet);
					}
				}
			}
		}

		void ClientConnected(int clientIndex)
		{
			clients[clientIndex].state = ServerClient.State.Connected;
		}

		void ClientDisconnected(int clientIndex)
		{
			clients[clientIndex].state = ServerClient.State.NotConnected;

			// Make sure to reset so the slot can be used for other clients
			connections[clientIndex].Reset();
			endpoints[clientIndex].Reset();
		}

		/// <summary>
		/// Network Next delivers raw datagrams, and netcode decrypts them and maps them to a client
		/// slot.
		/// </summary>
		public void NextPacketReceived(System.IntPtr server, System.IntPtr context, ulong session_id, System.IntPtr address, byte* packet_data, int packet_bytes)
		{
			netcodeServer.ProcessPacket(address, packet_data, packet_bytes);
		}

		public void NetCodeSendPacket(System.IntPtr context, System.IntPtr address, byte* packet_data, int packet_bytes)
		{
			nextServer.SendPacketToAddress(address, packet_data, packet_bytes);
		}

		public int NetCodeReceivePacket(System.IntPtr context, System.IntPtr address, byte* packet_data, int packet_bytes)
		{
			// Returning 0 makes the receive override report no packet; inbound data arrives only
			// through NextPacketReceived.
			return 0;
		}

		public void ReliableTransmitPacket(System.IntPtr context, int index, ushort sequence, byte* packet_data, int packet_bytes)
		{
			netcodeServer.SendPacket(index, packet_data, packet_bytes);
		}

		public int ReliableProcessPacket(System.IntPtr context, int index, ulong sequence, byte* packet_data, int packet_bytes)
		{
			// Clear the buffer
			receiveDataStream.Clear();
			// Assumes packet_bytes does not exceed the stream buffer, which is sized to
			// maxPacketSize.
			Marshal.Copy((IntPtr)packet_data, receiveDataStream.data, 0, packet_bytes);
			receiveDataStream.numBytes = packet_bytes;

			if (!connections[index].ProcessPacket(receiveDataStream))
			{
				// If something failed while processing on that stream its now corrupt and we cant recover so disconnect the client
				DisconnectClient(index);
			}

			// 1 is always returned, even after a disconnect, so the endpoint acks the packet.
			return 1;
		}
	}

	public class ServerConfig
	{
		public int maxClientCount;
		public int maxPacketSize;
		public int numChannels;
		public int connectionTimeout;
        public Byte[] nextServerPublicKey;
        public Byte[] nextServerPrivateKey;
		public Byte[] netcodePrivateKey;
		public ChannelConfig[] channelConfigs;

		public ServerConfig()
		{
			// Ten channel configs are always allocated; numChannels decides how many GetEvent
			// reads.
			channelConfigs = new ChannelConfig[10];
			connectionTimeout = 15;
			for(int i=0; i<10; ++i)
			{
				channelConfigs[i] = new ChannelConfig();
			}
		}
	}

	public class ChannelConfig
	{
		public ChannelType channelType;
		public int maxMessageQueue = 100;
		public float messageResendTime = 0.1f;
		public int sentPacketBufferSize = 1024;
	}
}
