using System;
using System.Runtime.InteropServices;

namespace Reliable.IO
{
    public static partial class Native
    {
#if UNITY_IOS && !UNITY_EDITOR
        private const string LIB = "__Internal";
#else
        private const string LIB = "reliable-io";
#endif
        
        public const int RELIABLE_OK = 1;
        public const int RELIABLE_ERROR = 0;

        public const int RELIABLE_LOG_LEVEL_NONE = 0;
        public const int RELIABLE_LOG_LEVEL_ERROR = 1;
        public const int RELIABLE_LOG_LEVEL_INFO = 2;
        public const int RELIABLE_LOG_LEVEL_DEBUG = 3;


        #region Reliable        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void reliable_printf_function(string message);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern int reliable_init();

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void reliable_set_printf_function(reliable_printf_function func);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern int reliable_term();

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern int reliable_log_level(int level);

        #endregion

        #region Reliable Endpoints

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern void reliable_default_config(ref reliable_config config);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe reliable_endpoint* reliable_endpoint_create(ref reliable_config config, double time);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe reliable_endpoint* reliable_endpoint_update(reliable_endpoint* endpoint, double time);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void reliable_endpoint_send_packet(reliable_endpoint* endpoint, byte[] packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void reliable_endpoint_send_packet(reliable_endpoint* endpoint, IntPtr packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void reliable_endpoint_receive_packet(reliable_endpoint* endpoint, byte[] packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void reliable_endpoint_receive_packet(reliable_endpoint* endpoint, IntPtr packet_data, int packet_bytes);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe float reliable_endpoint_rtt(reliable_endpoint* endpoint);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void reliable_endpoint_reset(reliable_endpoint* endpoint);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe ushort reliable_endpoint_next_packet_sequence(reliable_endpoint* endpoint);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe ushort* reliable_endpoint_get_acks(reliable_endpoint* endpoint, ref int num_acks);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void reliable_endpoint_clear_acks(reliable_endpoint* endpoint);

        [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void reliable_endpoint_destroy(reliable_endpoint* endpoint);

        #endregion
    }
}
