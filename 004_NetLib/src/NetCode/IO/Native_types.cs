using System;
using System.Runtime.InteropServices;

namespace NetCode.IO
{
    public static partial class Native
    {
        // Opaque native objects, only ever handled by pointer.
        public struct netcode_server { }
        public struct netcode_client { }

        #region netcode_server

        /// <summary>
        /// Field order and sizes must match the native server config exactly, since it is passed by
        /// ref and read in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public unsafe struct netcode_server_config
        {
            public UInt64 protocol_id;                                          // protocol id. must match the protocol id on the client.
            /// <summary>
            /// Inline buffer of NETCODE_KEY_BYTES (32) bytes, so it takes 32 bytes of the struct
            /// rather than one pointer.
            /// </summary>
            public fixed byte private_key[NETCODE_KEY_BYTES];                   // private key. used to decrypt connect tokens.
            public IntPtr allocator_context;                                    // user context at the allocator level

            /// <summary>
            /// These are typed as raw IntPtr, so a managed delegate cannot be assigned directly.
            /// The expected native signature is given in the trailing comment.
            /// </summary>
            public IntPtr allocate_function;/*(void * context, size_t bytes);*/// allocate function. called on server create
            public IntPtr free_function;    /*(void * context, void * pointer);*///function. called on destroy.

            public IntPtr network_simulator;                                    // optional network simulator. specify NULL for no network simulator.
            public IntPtr callback_context;                                     // user context at callback level

            /// <summary>
            /// Also a raw IntPtr. To use a managed callback, it would have to be converted to a
            /// function pointer and kept alive.
            /// </summary>
            public IntPtr connect_disconnect_callback;/*(void * context, int client_index, int connected);*/ // user defined callback that is called on client connect and disconnect. called during call to *_update.
            public IntPtr send_loopback_packet_callback;/*(void * context, int client_index, const uint8_t * packet_data, int packet_bytes, uint64_t packet_sequence);*/       // user defined callback for encrypting and sending loopback packets. called during call to *_send_packet for loopback packets.
            /// <summary>
            /// Declared as an int, not a bool, so it occupies four bytes and matches the native
            /// field width.
            /// </summary>
            public int override_send_and_receive;                               // if non-zero, netcode's send and receive functions are overriden and calls are made to send_packet_override/receive_packet_override instead.
            /// <summary>
            /// Marshaled as a function pointer. The assigned delegate must outlive the server, or
            /// native calls may reach a collected delegate.
            /// </summary>
            public send_packet_override_ send_packet_override;                  // user defined send packet function to override with. 
            public receive_packet_override_ receive_packet_override;            // user defined receive packet function to override with.

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public unsafe delegate void send_packet_override_(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public unsafe delegate int receive_packet_override_(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes);
        };

        #endregion

        #region netcode_client

        /// <summary>
        /// Shares the trailing override fields with the server config, but begins with the
        /// allocator fields instead of protocol_id and a key. The two structs are not
        /// interchangeable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct netcode_client_config
        {
            public IntPtr allocator_context;                                        // user context for custom memory allocation. 
            public IntPtr allocate_function;/*(void * context, size_t bytes)*/      // custom allocate function.
            public IntPtr free_function;/*(void * context, void * pointer)*/        // custom free function.   

            public IntPtr network_simulator;                                        // optional network simulator. specify NULL for no network simulator.

            public IntPtr callback_context;                                         // user context for callbacks from receive packet.
            public IntPtr state_change_callback;/*(void * context, int old_state, int new_state)*/                    // user defined callback function for client state changes.
            public IntPtr send_loopback_packet_callback;/*(void * context, const uint8_t * packet_data, int packet_bytes, uint64_t packet_sequence)*/           // user defined callback for encrypting and sending loopback packets.

            /// <summary>
            /// Only when this is non-zero are the two override delegates below used in place of the
            /// built-in send and receive.
            /// </summary>
            public int override_send_and_receive;                                   // if non-zero, netcode's send and receive functions are overriden and calls are made to send_packet_override/receive_packet_override instead.
            public send_packet_override_ send_packet_override;                      // user defined send packet function to override with. 
            public receive_packet_override_ receive_packet_override;                // user defined receive packet function to override with.

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public unsafe delegate void send_packet_override_(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public unsafe delegate int receive_packet_override_(IntPtr context, IntPtr address, byte* packet_data, int packet_bytes);
        };

#endregion
    }
}
