using AOT;
using System;
using System.Runtime.InteropServices;

namespace NetworkNext
{
	/// <summary>
	/// Managed wrapper over the native client; the GCHandle keeps this object reachable while
	/// native code holds it as the callback context.
	/// </summary>
	public unsafe class Client
	{
		public interface Listener
		{
			void NextPacketReceived(System.IntPtr client, System.IntPtr context, byte* packet_data, int packet_bytes);
		}

		Native.next_client* client_ = null;
		Native.next_client_config config = new Native.next_client_config();
		GCHandle gcHandle;
		Listener listener;

		public Client(NetLib.ServerConfig serverConfig, Listener listener)
		{
			this.listener = listener;
			// The handle must exist before the config is filled, since its IntPtr becomes the
			// native context used by NextPacketReceived.
			this.gcHandle = GCHandle.Alloc(this);

			this.config = new Native.next_client_config();
			// The delegate is stored in the config field, which keeps it referenced while the
			// native client can call it.
			this.config.packet_received_callback = new Native.packet_received_callback_(NextPacketReceived);
			this.config.context = (System.IntPtr)this.gcHandle;
			this.config.session_timeout_seconds = serverConfig.connectionTimeout;
			this.config.measurement_only = false; // Change to enable only network measurement and not actually send/receive packets
			// direct_only is always true here, so every session this wrapper opens is direct-only.
			this.config.direct_only = true;
			// Creation comes last so the native client sees the fully populated config.
			this.client_ = Native.next_client_create(ref this.config);
		}

		public void Update()
		{
			Native.next_client_update(client_);
		}

		public void SendPacket(byte* packet_data, int size)
		{
			Native.next_client_send_packet(client_, packet_data, size);
		}

		public void SendPacket(byte[] packet_data, int size)
		{
			Native.next_client_send_packet(client_, packet_data, size);
		}

		/// <summary>
		/// Open a session to the server provided with base64 encoded route data
		/// </summary>
		/// <param name="address"></param>
		/// <param name="routeData"></param>
		public void OpenSession(string address, string routeData)
		{
			// routeData must be valid base64, otherwise Convert.FromBase64String throws before any
			// native call.
			byte[] bytes = Convert.FromBase64String(routeData);
			// The mode is switched to session mode before the session is opened.
			Native.next_client_mode(client_, Native.next_client_mode_t.next_client_mode_session);
			Native.next_client_open_session(client_, bytes, bytes.Length);
		}

		/// <summary>
		/// Opens a session to the test server. Dont use in production, only for testing
		/// </summary>
		/// <param name="address"></param>
		public void OpenSessionInsecure(string address)
		{
			Native.next_route_request route = new Native.next_route_request();
			route.server_address = address;
			route.customer_id = 6;
			Native.next_client_open_session_insecure(client_, ref route);
		}

		/// <summary>
		/// Opens a session directly with the server specified. Only use for testing
		/// </summary>
		/// <param name="address"></param>
		public void OpenSessionDirect(string address)
		{
			Native.next_client_open_session_direct(client_, address);
		}

		/// <summary>
		/// Get a description of the client used for describing the client to the remote side (output is base64 string) 
		/// </summary>
		/// <returns></returns>
		public string GetClientInfo()
		{
			// The native call writes the info length into size; it is narrowed to int for the
			// managed copy.
			UIntPtr size = UIntPtr.Zero;
			System.IntPtr handle = Native.next_client_info_create(client_, ref size);
			int sizeInt = (int) size.ToUInt32();
			var bytes = new byte[sizeInt];
			Marshal.Copy(handle, bytes, 0, sizeInt);
			// The native info buffer is released right after copying, so only the managed copy
			// outlives this call.
			Native.next_client_info_destroy(handle);
			return Convert.ToBase64String(bytes);
		}

		public void CloseSession()
		{
			Native.next_client_close_session(client_);
		}

		/// <summary>
		/// The native client is destroyed before the handle is freed, so no callback can arrive
		/// with a stale context.
		/// </summary>
		public void Destroy()
		{
			Native.next_client_destroy(client_);
			gcHandle.Free();
			listener = null;
		}

		/// <summary>
		/// Static trampoline: it turns the context back into this Client through its GCHandle and
		/// forwards to the listener.
		/// </summary>
		[MonoPInvokeCallback(typeof(Native.packet_received_callback_))]
		public static void NextPacketReceived(System.IntPtr client, System.IntPtr context, byte* packet_data, int packet_bytes)
		{
			((Client)((GCHandle)context).Target).listener.NextPacketReceived(client, context, packet_data, packet_bytes);
		}
	}
}
