/*
 * Declares P/Invoke bindings into a native recording library, all using the cdecl convention. The
 * bindings cover recording calls that take an int argument, a multi-channel recording start and
 * stop driven by a callback, a device list query, and a resampler. The two delegate types are the
 * signatures the native side calls back with event codes and data pointers. A caller must keep any
 * delegate instance it passes in referenced for as long as native code may call it, because the
 * marshaller does not keep it from garbage collection.
 */
using com.milefen.dorvatro.util;
using System;
using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.record.core
{
    /// <summary>
    /// 立体声录音
    /// </summary>
    public class LorriroRecordDll
    {
        /// <summary>
        /// pData is a native pointer, so a handler copies the bytes out through Marshal before
        /// using them as managed data.
        /// </summary>
        public delegate void IRecordMultiCallback(int nEvt, int nId, IntPtr pData, int nValue);

        //多路录音处理回调函数
        public delegate void MultiRecordCallback(int nEvt, IntPtr pData, int nValue, int nIndex);

        /// <summary>
        /// The path starts with .\, so it resolves against the current directory and the library
        /// loads only when that directory holds the lib folder.
        /// </summary>
        private const string DllPath = @".\lib\LorriroRecordDll.dll";

        /// <summary>
        /// 初始化多路录音
        /// </summary>
        [DllImport(DllPath, EntryPoint = "initRecordV2", CallingConvention = CallingConvention.Cdecl)]
        public static extern int initRecordV2(int id, IRecordMultiCallback callback, int sampleRate);

        /// <summary>
        /// 启动录音
        /// </summary>
        [DllImport(DllPath, EntryPoint = "startRecordV2", CallingConvention = CallingConvention.Cdecl)]
        public static extern int startRecordV2(int ptr);
        /// <summary>
        /// 停止录音
        /// </summary>
        [DllImport(DllPath, EntryPoint = "stopRecordV2", CallingConvention = CallingConvention.Cdecl)]
        public static extern int stopRecordV2(int ptr);
        /// <summary>
        /// 卸载录音
        /// </summary>
        [DllImport(DllPath, EntryPoint = "uninitRecordV2", CallingConvention = CallingConvention.Cdecl)]
        public static extern void uninitRecordV2(int ptr);

        /// <summary>
        /// 启动多路录音
        /// 在加入一种特殊情况 数据八电的模式，就是传入devName参数来处理这种情况，
        /// 当devName为AC963B31E1C46941 ,通道数大于4时，将自动识别这种数据八电的模式。
        /// </summary>
        /// <param name="devName">录音设备名</param>
        /// <returns></returns>
        [DllImport(DllPath, EntryPoint = "startMultiRecordV2", CallingConvention = CallingConvention.Cdecl)]
        public static extern int startMultiRecordV2(MultiRecordCallback callback, int channelNum, string devName);

        /// <summary>
        /// 停止多路录音
        /// </summary>
        /// <returns></returns>
        [DllImport(DllPath, EntryPoint = "stopMultiRecord", CallingConvention = CallingConvention.Cdecl)]
        public static extern int stopMultiRecord();

        /// <summary>
        /// 获取帅选出的设备列表
        /// </summary>
        /// <param name="pOut">输出列表，内容为UTF8格式</param>
        /// <param name="nOutMax">输出缓冲区长度</param>
        [DllImport(DllPath, EntryPoint = "getDeviceList", CallingConvention = CallingConvention.Cdecl)]
        public static extern void getDeviceList(byte[] pOut, int nOutMax);

        //16k-》8k重采样
        [DllImport(DllPath, EntryPoint = "resampleInit", CallingConvention = CallingConvention.Cdecl)]
        public static extern int resampleInit(int inputSample);
        /// <summary>
        /// Releases a resampler instance that resampleInit returned; resample takes that same
        /// instance with input bytes and an output buffer bounded by nOutMax.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "resampleDinit", CallingConvention = CallingConvention.Cdecl)]
        public static extern void resampleDinit(int ins);
        //收集完的语音数据进行转换处理
        [DllImport(DllPath, EntryPoint = "resample", CallingConvention = CallingConvention.Cdecl)]
        public static extern int resample(int ins, byte[] pData, int nValue, byte[] pOut, int nOutMax);
    }
}
