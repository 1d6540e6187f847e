/*
 * Wraps one native ADPCM decoder instance. The constructor creates it, decode feeds whole arrays
 * through it, and the finalizer releases it when the garbage collector reclaims the object.
 */
using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.util
{
    public class AdpcmDecoder
    {
        private const string dllPath = ".\\lib\\LameMp3Dll.dll";

        [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int adpcm_init(int micIndex);

        [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern void adpcm_dinit(int ptr);

        [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int adpcm_decode(int ptr, byte[] pIn, int nInSize, byte[] pOut, int nOutBufferSize);

        private int mIns = 0;

        /// <param name="micIndex">内置麦克风阵列的麦克风数</param>
        public AdpcmDecoder(int micIndex)
        {
            this.mIns = adpcm_init(micIndex);
        }

        public int decode(byte[] data, byte[] outBuffer)
        {
            // Passes the full lengths of both arrays, so data must hold exactly the input bytes
            // and outBuffer must be sized for the decoded output. The native return value is
            // handed back unchanged.
            return adpcm_decode(this.mIns, data, data.Length, outBuffer, outBuffer.Length);
        }

        /// <summary>
        /// 类的析构函数
        /// </summary>
        ~AdpcmDecoder()
        {
            adpcm_dinit(this.mIns);
        }
    }
}
