using System;
using System.Runtime.InteropServices;

namespace NetworkNext
{
    public static partial class Native
    {
        // Opaque native objects, only ever handled by pointer.
        public struct next_server { }
        public struct next_client { }

        // Modes for next_client_mode; an int, as next_client_mode takes one.
        public static class next_client_mode_t
        {
            public const int next_client_mode_session = 0;
        }

        #region reliable
        /// <summary>
        /// Returned by value from next_client_state. Values count up from Stopped = 0 in
        /// declaration order, so inserting or reordering members changes which native state each
        /// name maps to.
        /// </summary>
        public enum ClientState
        {
            Stopped = 0,
            Initializing,
            Ready,
            Insecure_requesting,
            Requesting,
            Established,
            Direct,
        };

        // struct for the session configuration

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct next_client_config
        {
            public IntPtr context;                                                        // user context
            public packet_received_callback_ packet_received_callback;                    // callback for packets sent from the server
            public float session_timeout_seconds;                                         // timeout in seconds until we forcefully close the next client
            /// <summary>
            /// Marshaled as a single byte rather than the default four-byte Win32 BOOL. Removing
            /// this shifts the offset of every later field.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool direct_only;                                                      // set to true to force direct. no look for next servers
            [MarshalAs(UnmanagedType.I1)]
            public bool measurement_only;
        }

        /// <summary>
        /// Native code holds this delegate only as a function pointer. The managed delegate must
        /// stay referenced for as long as the client can call it, or the garbage collector may
        /// reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void packet_received_callback_(IntPtr client, IntPtr context, byte* packet_data, int packet_bytes);

        // struct for route requests

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public unsafe struct next_route_request
        {
            public ulong customer_id;																// id of the customer in the database
            public ulong user_id;																	// id of the user in the database
            public ulong dest_relay;

            public byte* client_info_bytes;
            public int client_info_size;
            /// <summary>
            /// With CharSet.Ansi, string fields are marshaled as pointers to ANSI character arrays.
            /// Each base64 string sits beside a raw byte pointer for the same data.
            /// </summary>
            public string client_info_base64;
            public byte* customer_private_key_bytes;
            public string customer_private_key_base64;
            public byte* server_public_key_bytes;
            public string server_public_key_base64;

            public string server_address;
            public string max_price_per_gig;
            public string direct_price_per_gig;
            public UInt32 kbps_up;
            public UInt32 kbps_down;

            // resilience
            public float acceptable_latency;                                            // if we have a route with packet latency <= this threshold, do not evaluate routes with packet loss or jitter
            public float acceptable_jitter;                                             // if we have a route with packet jitter <= this threshold, do not evaluate routes with packet loss
            public float acceptable_packet_loss;                                        // if we have a route with packet loss <= this threshold, do not evaluate lost packet routes

            //debug route mode
            public int mode;
            /// <summary>
            /// Last field. Adding fields after it, or between others, must mirror the native layout
            /// exactly.
            /// </summary>
            public byte platform_id;

        }

        /// <summary>
        /// Has no explicit StructLayout, so it relies on the C# default of sequential layout for
        /// structs.
        /// </summary>
        public unsafe struct next_server_config
        {
            public IntPtr context;                                     // user context pointer. this is set on the packet callback.
            public packet_received_callback_ packet_received_callback; // called when we receive incoming packets for i/o
            public int max_sessions;                                   // maximum number of concurrent sessions
            public float session_timeout_seconds;                      // time in seconds to wait before forcefully timing out a session

            /// <summary>
            /// Fixed buffers are stored inline, so the key bytes sit inside the struct itself
            /// rather than behind a pointer. Sizes come from NEXT_PUBLIC_KEY_BYTES and
            /// NEXT_PRIVATE_KEY_BYTES.
            /// </summary>
            public fixed byte public_key[Native.NEXT_PUBLIC_KEY_BYTES];   // the public key of this server
            public fixed byte private_key[Native.NEXT_PRIVATE_KEY_BYTES];  // the private key of this server

            /// <summary>
            /// Same lifetime rule as the client callback: keep the delegate assigned to
            /// packet_received_callback referenced while the server exists.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public unsafe delegate void packet_received_callback_(IntPtr server, IntPtr context, UInt64 session_id, IntPtr address, byte* packet_data, int packet_bytes);
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void next_print_function(int level, string message);
        #endregion
    }
}
