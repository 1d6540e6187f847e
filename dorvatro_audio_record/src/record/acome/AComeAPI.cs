using System;
using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.record.acome
{
    /// <summary>
    /// P/Invoke bindings of the AComeAduioCapture capture SDK; its structs are in AComeAduioCaptureDll.cs.
    /// The delegate passed to AComeStartCapture must be kept referenced while capture runs.
    /// </summary>
    public class AComeAPI
    {
        private const string DllPath = @".\lib\AComeAduioCapture.dll";

        public delegate void ACOME_CALLBACK(IntPtr pUserData, int nMsg, IntPtr szData, int nDataByteLen);

        [DllImport(DllPath, EntryPoint = "AComeInitialize", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AComeInitialize(string config);

        [DllImport(DllPath, EntryPoint = "AComeOpenDevice", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AComeOpenDevice(ref IntPtr oInst, string deviceId);

        [DllImport(DllPath, EntryPoint = "AComeStartCapture", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AComeStartCapture(IntPtr oInst, ref AComePcmFormat pcmFormat, ACOME_CALLBACK callback, IntPtr pUserData);

        [DllImport(DllPath, EntryPoint = "AComeStopCapture", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AComeStopCapture(IntPtr oInst);

        [DllImport(DllPath, EntryPoint = "AComeUninitialize", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AComeUninitialize();

        /// <summary>
        /// Writes the default capture device's id into deviceId as a zero-terminated string.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "AGetDefaultDeviceId", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AGetDefaultDeviceId(byte[] deviceId);
    }
}
