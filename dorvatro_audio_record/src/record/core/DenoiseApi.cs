/*
 * Binds the native DMADenoiseProc routine, which takes two microphone byte buffers and a size,
 * fills a caller-supplied output buffer and returns a bool.
 */
using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.record.core
{
    public class DenoiseApi
    {
        private const string DllPath = @".\stc-dll-denoise.dll";

        [DllImport(DllPath, EntryPoint = "DMADenoiseProc", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool DMADenoiseProc(byte[] mic1Data, byte[] mic2Data, int size, byte[] outData);

        public DenoiseApi()
        {
        }
    }

}
