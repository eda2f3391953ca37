/*
 * Wraps a native reliable endpoint and routes its two callbacks to a managed listener. SendPacket
 * hands data to the native endpoint, which sends it out through ReliableTransmitPacket.
 * ReceivePacket feeds in incoming bytes, which come back through ReliableProcessPacket. Each
 * callback recovers the instance from the GCHandle passed as context and forwards the index given
 * at creation, so one listener can serve many endpoints. The shown NetLib server creates one
 * endpoint per client slot and, on each tick, calls Update, then GetAcks, then ClearAcks. It calls
 * Reset when a slot becomes free.
 */
using System;
using System.Runtime.InteropServices;

namespace Reliable.IO
{
	//! @private
	public unsafe partial class Endpoint
	{
		/// <summary>
		/// Inteface for the endpoint callbacks
		/// </summary>
		public interface Listener
		{
			void ReliableTransmitPacket(IntPtr context, int index, ushort sequence, byte* packet_data, int packet_bytes);
			/// <summary>
			/// The returned int goes back to the native endpoint as the processing result; the
			/// shown NetLib server always returns 1.
			/// </summary>
			int ReliableProcessPacket(IntPtr context, int index, ulong sequence, byte* packet_data, int packet_bytes);
		}

		Native.reliable_endpoint* reliableEndpoint = null;
		Native.reliable_config config = new Native.reliable_config();
		/// <summary>
		/// Pins this object so that the context pointer given to native code resolves to it; it
		/// must outlive the native endpoint.
		/// </summary>
		GCHandle gcHandle;
		Listener listener;

		/// <summary>
		/// Creates the native endpoint; index comes back in the callbacks, and the delegates live in
		/// config so they stay referenced as long as this object.
		/// </summary>
		public Endpoint(int index, int maxPacketSize, int fragmentAbove, double time, Listener listener)
		{
			this.listener = listener;
			this.gcHandle = GCHandle.Alloc(this);
			Native.reliable_default_config(ref config);
			config.context = (IntPtr)gcHandle;
			config.index = index;
			config.max_packet_size = maxPacketSize;
			// The native endpoint splits packets larger than fragmentAbove bytes; the NetLib
			// server passes 1000, with maxPacketSize taken from its config.
			config.fragment_above = fragmentAbove;
			config.transmit_packet_function = new Native.reliable_config.transmit_packet_function_(ReliableTransmitPacket);
			config.process_packet_function = new Native.reliable_config.process_packet_function_(ReliableProcessPacket);
			reliableEndpoint = Native.reliable_endpoint_create(ref config, time);
			if (reliableEndpoint == null)
			{
				// Freeing the handle here matters, because Destroy never runs on an object whose
				// constructor threw.
				gcHandle.Free();
				throw new NetLib.NetLibException(0, "Could not create reliable endpoint");
			}
		}

		public void Update(double time)
		{
			Native.reliable_endpoint_update(reliableEndpoint, time);
		}

		public void SendPacket(byte[] packetData, int packetBytes)
		{
			Native.reliable_endpoint_send_packet(reliableEndpoint, packetData, packetBytes);
		}

		public void SendPacket(IntPtr packetData, int packetBytes)
		{
			Native.reliable_endpoint_send_packet(reliableEndpoint, packetData, packetBytes);
		}

		public void ReceivePacket(byte[] packetData, int packetBytes)
		{
			Native.reliable_endpoint_receive_packet(reliableEndpoint, packetData, packetBytes);
		}

		public void ReceivePacket(System.IntPtr packetData, int packetBytes)
		{
			Native.reliable_endpoint_receive_packet(reliableEndpoint, packetData, packetBytes);
		}

		public float RoundTripTime()
		{
			return Native.reliable_endpoint_rtt(reliableEndpoint);
		}

		public ushort NextPacketSequence()
		{
			return Native.reliable_endpoint_next_packet_sequence(reliableEndpoint);
		}

		/// <summary>
		/// Returns a pointer into memory owned by the native endpoint and sets numAcks to its
		/// count. The shown caller reads the acks before calling ClearAcks.
		/// </summary>
		public ushort* GetAcks(ref int numAcks)
		{
			return Native.reliable_endpoint_get_acks(reliableEndpoint, ref numAcks);
		}

		public void ClearAcks()
		{
			Native.reliable_endpoint_clear_acks(reliableEndpoint);
		}

		public void Reset()
		{
			// Clears the native endpoint's state so that the slot can serve a new client.
			Native.reliable_endpoint_reset(reliableEndpoint);
		}

		public void Destroy()
		{
			// Destroy must be the last call on this object, because it releases both the native
			// endpoint and the handle.
			Native.reliable_endpoint_destroy(reliableEndpoint);
			gcHandle.Free();
			listener = null;
		}

		[AOT.MonoPInvokeCallback(typeof(Native.reliable_config.transmit_packet_function_))]
		public static void ReliableTransmitPacket(System.IntPtr context, int index, ushort sequence, byte* packet_data, int packet_bytes)
		{
			((Endpoint)((GCHandle)context).Target).listener.ReliableTransmitPacket(context, index, sequence, packet_data, packet_bytes);
		}

		[AOT.MonoPInvokeCallback(typeof(Native.reliable_config.process_packet_function_))]
		public static int ReliableProcessPacket(System.IntPtr context, int index, ulong sequence, byte* packet_data, int packet_bytes)
		{
			return ((Endpoint)((GCHandle)context).Target).listener.ReliableProcessPacket(context, index, sequence, packet_data, packet_bytes);
		}
	}
}
