using UnityEngine;
using System;
using System.Runtime.InteropServices;

namespace NetCode.IO
{
    public static partial class Native
    {
#if UNITY_IOS && !UNITY_EDITOR
        private const string LIB = "__Internal";
#else
        private const string LIB = "netcode-io";
#endif
  
  		  public const int NETCODE_OK = 1;
        public const int NETCODE_ERROR = 0;
        public const int NETCODE_KEY_BYTES = 32;
        public const int NETCODE_CONNECT_TOKEN_BYTES = 2048;
        public const int NETCODE_USER_DATA_BYTES = 256;

        public const int NETCODE_LOG_LEVEL_NONE = 0;
        public const int NETCODE_LOG_LEVEL_ERROR = 1;
        public const int NETCODE_LOG_LEVEL_INFO = 2;
        public const int NETCODE_LOG_LEVEL_DEBUG = 3;
  
        #region netcode
        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern int netcode_init();

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void netcode_set_printf_function(netcode_printf_function func);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void netcode_printf_function(string message);

        #endregion

        #region netcode_server
        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void netcode_default_server_config(ref netcode_server_config config);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe netcode_server* netcode_server_create(string server_address, ref netcode_server_config config, double time);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_server_start(netcode_server* server, int max_clients);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_server_update(netcode_server* server, double time);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_server_send_packet(netcode_server* server, int client_index, byte[] packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_server_send_packet(netcode_server* server, int client_index, byte* packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_server_process_packet(netcode_server* server, IntPtr from, byte* packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe IntPtr netcode_server_receive_packet(netcode_server* server, int client_index, ref int packet_bytes, ref ulong packet_sequence);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_server_free_packet(netcode_server* server, IntPtr packet);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int netcode_server_client_connected(netcode_server* server, int client_index);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_server_disconnect_client(netcode_server* server, int client_index);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_server_stop(netcode_server* server);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_server_destroy(netcode_server* server);

        #endregion

        #region netcode_generate_connect_token
        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern int netcode_generate_connect_token(
            int num_server_addresses,
            string[] public_server_addresses,
            string[] internal_server_addresses,
            int expire_seconds,
            int timeout_seconds,
            ulong client_id,
            ulong protocol_id,
            byte[] private_key,
            byte[] user_data,
            byte[] connect_token);

        #endregion

        #region netcode_client
        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void netcode_default_client_config(ref netcode_client_config config);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe netcode_client* netcode_client_create(string server_address, ref netcode_client_config config, double time);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe IntPtr netcode_client_server_address(netcode_client* client);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_client_destroy(netcode_client* client);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_client_connect(netcode_client* client, byte[] connect_token);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_client_disconnect(netcode_client* client);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int netcode_client_state(netcode_client* client);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_client_update(netcode_client* client, double time);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_client_process_packet(netcode_client* client, IntPtr from, byte* packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_client_send_packet(netcode_client* client_, byte[] packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_client_send_packet(netcode_client* client_, byte* packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe IntPtr netcode_client_receive_packet(netcode_client* client, ref int packet_bytes, ref ulong packet_sequence);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void netcode_client_free_packet(netcode_client* client, IntPtr packet);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void netcode_client_destroy(IntPtr client);

        #endregion
        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void netcode_log_level(int log_level);
  
        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void netcode_term();
    }
}
