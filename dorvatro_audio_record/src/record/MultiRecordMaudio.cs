/*
 * Wraps a native multi-channel recorder. start passes a callback delegate to startMultiRecordV2,
 * builds one event object and one mic id per channel, and announces the mic ids. The native side
 * then calls onMultiRecordMsg for each channel buffer, which copies the audio into that channel's
 * reused event object and raises AudioBuffReceived. stop and Dispose clear the recording flag and
 * call stopMultiRecord; start and stop log failures and return ERROR_START or ERROR_STOP.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using NAudio;
using NAudio.Wave;
using com.milefen.dorvatro.@record.core;
using com.milefen.dorvatro.util;
using System.Windows.Forms;

namespace com.milefen.dorvatro.record
{
    public class MultiRecordMaudio : IMultiRecordControl
    {
        /// <summary>
        /// Holding the delegate in a field keeps it reachable while native code may call it;
        /// because it is static, each new instance replaces the previous one.
        /// </summary>
        private static LorriroRecordDll.MultiRecordCallback mMultiCallback = null;
        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        private AudioEventArgs[] mAudioEvents;
        private bool mIsRecording = false;
        public event EventHandler<MicidsChangeArgs> MicidsChanged;
        private int[] mMicids;
        public const int ERROR_START = -1001;
        public const int ERROR_STOP = -1002;

        private byte[][] mMixInBuffer;//存放每个麦克风的数据
        private int[] mMixInBufferFillStatus;//填充状态
        private int channelNum = 0;//通道个数
        private int lastChannelId = -1;

        public MultiRecordMaudio()
        {
            mMultiCallback = new LorriroRecordDll.MultiRecordCallback(onMultiRecordMsg);

        }

        public static string getDeviceInfo()
        {
            try
            {
                // The 16000-byte buffer is decoded whole with the system default encoding, so
                // unused trailing zero bytes appear as NUL characters in the returned string.
                byte[] bData = new byte[4000 * 4];
                LorriroRecordDll.getDeviceList(bData, bData.Length);
                return System.Text.Encoding.Default.GetString(bData);
            }
            catch (Exception ex)
            {
                LogUtil.Error("getDeviceInfo error", ex);
                return "";
            }
        }

        public int start(int num, string drivername)
        {
            int ret = 0;
            // The channel count is stored before the native call, so it changes even when start
            // fails.
            channelNum = num;
            try
            {
                ret = LorriroRecordDll.startMultiRecordV2(mMultiCallback, num, drivername);
                LogUtil.log.Debug("startMultiRecord ret=" + ret + "");
                if (ret == 0)
                {
                    mIsRecording = true;
                    // Both arrays are rebuilt on each successful start; mic ids are 1-based, so
                    // num 3 gives 1, 2, 3.
                    mAudioEvents = new AudioEventArgs[channelNum];
                    mMicids = new int[channelNum];

                    for (int i = 0; i < channelNum; i++)
                    {
                        mAudioEvents[i] = new AudioEventArgs(new byte[1280], 0, 0);
                        mMicids[i] = (i+1);
                    }
                    if (MicidsChanged != null)
                    {
                        MicidsChanged(this, new MicidsChangeArgs(mMicids));
                    }
                }
                else
                {
                    ret = ERROR_START;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("MultiRecordMaudio start error", ex);
                ret = ERROR_START;
            }
            return ret;
        }

        public void query(String code)
        {

        }

        public int stop()
        {
            int ret = 0;
            try
            {
                // The flag is cleared before the native call, so isRecording reports false even if
                // stopping throws.
                mIsRecording = false;

                ret = LorriroRecordDll.stopMultiRecord();
                LogUtil.log.Debug("MultiRecordMaudio stopMultiRecord ret=" + ret + "");
            }
            catch (Exception ex)
            {
                LogUtil.log.Debug("MultiRecordMaudio stop error", ex);
                ret = ERROR_STOP;
            }
            return ret;

        }

        public bool isRecording()
        {
            return mIsRecording;
        }

        public void onMultiRecordMsg(int nMessage, IntPtr pData, int nValue, int nIndex)
        {
            if (IntPtr.Zero == pData)
            {
                return;
            }
            try
            {
                // nIndex selects the channel's event object, which is reused, so handlers see the
                // same instance overwritten by the next buffer for that channel.
                AudioEventArgs ae = mAudioEvents[nIndex];
                if (ae.mData == null || ae.mData.Length != nValue)
                {
                    // A new array is allocated only when the size changes; a 1280-byte callback
                    // reuses the initial buffer, while 640 bytes allocates a new one.
                    ae.mData = new byte[nValue];
                }
                Marshal.Copy(pData, ae.mData, 0, nValue);

                ae.mChannelId = nIndex;
                ae.mMicId = (nIndex + 1);
                
                if (ae.mChannelId < channelNum)
                {
                    if (AudioBuffReceived != null)
                    {
                        AudioBuffReceived(this, ae);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("MultiRecordMaudio_onMultiRecordMsg", ex);
            }
        }

        public void setVolume(int volume)
        {

        }

        public void closeCueLight()
        {

        }

        /// <summary>
        /// Unlike stop, the native return code is ignored here and exceptions are not caught.
        /// </summary>
        public void Dispose()
        {
            mIsRecording = false;
            LorriroRecordDll.stopMultiRecord();
        }
    }
}
