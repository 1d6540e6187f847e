/*
 * Manages one native mixing instance whose handle is kept in mInstance, with 0 meaning none.
 * initMix must run before mixTele produces anything. uninitMix releases the handle, and nothing
 * releases it automatically.
 */
using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.util
{
    public class MixTelephone
    {
        private const string SD_LIB = ".\\lib\\mix_remove.dll";
        [DllImport(SD_LIB, EntryPoint = "mixInit", CallingConvention = CallingConvention.Cdecl)]
        public static extern int mixInit(int isDebug);

        [DllImport(SD_LIB, EntryPoint = "mixDinit", CallingConvention = CallingConvention.Cdecl)]
        public static extern void mixDinit(int ins);

        [DllImport(SD_LIB, EntryPoint = "mixData", CallingConvention = CallingConvention.Cdecl)]
        public static extern int mixData(int ins, byte[] pData, int nValue, byte[] pOut1, byte[] pOut2);

        private int mInstance = 0;

        /// <summary>
        /// 分离双通道达标
        /// </summary>
        /// <param name="pData"></param>
        /// <param name="nValue"></param>
        /// <returns></returns>
        public int mixTele(byte[] pData, int length, byte[] pOut1, byte[] pOut2)
        {
            // Without an instance, the native call is skipped and 0 is returned.
            if (mInstance == 0)
                return 0;
            return mixData(mInstance, pData, length, pOut1, pOut2);
        }

        public void initMix(int debugFlag)
        {
            // Releasing any existing instance first means that calling initMix twice leaves only
            // the newer handle live.
            if (mInstance != 0)
            {
                uninitMix();
            }
            mInstance = mixInit(debugFlag);
        }

        public void uninitMix()
        {
            if (mInstance != 0)
            {
                mixDinit(mInstance);
                // Resetting to 0 makes a second uninitMix call a no-op and lets mixTele detect the
                // released state.
                mInstance = 0;
            }
        }
    }
}
