/*
 * Declares the native speex codec entry points as static externs with no managed state. Each Init
 * call returns an int handle that the matching encode or decode calls take first, and the matching
 * Fini call releases it.
 */
using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// 根据当前线上录音类型简化，只剩性能最好的speex-wb，16k，0号模式
    /// </summary>
    public class SpeexCore
    {
        public static int[] FRAME_LEN = { 11, 16, 21, 26, 33, 43, 53, 61, 71, 87, 107 };

        public  static int WAV_FRAME_LEN = 640;

        private const string path = ".\\lib\\speex_jni_v2_x86.dll";

        [DllImport(path, EntryPoint = "encodeInit", CallingConvention = CallingConvention.Cdecl)]
        public static extern int encodeInit(int speexMode);

        [DllImport(path, EntryPoint = "encodeFini", CallingConvention = CallingConvention.Cdecl)]
        public static extern int encodeFini(int handle);

        [DllImport(path, EntryPoint = "encode", CallingConvention = CallingConvention.Cdecl)]
        public static extern int encode(int handle, byte[] data, int len, int maxout, short quality, byte[] pOut);

        [DllImport(path, EntryPoint = "decodeInit", CallingConvention = CallingConvention.Cdecl)]
        public static extern int decodeInit(int speexMode);

        [DllImport(path, EntryPoint = "decodeFini", CallingConvention = CallingConvention.Cdecl)]
        public static extern int decodeFini(int handle);

        [DllImport(path, EntryPoint = "decode", CallingConvention = CallingConvention.Cdecl)]
        public static extern int decode(int handle, byte[] data, int len, byte[] pOut, int maxout);
    }
}
