/*
 * Binds a native multiplex library at a fixed absolute path. start and startTest take a path as a
 * byte array, isRecording returns a byte flag, and registered callbacks receive audio as a
 * 1280-byte array plus a length.
 */
using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.record.util.multiplex
{
    class IMultiplexCore
    {
        private const string MULTIPLEX_LIB = @"C:\dorvatro_record_websocket\lib\multiplexModeDll.dll";

        [DllImport(MULTIPLEX_LIB, EntryPoint = "start", CallingConvention = CallingConvention.Cdecl)]
        public static extern int start(byte[] path);

        [DllImport(MULTIPLEX_LIB, EntryPoint = "stop", CallingConvention = CallingConvention.Cdecl)]
        public static extern int stop();

        [DllImport(MULTIPLEX_LIB, EntryPoint = "isRecording", CallingConvention = CallingConvention.Cdecl)]
        public static extern byte isRecording();

        /// <summary>
        /// The registered delegate must stay referenced while it is registered, or the garbage
        /// collector can free it while native code still calls it.
        /// </summary>
        public delegate void CallbackDelegate([MarshalAs(UnmanagedType.LPArray, SizeConst = 1280)] byte[] buffer, int len);

        [DllImport(MULTIPLEX_LIB, EntryPoint = "registerSingleAudioCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern void registerSingleAudioCallback(CallbackDelegate callback);


        [DllImport(MULTIPLEX_LIB, EntryPoint = "startTest", CallingConvention = CallingConvention.Cdecl)]
        public static extern int startTest(byte[] path);
    }
}
