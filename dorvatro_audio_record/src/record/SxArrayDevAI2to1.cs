/*
 * Records through a native ASIO wrapper library and republishes each channel as 1280-byte frames
 * through AudioBuffReceived. The constructor registers RecvAudio as the native callback and opens
 * the configured driver. start and stop run and halt capture and switch the HID cue light, and
 * Dispose releases the native handle. RecvAudio collects two packages of interleaved 16-bit
 * samples, splits them per channel with AudioUtils, and feeds each channel's bytes to its own
 * frame accumulator in CallBackAudio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;  // 支持过程调用；
using com.milefen.dorvatro.util;
using com.milefen.dorvatro.record.record.util;

namespace com.milefen.dorvatro.record
{
    public class SxArrayDevAI2to1 : IMultiRecordControl
    {
        #region Const Value
        /// <summary>
        /// 错误起动错误
        /// </summary>
        public const int ERROR_START = -1001;
        /// <summary>
        /// 错误停止
        /// </summary>
        public const int ERROR_STOP = -1002;
        #endregion

        #region event

        /// <summary>
        /// 录音数据获得通知
        /// </summary>
        public event EventHandler<AudioEventArgs> AudioBuffReceived;
       /// <summary>
        /// 麦克分区参数变化事件
        /// </summary>
        public event EventHandler<MicidsChangeArgs> MicidsChanged;
        #endregion

        /// <summary>
        /// Relative path, resolved when the first native function is called.
        /// </summary>
        private const string dllPath = ".\\lib\\HuiYi_EightMic_DLL.dll";

        int SEND_FRAME_SIZE = 1280;

        #region dll

        /// <summary>
        /// 作用：按驱动名与采样率打开录音设备，并注册录音数据回调
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="funRecvAudioCB"></param>
        /// <param name="strDrvName"></param>
        /// <param name="sampleRate"></param>
        /// <returns></returns> 
        [DllImport(dllPath, CharSet = CharSet.Ansi, EntryPoint = "AsioCreate", CallingConvention = CallingConvention.StdCall)]
        public static extern int AsioCreate(out IntPtr handle, RecvAudioCB funRecvAudioCB, string strDrvName, double sampleRate);


        /// <summary>
        ///  作用：启动采集与播放
        /// </summary>
        /// <param name="hanlde"></param>
        /// <returns></returns>
        [DllImport(dllPath, CharSet = CharSet.Ansi, EntryPoint = "AsioProcessStart", CallingConvention = CallingConvention.StdCall)]
        public static extern int AsioProcessStart(IntPtr hanlde);

        /// <summary>
        /// 作用：停止采集与播放
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        [DllImport(dllPath, CharSet = CharSet.Ansi, EntryPoint = "AsioProcessEnd", CallingConvention = CallingConvention.StdCall)]
        public static extern int AsioProcessEnd(IntPtr handle);

        /// <summary>
        /// 作用：异步释放dll资源
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        [DllImport(dllPath, CharSet = CharSet.Ansi, EntryPoint = "AsioRelease", CallingConvention = CallingConvention.StdCall)]
        public static extern int AsioRelease(IntPtr handle);
        #endregion

        /// <summary>
        /// Keeps the callback delegate referenced for the object's lifetime. The native library
        /// holds only a function pointer, and a collected delegate would leave that pointer
        /// invalid.
        /// </summary>
        private RecvAudioCB memPrivateRecvDataCB;
        /// <summary>
        /// Number of packages currently held in shortAudioData: 0 or 1 between callbacks.
        /// </summary>
        int recvCount = 0;
        private static int samplesPerChn = 256;
        private int channelCount = 2;
        /// <summary>
        /// Number of packages collected before one flush; shortAudioData holds exactly this many.
        /// </summary>
        private static int maxCountOfPackage = 2;
        short[] shortAudioData;

        private AudioEventArgs[] mAudioEvents;
        private Settings mSettings;

        bool isrecording = false;
        /// <summary>
        /// Native handle from AsioCreate, passed to every later native call.
        /// </summary>
        private IntPtr memHandle;
        int ret = 0;

        /// <summary>
        /// Signature the native library calls with a pointer to the samples and their count.
        /// </summary>
        public delegate void RecvAudioCB(IntPtr buf, int len);

        /// <param name="chCount">interleaved channels the device delivers: 2, or channel_number for the 8-mic array</param>
        public SxArrayDevAI2to1(Settings settings, int chCount = 2)
        {
            // 数据初始化
            mSettings = settings;
            channelCount = chCount;
            // Room for two packages: with 2 channels, 2 * 2 * 256 = 1024 shorts.
            shortAudioData = new short[maxCountOfPackage * channelCount * samplesPerChn];
            // 准备通知数组
            mAudioEvents = new AudioEventArgs[mSettings.mConfig.cur_device.channel_number];
            for (int i = 0; i < mAudioEvents.Length; i++)
            {
                mAudioEvents[i] = new AudioEventArgs(new byte[SEND_FRAME_SIZE], i, i + 1);
            }
            try
            {
                memPrivateRecvDataCB = new RecvAudioCB(this.RecvAudio);
                // The result code is stored in ret. Exceptions, such as a missing library, are
                // logged and construction still completes.
                ret = AsioCreate(out memHandle, memPrivateRecvDataCB, mSettings.mConfig.cur_device.driver_name, mSettings.mConfig.cur_device.sample_rate);
            }
            catch (Exception ex)
            {
                LogUtil.Error("SxArrayDevAI AsioCreate error", ex);
            }
        }

        /// <summary>
        /// 收到录音数据
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="len"></param>
        private void RecvAudio(IntPtr buf, int len)
        {
            {
                /*
                 * 截取读音数据
                 */
                int pkgLen = samplesPerChn * channelCount;
                // len counts shorts, since Marshal.Copy below copies that many elements. A
                // reported 2048 is accepted as one full package of pkgLen shorts, and any other
                // size not equal to pkgLen is dropped with a debug log. With 2 channels, pkgLen is
                // 256 * 2 = 512.
                if (len == 2048)
                {
                    len = pkgLen;

                }
                if(len != pkgLen)
                {
                    LogUtil.Debug("RecvAudio  RecvAudio error size " + len);
                    return;
                }
                try
                {

                    // Each package lands after those already held: with two channels, recvCount 0
                    // fills shorts 0 to 511 and recvCount 1 fills 512 to 1023.
                    Marshal.Copy(buf, shortAudioData, recvCount * pkgLen, pkgLen);
                    recvCount++;
                    if (recvCount == maxCountOfPackage)
                    {
                        // Flushing a copy frees shortAudioData to be refilled by the next
                        // callback.
                        short[] shortdata = new short[maxCountOfPackage * pkgLen];
                        shortAudioData.CopyTo(shortdata, 0);

                        // Samples per channel across both packages: 2 * 512 / 2 = 512.
                        len = maxCountOfPackage * pkgLen / channelCount;
                        int channelNumTotal = channelCount;
                        int channelid = 0;
                        // Each channel index is passed with the per-channel sample count and the
                        // total channel count, and the returned bytes go to that channel's
                        // accumulator.
                        for (int i = channelid; i < channelCount; i++, channelid++)
                        {
                            // 从录音数据中分离出某个通道的数据
                            byte[] data = AudioUtils.splitInterleavedByteSamples(shortdata, (uint)len, (uint)i, (uint)channelNumTotal);
                            CallBackAudio(i, data, data.Length);
                        }
                        // Reset after delivery, so the next package starts again at offset 0.
                        recvCount = 0;
                    }

                }
                catch (Exception ex)
                {
                    LogUtil.Error("SxArrayDevAI RecvAudio error", ex);
                }
            }

        }


        /// <summary>
        /// 录音数据通知
        /// </summary>
        /// <param name="mBuffer"></param>
        /// <param name="Len"></param>
        private void CallBackAudio(int channelid, byte[] mBuffer, int Len)
        {
            try
            {
                // With one configured channel, mAudioEvents has a single slot, so channel 1 is
                // dropped here.
                if (mSettings.mConfig.cur_device.channel_number == 1 && channelid == 1)
                    return;

                // 将数据放在数组内部
                mAudioEvents[channelid].mChannelId = channelid;
                mAudioEvents[channelid].mMicId = channelid + 1;
                // 若超出最大
                if (mAudioEvents[channelid].mDataLength + Len >= SEND_FRAME_SIZE)
                {
                    // 计算出多余字节个数
                    int left = SEND_FRAME_SIZE - mAudioEvents[channelid].mDataLength;
                    // Emits at most one frame per call and keeps the rest at the start of mData.
                    // For example, 1000 bytes pending with Len 1024 gives left = 280, a raised
                    // frame, and remain = 744 moved to the front. This requires Len - left to fit
                    // in SEND_FRAME_SIZE, which holds for any Len up to 1280.
                    Array.Copy(mBuffer, 0, mAudioEvents[channelid].mData, mAudioEvents[channelid].mDataLength, left);
                    // 通知外部
                    if (this.AudioBuffReceived != null)
                    {
                        // Handlers get the same object and mData array each time, and the next
                        // call overwrites them.
                        this.AudioBuffReceived(this, mAudioEvents[channelid]);
                    }

                    int remain = Len - left;
                    Array.Copy(mBuffer, left, mAudioEvents[channelid].mData, 0, remain);
                    mAudioEvents[channelid].mDataLength = remain;
                }
                else
                {
                    Array.Copy(mBuffer, 0, mAudioEvents[channelid].mData, mAudioEvents[channelid].mDataLength, Len);
                    mAudioEvents[channelid].mDataLength += Len;

                }


            }
            catch (Exception ex)
            {
                LogUtil.Error("SxArrayDevAI CallBackAudio", ex);
            }

        }

        /// <summary>
        /// 开始录音
        /// </summary>
        /// <returns></returns>
        public int start(int num, String devName)
        {
            int ret = 0;
            try
            {
                ret = AsioProcessStart(memHandle);
                // Only a native result of 0 counts as started. Other codes are logged and returned
                // as ERROR_START, leaving isrecording false.
                if (ret == 0)
                {
                    isrecording = true;
                    ControlLight(1);
                }
                else
                {
                    LogUtil.Debug("SxArrayDevAI AsioProcessStart error: " + ret);
                    ret = ERROR_START;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("SxArrayDevAI start error", ex);
                ret=ERROR_START;
            }
            return ret;
        }
        public bool isRecording()
        {
            return isrecording;
        }
        /// <summary>
        /// 注销硬件
        /// </summary>
        /// <returns></returns>
        public int stop()
        {

            int ret = 0;
            try
            {
                // Returns the native result as is. isrecording is cleared and the light turned off
                // unless the call throws.
                ret = AsioProcessEnd(memHandle);
                isrecording = false;
                ControlLight(0);
            }
            catch (Exception ex)
            {
                LogUtil.Error("SxArrayDevAI start error", ex);
                ret=ERROR_STOP;
            }
            return ret;
        }

        public void query(string code)
        {

        }

        public void setVolume(int volume)
        {

        }

        /// <summary>
        /// Always reports the data as present.
        /// </summary>
        public bool onCheckData()
        {
            return true;
        }

        public void closeCueLight()
        {
            ControlLight(0);
        }

        private void ControlLight(byte num)
        {
            HidLibrary.WriteHidInfo(num);
            com.milefen.dorvatro.util.LogUtil.log.Info("closeCueLight ok!");

        }

        /// <summary>
        /// 释放硬件
        /// </summary>
        public void Dispose()
        {
            // Releases the native handle, then switches the cue light off.
            AsioRelease(memHandle);
            ControlLight(0);
        }
    }
}
