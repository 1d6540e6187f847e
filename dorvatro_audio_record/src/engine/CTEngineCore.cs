/*
 * Declares the native engine entry points of a cdecl library, loaded from a relative lib path, as
 * static extern methods. The long returned by createIns is the handle passed as the first argument
 * to every other call, and destroyIns takes it back. The class itself holds no state.
 */
using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.engine
{
    public class CTEngineCore
    {
        private const string CT_LIB = ".\\lib\\dorvatro_ct_dll.dll";

        [DllImport(CT_LIB, EntryPoint = "createIns", CallingConvention = CallingConvention.Cdecl)]
        public static extern long createIns(string path); //外部通常只需要指定文件路径信息


        [DllImport(CT_LIB, EntryPoint = "audioDataWrite", CallingConvention = CallingConvention.Cdecl)]
        public static extern long audioDataWrite(long ins, int nMicId, byte[] pIn, int leng, long nAlreadyWriteBytes);
        [DllImport(CT_LIB, EntryPoint = "audioDataRead", CallingConvention = CallingConvention.Cdecl)]
        public static extern long audioDataRead(long ins, ref int nMicId, byte[] pOut, ref int outLen, byte[] pOutPre, ref int outLenPre, ref int ct_status, ref int timeStart);

        [DllImport(CT_LIB, EntryPoint = "destroyIns", CallingConvention = CallingConvention.Cdecl)]
        public static extern void destroyIns(long ins);

        [DllImport(CT_LIB, EntryPoint = "start", CallingConvention = CallingConvention.Cdecl)]
        public static extern long start(long ins, int nMicNum);

        [DllImport(CT_LIB, EntryPoint = "stop", CallingConvention = CallingConvention.Cdecl)]
        public static extern long stop(long ins, int nMicNum);

        [DllImport(CT_LIB, EntryPoint = "reset", CallingConvention = CallingConvention.Cdecl)]
        public static extern long reset(long ins);

        public CTEngineCore()
        {
        }
    }
}
