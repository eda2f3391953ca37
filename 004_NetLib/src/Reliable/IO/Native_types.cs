using System;
using System.Runtime.InteropServices;

namespace Reliable.IO
{
    public static partial class Native
    {
        // Opaque native object, only ever handled by pointer.
        public struct reliable_endpoint { }

        #region Reliable Endpoint

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public unsafe struct reliable_config
        {
            /// <summary>
            /// A 256-byte inline buffer at the very start, so every later field's offset depends on
            /// this exact size.
            /// </summary>
            public fixed byte private_key[256];

            // context pointer passed in to transmit and process functions
            public IntPtr context;

            // index of this endpoint
            public int index;

            // maximum size of packets in bytes. 
            public int max_packet_size;

            // maximum size before packet fragmentation is used
            public int fragment_above;

            // maximum number of fragments the packet may be split into
            public int max_fragments;

            // size of each packet fragment in bytes
            public int fragment_size;

            // size of acks array
            public int ack_buffer_size;

            // size of sent packets buffer
            public int sent_packets_buffer_size;

            // size of received packets buffer
            public int received_packets_buffer_size;

            // size of fragment reassembly buffer
            public int fragment_reassembly_buffer_size;

            /// <summary>
            /// The three smoothing factors are passed as floats and must stay in this order to
            /// match the native layout.
            /// </summary>
            public float rtt_smoothing_factor;

            public float packet_loss_smoothing_factor;

            public float bandwidth_smoothing_factor;

            // size of packet header in bytes
            public int packet_header_size;

            /// <summary>
            /// Both delegates are marshaled as function pointers. They must remain referenced for
            /// the whole life of the endpoint.
            /// </summary>
            public transmit_packet_function_ transmit_packet_function;

            public process_packet_function_ process_packet_function;

            /// <summary>
            /// Allocator fields are raw pointers, unlike the two callbacks above.
            /// </summary>
            public IntPtr allocator_context;

            public IntPtr allocate_function;

            public IntPtr free_function;

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public unsafe delegate void transmit_packet_function_(IntPtr _context, int index, UInt16 sequence, byte* packet_data, int packet_bytes);
            
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public unsafe delegate int process_packet_function_(IntPtr context, int index, UInt64 sequence, byte* packet_data, int packet_bytes);

        } ;
        #endregion
    }
}
