using AOT;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace NetCode.IO
{
	/// <summary>
	/// Process-wide setup for netcode, reliable and Network Next; the flag makes repeated Init and
	/// DeInit calls no-ops.
	/// </summary>
	internal static class Library
	{
		static bool isInitialized_ = false;
		public static bool isInitialized { get { return isInitialized_; } }

		/// <summary>
		/// The delegates are held in static fields so they stay reachable for as long as native
		/// code may call them.
		/// </summary>
		static Native.netcode_printf_function netcodePrintFDelegate = new NetCode.IO.Native.netcode_printf_function(NetCode_Printf);
		static Reliable.IO.Native.reliable_printf_function reliablePrintFDelegate = new Reliable.IO.Native.reliable_printf_function(Reliable_Printf);
		static NetworkNext.Native.next_print_function nextPrintFDelegate = new NetworkNext.Native.next_print_function(Next_Printf);

		/// <summary>
		/// Init library.
		/// </summary>
		public static bool Init()
		{
			if (!isInitialized_)
			{
				// netcode and reliable report success with a nonzero return, while next_init
				// reports success with 0, hence the opposite checks.
				if (Native.netcode_init() == 0)
				{
					// An early return leaves isInitialized_ false even when an earlier library has
					// already initialised.
					return false;
				}
				if (Reliable.IO.Native.reliable_init() == 0)
				{
					return false;
				}
				if (NetworkNext.Native.next_init("udp.v2.networknext.com") != 0)
				{
					return false;
				}
				// Logging is set up only after all three libraries initialised.
				Native.netcode_log_level(0);
				Native.netcode_set_printf_function(netcodePrintFDelegate);
				Reliable.IO.Native.reliable_log_level(0);
				NetworkNext.Native.next_set_log_level(0);
				isInitialized_ = true;
			}
			return true;
		}

		/// <summary>
		/// Deinit library.
		/// </summary>
		public static void DeInit()
		{
			// Libraries are terminated in the order they were initialised.
			if (isInitialized_)
			{
				Native.netcode_term();
				Reliable.IO.Native.reliable_term();
				NetworkNext.Native.next_term();
				isInitialized_ = false;
			}
		}

		/// <summary>
		/// Internal printf function used by the NetCode
		/// </summary>
		/// <param name="message"></param>
		[AOT.MonoPInvokeCallback(typeof(Native.netcode_printf_function))]
		public static void NetCode_Printf(string message)
		{
		}

		[AOT.MonoPInvokeCallback(typeof(Reliable.IO.Native.reliable_printf_function))]
		public static void Reliable_Printf(string message)
		{
		}

		[AOT.MonoPInvokeCallback(typeof(NetworkNext.Native.next_print_function))]
		public static void Next_Printf(int level, string message)
		{
		}
	}

	public unsafe partial class Client
	{
		/// <summary>
		/// Negative values are failure states, 0 is disconnected, and positive values are the
		/// connect stages up to Connected.
		/// </summary>
		public enum ClientState
		{
			ConnectTokenExpired = -6,
			InvalidConnectToken = -5,
			ConnectionTimedOut = -4,
			ConnectionResponseTimedOut = -3,
			ConnectionRequestTimedOut = -2,
			ConnectionDenied = -1,
			Disconnected = 0,
			SendingConnectionRequest = 1,
			SendingConnectionResponse = 2,
			Connected = 3
		}

		/// <summary>
		/// Interface for client callbacks
		/// </summary>
		public interface Listener
		{
			void NetCodeSendPacket(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes);
			int NetCodeReceivePacket(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes);
		}

		/// <summary>
		/// Set to null by Destroy, so later calls that check CheckCreated fail rather than use a
		/// freed pointer.
		/// </summary>
		Native.netcode_client* client_ = null;
		Native.netcode_client_config clientConfig = new NetCode.IO.Native.netcode_client_config();
		GCHandle gcHandle;
		Listener listener;

		/// <summary>
		/// Creates the native client with send and receive overridden by the listener. The
		/// delegates live in clientConfig, so they stay referenced as long as this object.
		/// </summary>
		public Client(ulong protocolId, string address, double time, NetLib.ServerConfig serverConfig, Listener listener)
		{
			this.listener = listener;
			this.gcHandle = GCHandle.Alloc(this);
			Native.netcode_default_client_config(ref clientConfig);
			clientConfig.callback_context = (IntPtr)gcHandle;
			clientConfig.override_send_and_receive = 1;
			clientConfig.send_packet_override = new Native.netcode_client_config.send_packet_override_(NetCodeSendPacket);
			clientConfig.receive_packet_override = new Native.netcode_client_config.receive_packet_override_(NetCodeReceivePacket);
			client_ = Native.netcode_client_create(address, ref clientConfig, time);
			if (client_ == null)
			{
				gcHandle.Free();
				throw new NetLib.NetLibException(0, "Could not create netcode client on " + address);
			}
		}

		void CheckCreated()
		{
			if (client_ == null)
			{
				throw new NetLib.NetLibException(0, "Client not created");
			}
		}

		/// <summary>
		/// Gets the current state of the client.
		/// </summary>
		public ClientState state { get { CheckCreated(); return (ClientState)Native.netcode_client_state(client_); } }

		/// <summary>
		/// Gets whether the client has connected.
		/// </summary>
		public bool isConnected { get { return state == ClientState.Connected; } }

		/// <summary>
		/// Destroy the client.
		/// </summary>
		public void Destroy()
		{
			CheckCreated();
			Native.netcode_client_destroy(client_);
			client_ = null;
			gcHandle.Free();
			listener = null;
		}

		/// <summary>
		/// Connect a client using a connect token.
		/// </summary>
		/// <param name="connectToken">A connect token.</param>
		public void Connect(Token connectToken)
		{
			CheckCreated();
			Native.netcode_client_connect(client_, connectToken.TokenBytes);
		}

		/// <summary>
		/// Disconnect the client.
		/// </summary>
		public void Disconnect()
		{
			CheckCreated();
			Native.netcode_client_disconnect(client_);
		}

		/// <summary>
		/// Update the client.
		/// </summary>
		/// <param name="time">Current time.</param>
		public void Update(double time)
		{
			CheckCreated();
			Native.netcode_client_update(client_, time);
		}

		/// <summary>
		/// Provide a packet to the client to process.
		/// </summary>
		/// <param name="packetData">Packet data.</param>
		/// <param name="size">Size of the packet data.</param>
		public void ProcessPacket(byte* packetData, int size)
		{
			// Packets are always processed as if they came from the server address the native
			// client already holds.
			Native.netcode_client_process_packet(client_,Native.netcode_client_server_address(client_), packetData, size);
		}

		/// <summary>
		/// Send a packet to the server.
		/// </summary>
		/// <param name="packetData">Packet data.</param>
		/// <param name="size">Size of the packet data.</param>
		public void SendPacket(byte[] packetData, int size)
		{
			CheckCreated();
			Native.netcode_client_send_packet(client_, packetData, size);
		}

		/// <summary>
		/// Send a packet to the server.
		/// </summary>
		/// <param name="packetData">Packet data.</param>
		/// <param name="size">Size of the packet data.</param>
		public void SendPacket(byte* packetData, int size)
		{
			CheckCreated();
			Native.netcode_client_send_packet(client_, packetData, size);
		}

		/// <summary>
		/// Receive a packet from the client.
		/// </summary>
		/// <returns>Data and size of packet received.</returns>
		public Packet ReceivePacket()
		{
			CheckCreated();
			int packetBytes = 0;
			UInt64 sequenceNum = 0;
			// The native call returns zero when no packet is queued; the returned Packet is then
			// invalid and must not be freed.
			IntPtr packet = Native.netcode_client_receive_packet(client_, ref packetBytes, ref sequenceNum);
			return new Packet(packet, packetBytes, sequenceNum);
		}

		/// <summary>
		/// Free a received packet once we are done with it.
		/// </summary>
		/// <param name="packet">The packet buffer.</param>
		public void FreePacket(Packet packet)
		{
			CheckCreated();
			// Freeing a zero pointer is rejected before it reaches native code.
			if (!packet.isValid)
			{
				throw new ArgumentException("Trying to free invalid packet");
			}
			Native.netcode_client_free_packet(client_,packet.packet);
		}

		/// <summary>
		/// The context is the GCHandle of the owning Client, which routes outgoing netcode packets
		/// to the listener.
		/// </summary>
		[AOT.MonoPInvokeCallback(typeof(Native.netcode_client_config.send_packet_override_))]
		public static void NetCodeSendPacket(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes)
		{
			((Client)((GCHandle)context).Target).listener.NetCodeSendPacket(context, address, packet_data, packet_bytes);
		}

		[AOT.MonoPInvokeCallback(typeof(Native.netcode_client_config.receive_packet_override_))]
		public static int NetCodeReceivePacket(System.IntPtr context, System.IntPtr address, byte* packet_data, int packet_bytes)
		{
			// Returns the listener's result for the receive override.
			return ((Client)(((GCHandle)context).Target)).listener.NetCodeReceivePacket(context, address, packet_data, packet_bytes);
		}
	}

	public unsafe partial class Server
	{
		/// <summary>
		/// Interface for server callbacks
		/// </summary>
		public interface Listener
		{
			void NetCodeSendPacket(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes);
			int NetCodeReceivePacket(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes);
		}

		/// <summary>
		/// Native netcode server pointer; like the client, Destroy sets it to null.
		/// </summary>
		Native.netcode_server* server_ = null;
		Native.netcode_server_config serverConfig = new NetCode.IO.Native.netcode_server_config();
		GCHandle gcHandle;
		Listener listener;

		/// <summary>
		/// Creates the native server at address (the one connect tokens name) with send and receive
		/// overridden by the listener; the delegates live in serverConfig.
		/// </summary>
		public Server(ulong protocolId, byte[] privateKey, string address, double time, Listener listener)
		{
			this.listener = listener;
			this.gcHandle = GCHandle.Alloc(this);
			Native.netcode_default_server_config(ref serverConfig);
			serverConfig.protocol_id = protocolId;
			fixed (byte* key = serverConfig.private_key)
			{
				Marshal.Copy(privateKey, 0, (IntPtr)key, Native.NETCODE_KEY_BYTES);
			}
			serverConfig.callback_context = (IntPtr)gcHandle;
			serverConfig.override_send_and_receive = 1;
			serverConfig.send_packet_override = new Native.netcode_server_config.send_packet_override_(NetCodeSendPacket);
			serverConfig.receive_packet_override = new Native.netcode_server_config.receive_packet_override_(NetCodeReceivePacket);
			server_ = Native.netcode_server_create(address, ref serverConfig, time);
			if (server_ == null)
			{
				gcHandle.Free();
				throw new NetLib.NetLibException(0, "Could not create netcode server on " + address);
			}
		}

		void CheckCreated()
		{
			if (server_ == null)
			{
				throw new NetLib.NetLibException(0, "Server not created");
			}
		}

		/// <summary>
		/// Set the server running with the root listener passed in.
		/// </summary>
		/// <param name="maxPeerCount">Maximum clients count.</param>
		public void Start(int maxPeerCount)
		{
			CheckCreated();
			// maxPeerCount sets the number of client slots that the index-based calls below
			// address.
			Native.netcode_server_start(server_,maxPeerCount);
		}

		/// <summary>
		/// Service the server.
		/// </summary>
		/// <param name="time">Current time.</param>
		public void Update(double time)
		{
			CheckCreated();
			Native.netcode_server_update(server_, time);
		}

		/// <summary>
		/// Send a packet to the client.
		/// </summary>
		/// <param name="clientIndex">The index of the client for which we want to send a packet.</param>
		/// <param name="packetData">Packet data.</param>
		/// <param name="size">Number of bytes in the packet.</param>
		public void SendPacket(int clientIndex, byte[] packetData, int size)
		{
			CheckCreated();
			Native.netcode_server_send_packet(server_, clientIndex, packetData, size);
		}

		/// <summary>
		/// Send a packet to the client.
		/// </summary>
		/// <param name="clientIndex">The index of the client for which we want to send a packet.</param>
		/// <param name="packetData">Packet data.</param>
		/// <param name="size">Number of bytes in the packet.</param>
		public void SendPacket(int clientIndex, byte* packetData, int size)
		{
			CheckCreated();
			Native.netcode_server_send_packet(server_, clientIndex, packetData, size);
		}

		/// <summary>
		/// Receive a packet from the client.
		/// </summary>
		/// <param name="clientIndex">The index of the client for which we want to receive a packet.</param>
		public Packet ReceivePacket(int clientIndex)
		{
			CheckCreated();
			int packetBytes = 0;
			UInt64 sequenceNum = 0;
			// Returns an invalid Packet when the slot has nothing queued, which is how callers
			// know to stop draining.
			IntPtr packet = Native.netcode_server_receive_packet(server_, clientIndex, ref packetBytes, ref sequenceNum);
			return new Packet(packet, packetBytes, sequenceNum);
		}

		/// <summary>
		/// Provide a packet to the server and decode its access packet buffer
		/// </summary>
		/// <param name="from">The sender endpoint.</param>
		/// <param name="packetData">Packet data.</param>
		/// <param name="size">Size of the packet data.</param>
		public void ProcessPacket(IntPtr from, byte* packetData, int size)
		{
			CheckCreated();
			// Feeds a datagram from another transport into netcode, with from as the sender
			// address.
			Native.netcode_server_process_packet(server_, from, packetData, size);
		}

		/// <summary>
		/// Free a received packet once we are done with it.
		/// </summary>
		/// <param name="packet">The packet buffer.</param>
		public void FreePacket(Packet packet)
		{
			CheckCreated();
			if (!packet.isValid)
			{
				throw new ArgumentException("Trying to free invalid packet");
			}
			Native.netcode_server_free_packet(server_,packet.packet);
		}

		/// <summary>
		/// Disconnect a client.
		/// </summary>
		/// <param name="clientIndex">The index of the client we want to disconnect.</param>
		public void DisconnectClient(int clientIndex)
		{
			CheckCreated();
			Native.netcode_server_disconnect_client(server_, clientIndex);
		}

		/// <summary>
		/// Returns true if a client is currently connected
		/// </summary>
		/// <param name="clientIndex">Slot number</param>
		/// <returns></returns>
		public bool ClientConnected(int clientIndex)
		{
			CheckCreated();
			return Native.netcode_server_client_connected(server_, clientIndex) != 0;
		}

		/// <summary>
		/// Put the server out of running state.
		/// </summary>
		public void Stop()
		{
			CheckCreated();
			Native.netcode_server_stop(server_);
		}

		/// <summary>
		/// Destroy the server.
		/// </summary>
		public void Destroy()
		{
			// The native server is destroyed before the handle is freed, because native callbacks
			// use that handle as their context.
			CheckCreated();
			Native.netcode_server_destroy(server_);
			server_ = null;
			gcHandle.Free();
			listener = null;
		}

		[AOT.MonoPInvokeCallback(typeof(Native.netcode_server_config.send_packet_override_))]
		public static void NetCodeSendPacket(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes)
		{
			((Server)((GCHandle)context).Target).listener.NetCodeSendPacket(context, address, packet_data, packet_bytes);
		}

		/// <summary>
		/// The context is this Server's GCHandle; the result is returned to native code.
		/// </summary>
		[AOT.MonoPInvokeCallback(typeof(Native.netcode_server_config.receive_packet_override_))]
		public static int NetCodeReceivePacket(System.IntPtr context, System.IntPtr address, byte* packet_data, int packet_bytes)
		{
			return ((Server)(((GCHandle)context).Target)).listener.NetCodeReceivePacket(context, address, packet_data, packet_bytes);
		}
	}

	/// <summary>
	/// Value wrapper over a native packet buffer; a zero pointer marks "no packet".
	/// </summary>
	public struct Packet
	{
		public IntPtr packet { get; private set; }
		public int packetBytes { get; private set; }
		public ulong sequenceNum { get; private set; }

		/// <summary>
		/// CHeck if this packt is valid.
		/// </summary>
		public bool isValid { get { return packet != IntPtr.Zero; } }

		/// <summary>
		/// Raw view of the native buffer, only usable while the packet has not been freed.
		/// </summary>
		unsafe byte* bytes { get { return (byte*)packet.ToPointer(); } }

		/// <summary>
		/// Constructs a wrapper packet instance with the given packet buffer pointer, size and seq number.
		/// </summary>
		/// <param name="packet">The packet buffer.</param>
		/// <param name="packetBytes">The number of bytes in the packet buffer.</param>
		/// <param name="sequenceNum">The sequence number in that packet.</param>
		public Packet(IntPtr packet, int packetBytes, ulong sequenceNum)
		{
			this.packet = packet;
			this.packetBytes = packetBytes;
			this.sequenceNum = sequenceNum;
		}

		/// <summary>
		/// Copy the packet buffer to a C# byte array.
		/// </summary>
		/// <value>The bytes copied to C# byte array.</value>
		public byte[] GetBytes()
		{
			// GetBytes copies packetBytes bytes, so it has to run before the packet is freed.
			CheckCreated();
			byte[] data = new byte[packetBytes];
			Marshal.Copy(packet, data, 0, packetBytes);
			return data;
		}

		void CheckCreated()
		{
			if (!isValid)
			{
				throw new NetLib.NetLibException(0, "Packet not valid");
			}
		}
	}

	public class Token
	{
		public byte[] TokenBytes { get; private set; }
		public string TokenString { get; private set; }

		public Token(byte[] token)
		{
			TokenBytes = token;
			TokenString = Convert.ToBase64String(token);
		}

		public static Token Generate(string[] publicServerAddresses, string[] internalServerAddresses, int expireSeconds, int timeoutSeconds, ulong clientId, ulong protocolId, ulong sequence, byte[] privateKey)
		{
			if (publicServerAddresses.Length != internalServerAddresses.Length)
			{
				throw new ArgumentException("publicServerAddresses and internalServerAddresses must be the same length");
			}
			
			// The token buffer is a fixed 2048 bytes, and the user data is an all-zero 256-byte
			// block.
			byte[] token = new byte[2048];
			int numServerAddress = publicServerAddresses.Length;
			byte[] userData = new byte[256];
			
			// Only a return of exactly 1 counts as success.
			if (Native.netcode_generate_connect_token(numServerAddress, publicServerAddresses, internalServerAddresses, expireSeconds, timeoutSeconds, clientId, protocolId, privateKey, userData, token)
				!= 1)
			{
				throw new NetLib.NetLibException(0, "Could not generate connect token");
			}

			return new Token(token);
		}
	}

}
