/*
 * Runs a native recorder through LorriroRecordDll and regroups its callback data into 2560-byte
 * frames, which it raises through AudioBuffReceived. start creates an instance with the callback
 * delegate, starts it, and releases it again if starting fails; stop stops and releases it. Each
 * native callback runs recordMsg, which copies the unmanaged bytes into a managed array.
 * CallBackAudio then adds them to a single reused AudioEventArgs, raises the event when a frame is
 * full, and moves any remainder to the front of the frame.
 */
using com.milefen.dorvatro.@record.core;
using com.milefen.dorvatro.util;
using System;
using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.record
{
    public class DoubleChannelRecord : ISingleRecordControl
    {
        public event EventHandler<AudioEventArgs> AudioBuffReceived;

        /// <summary>
        /// Kept in a field so the garbage collector does not reclaim the delegate while native code
        /// can still call it.
        /// </summary>
        private LorriroRecordDll.IRecordMultiCallback mRecordCallback;

        private bool mIsRecording = false;
        private byte[] mData = null;
        private AudioEventArgs mAudioEvent = null;
        private Int32 mInstance = 0;
        private int mChannelId = 0;
        /// <summary>
        /// 640 * 4 = 2560 bytes per raised frame.
        /// </summary>
        private int SEND_FRAME_SIZE = 640 * 4;
        public DoubleChannelRecord(int channelId)
        {
            mChannelId = channelId;
            mRecordCallback = new LorriroRecordDll.IRecordMultiCallback(recordMsg);
        }

        /// <summary>
        /// 开始录制
        /// </summary>
        /// <returns></returns>
        public int start(int sampleRate = 16000, int deviceId = 0)
        {
            // An instance of 0 means initialization failed; -1 is returned without trying to
            // start.
            mInstance = LorriroRecordDll.initRecordV2(deviceId, mRecordCallback, sampleRate);
            if (0 == mInstance)
            {
                return -1;
            }
            int startRet = LorriroRecordDll.startRecordV2(mInstance);
            LogUtil.Info("simple start ret=" + startRet.ToString() + " deviceId=" + deviceId.ToString());
            // startRecordV2 returns 0 on success; any other value releases the instance and is
            // passed back to the caller.
            mIsRecording = 0 == startRet;
            if (!mIsRecording) LorriroRecordDll.uninitRecordV2(mInstance);
            return startRet;
        }
        /// <summary>
        /// 停止录制
        /// </summary>
        /// <returns></returns>
        public int stop()
        {
            mIsRecording = false;
            int ret = LorriroRecordDll.stopRecordV2(mInstance);
            LorriroRecordDll.uninitRecordV2(mInstance);
            return ret;
        }

        public void recordMsg(int nMessage, int nDeviceId, IntPtr pData, int nValue)
        {
            // A callback without a data pointer is ignored.
            if (IntPtr.Zero == pData) { return; }
            try
            {
                // The array is reallocated only when the callback size changes; otherwise the next
                // callback overwrites it.
                if (null == mData || mData.Length != nValue)
                {
                    mData = new byte[nValue];
                }
                Marshal.Copy(pData, mData, 0, nValue);

                CallBackAudio(mChannelId, mData, mData.Length);

            }
            catch (Exception ex)
            {
                LogUtil.Error("MultieRecordCommon recordMsg error", ex);
            }
        }

        private void CallBackAudio(int channelid, byte[] mBuffer, int Len)
        {
            try
            {
                if (mAudioEvent == null)
                {
                    // Created once with mic id channelid + 1 and reused for every frame, so after
                    // handlers return its buffer is overwritten.
                    mAudioEvent = new AudioEventArgs(new byte[SEND_FRAME_SIZE], channelid, channelid + 1);
                }
                // The test is strictly less-than: with 2000 bytes held, 560 more reach exactly
                // 2560 and take the else branch, which raises the event and keeps a remainder of
                // 0.
                if (mAudioEvent.mDataLength + Len < SEND_FRAME_SIZE)//如果没有累计满一帧
                {
                    Array.Copy(mBuffer, 0, mAudioEvent.mData, mAudioEvent.mDataLength, Len);
                    mAudioEvent.mDataLength += Len;
                }
                else
                {
                    // With 2000 bytes held and 1000 arriving, lenLast is 560; the frame is raised,
                    // and then 440 bytes move to the front.
                    int lenLast = SEND_FRAME_SIZE - mAudioEvent.mDataLength;
                    Array.Copy(mBuffer, 0, mAudioEvent.mData, mAudioEvent.mDataLength, lenLast);
                    mAudioEvent.mDataLength = SEND_FRAME_SIZE;
                    if (AudioBuffReceived != null)
                        AudioBuffReceived(this, mAudioEvent);
                    //小于一帧的byte数据在下个回调中会追加到后面
                    int iOldDataLength = Len - lenLast;
                    // The remainder goes to the start of the same array the handlers just
                    // received, after they have returned.
                    Array.Copy(mBuffer, lenLast, mAudioEvent.mData, 0, iOldDataLength);
                    mAudioEvent.mDataLength = iOldDataLength;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("DoubleChannelRecord CallBackAudio", ex);
            }
        }

        public bool isRecording()
        {
            return mIsRecording;
        }
        public bool onCheckData()
        {
            return true;
        }
        public void Dispose()
        {
            // A recorder disposed without stop is stopped and released here.
            if (mIsRecording) stop();
        }

    }
}
