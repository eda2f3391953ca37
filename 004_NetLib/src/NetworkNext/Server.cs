/*
 * Wraps a native next server so that packets arriving at the bound address reach a managed
 * listener. The constructor pins the instance with a GCHandle and passes that handle to native
 * code as the context. The static NextPacketReceived callback turns the context back into the
 * instance and forwards to its listener. SendPacketToAddress sends in the other direction. Destroy
 * has to be the last call, because it frees the handle the callbacks depend on. The static key
 * helpers generate a new key pair and print it to the console.
 */
using System;
using System.Runtime.InteropServices;
namespace NetworkNext
{
	public unsafe partial class Server
	{
		public interface Listener
		{
			void NextPacketReceived(System.IntPtr server, System.IntPtr context, ulong session_id, System.IntPtr address, byte* packet_data, int packet_bytes);
		}

		/// <summary>
		/// When native creation returns null the constructor throws, so any instance that finishes
		/// construction holds a native server.
		/// </summary>
		Native.next_server* server_ = null;
		Native.next_server_config config = new Native.next_server_config();
		/// <summary>
		/// Keeps this object reachable while native code holds its address as the context; it is
		/// freed in Destroy or when creation fails.
		/// </summary>
		GCHandle gcHandle;
		Listener listener;

		/// <summary>
		/// Creates the native server bound to bindAddress ("ip:port"). It throws when the address
		/// can't be bound, so a caller can try the next port.
		/// </summary>
		public Server(string bindAddress, NetLib.ServerConfig serverConfig, Listener listener)
		{
			this.listener = listener;
			this.gcHandle = GCHandle.Alloc(this);
			// The delegate is kept in the config field, so it lives as long as this object.
			this.config.packet_received_callback = new Native.next_server_config.packet_received_callback_(NextPacketReceived);
			this.config.context = (System.IntPtr)this.gcHandle;
			this.config.max_sessions = serverConfig.maxClientCount;
			this.config.session_timeout_seconds = serverConfig.connectionTimeout;
			fixed (byte* publicKey = this.config.public_key)
			fixed (byte* privateKey = this.config.private_key)
			{
				// A null key leaves that config field as it was. Otherwise exactly
				// NEXT_PUBLIC_KEY_BYTES or NEXT_PRIVATE_KEY_BYTES bytes are copied, so the array
				// must be at least that long or Marshal.Copy throws.
				if (serverConfig.nextServerPublicKey != null)
					Marshal.Copy(serverConfig.nextServerPublicKey, 0, (IntPtr)publicKey, Native.NEXT_PUBLIC_KEY_BYTES);
				if (serverConfig.nextServerPrivateKey != null)
					Marshal.Copy(serverConfig.nextServerPrivateKey, 0, (IntPtr)privateKey, Native.NEXT_PRIVATE_KEY_BYTES);
			}
			this.server_ = Native.next_server_create(ref this.config, bindAddress);
			if (this.server_ == null)
			{
				gcHandle.Free();
				throw new NetLib.NetLibException(0, "Could not create next server on " + bindAddress);
			}
		}

		public void Update()
		{
			Native.next_server_update(server_);
		}

		public void SendPacketToAddress(System.IntPtr address, byte* packet_data, int size)
		{
			Native.next_server_send_packet_to_address(server_, address, packet_data, size);
		}

		public void Destroy()
		{
			// The native server is destroyed first, so the handle it holds as context stays valid
			// until the server is gone.
			Native.next_server_destroy(server_);
			gcHandle.Free();
			listener = null;
		}

		[AOT.MonoPInvokeCallback(typeof(Native.next_server_config.packet_received_callback_))]
		public static void NextPacketReceived(System.IntPtr server, System.IntPtr context, UInt64 session_id, System.IntPtr address, byte* packet_data, int packet_bytes)
		{
			((Server)((GCHandle)context).Target).listener.NextPacketReceived(server, context, session_id, address, packet_data, packet_bytes);
		}

		private static void PrintKey(byte[] key)
		{
			var hex = "";
			for (int idx = 0; idx < key.Length; idx++)
			{
				hex += String.Format("0x{0:x2}, ", key[idx]);
				// Starts a new line after every eighth byte, so a 32-byte key prints as four lines
				// of eight.
				if ((idx + 1) % 8 == 0)
				{
					hex += "\n";
				}
			}

			Console.WriteLine(hex);
		}

		public static void GenerateKeyPair()
		{
			Native.next_server_config config = new Native.next_server_config();
			// The keys are generated into the fixed buffers of a scratch config, and then 32 bytes
			// of each are copied out for printing.
			Native.next_generate_keypair(config.public_key, config.private_key);
			var config_pk = new byte[32];
			Marshal.Copy((IntPtr)config.public_key, config_pk, 0, config_pk.Length);
			var config_sk = new byte[32];
			Marshal.Copy((IntPtr)config.private_key, config_sk, 0, config_sk.Length);
			Console.WriteLine("Public Key:");
			PrintKey(config_pk);
			Console.WriteLine("Private Key:");
			PrintKey(config_sk);
		}
	}
}
