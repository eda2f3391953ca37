using System;
using System.Runtime.InteropServices;

namespace NetworkNext
{
    public static partial class Native
    {
        #region NetworkNext

#if UNITY_IOS && !UNITY_EDITOR
        private const string LIB = "__Internal";
#else
        private const string LIB = "next";
#endif
        public const int NEXT_OK = 0;

        public const int NEXT_LOG_LEVEL_NONE = 0;
        public const int NEXT_LOG_LEVEL_ERROR = 1;
        public const int NEXT_LOG_LEVEL_WARN = 2;
        public const int NEXT_LOG_LEVEL_INFO = 3;
        public const int NEXT_LOG_LEVEL_DEBUG = 4;

        public const int NEXT_CLIENT_MODE_AUTO = 0;
        public const int NEXT_CLIENT_MODE_FORCE_DIRECT = 1;
        public const int NEXT_CLIENT_MODE_FORCE_NEXT = 2;
        public const int NEXT_CLIENT_MODE_FORCE_ROUTE = 3;
        public const int NEXT_CLIENT_MODE_MEASUREMENT = 4;
        public const int NEXT_CLIENT_MODE_RANDOM = 255; 

        public const int NEXT_PUBLIC_KEY_BYTES = 32;
        public const int NEXT_PRIVATE_KEY_BYTES = 32;

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern int next_init(string hostname);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void next_set_log_level(int level);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void next_set_print_function(next_print_function f);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void next_generate_keypair(byte* public_key, byte* private_key);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe next_server* next_server_create(ref next_server_config config, string bind_address);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void next_server_destroy(next_server* server);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void next_server_update(next_server* server);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int next_server_send_packet_to_address(next_server* server, IntPtr to_address, byte* packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe next_client* next_client_create(ref next_client_config config);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void* next_client_mode(next_client* client, int mode);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe IntPtr next_client_info_create(next_client* client, ref UIntPtr size);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void next_client_info_destroy(IntPtr client_info);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe ClientState next_client_state(next_client* client);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int next_client_open_session(next_client* client, byte[] route_data, int route_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int next_client_open_session_direct(next_client* client, string server_address);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int next_client_open_session_insecure(next_client* client, ref next_route_request route_request);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int next_client_close_session(next_client* client);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void next_client_update(next_client* client);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int next_client_send_packet(next_client* client, byte* packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int next_client_send_packet(next_client* client, byte[] packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void next_client_destroy(next_client* client);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern double next_time();
 
        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void next_term();
        #endregion
    }
}
