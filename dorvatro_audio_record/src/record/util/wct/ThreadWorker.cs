/*
 * Drives one channel's session on a CTEngineWorker. The constructor starts the session for the
 * channel on the given engine instance. writeData pushes one chunk of audio, then drains every
 * result the engine has ready and raises onWctCallBack for each on the caller's thread.
 * nAlreadyWriteBytes carries this channel's running byte offset across calls, so chunks must be
 * written in order. reset and stop forward to the engine for this instance.
 */
using com.milefen.dorvatro.util;
using com.milefen.dorvatro.wctEngine;
using System;
using System.Collections.Generic;

namespace com.milefen.dorvatro.record.util.wct
{
    public class ThreadWorker
    {
        public Queue<AudioEventArgs> mQueue = new Queue<AudioEventArgs>();
        private int mChannelId = 0;
        private int mChannelNum = 0;

        private AudioEventArgs mAudioEventArgs = new AudioEventArgs();

        public event EventHandler<AudioEventArgs> onWctCallBack;

        int nAlreadyWriteBytes = 0;
        long mInstance = 0;

        private com.milefen.dorvatro.wctEngine.CTEngineWorker mWctWorker = null;

        public ThreadWorker(long ins, int channelId, int channelNum)
        {
            mInstance = ins;
            mChannelId = channelId;
            mChannelNum = channelNum;
            mWctWorker = new com.milefen.dorvatro.wctEngine.CTEngineWorker();
            long ret = mWctWorker.start(mInstance, mChannelId);
            LogUtil.Info(string.Format("wct engine start session ret={0}，nMicId={1}", ret, mChannelId));
        }

        public void writeData(AudioEventArgs audioData)
        {
            if (audioData == null)
            {
                return;
            }
            // The offset passed here counts the bytes written before this chunk. It grows by the
            // chunk length afterwards, even when the write returns an error.
            long ret = mWctWorker.audioDataWrite(mInstance, audioData.mData, audioData.mData.Length, mChannelId, nAlreadyWriteBytes);
            if (ret != 0)
            {
                LogUtil.Debug("wct engine audio data write ret=" + ret);
            }
            else
            {
                LogUtil.Debug("send data to wct mic = " + mChannelId);
            }
            nAlreadyWriteBytes += audioData.mData.Length;
            byte[] outdata = null;
            int nOutLen = 0;
            byte[] outdataPre = null;
            int nOutLenPre = 0;
            int ct_status = 0;
            int timeStart = 0;
            // nMicId is passed by ref, so the engine can report results for a different mic id than
            // this channel.
            int nMicId = mChannelId;
            bool bBreak = false;
            while (!bBreak)
            {
                // Polls until the engine reports no output or a finish. Begin, continue and end
                // results are forwarded, and any other status waits 1 ms and polls again, so
                // writeData blocks until the engine settles.
                ret = mWctWorker.audioDataRead(mInstance, ref nMicId, ref outdata, ref nOutLen, ref outdataPre, ref nOutLenPre, ref ct_status, ref timeStart);
                switch (ct_status)
                {
                    case CT_STATUS.CT_OUT_NONE:
                        bBreak = true;
                        break;
                    case CT_STATUS.CT_OUT_BEGIN:
                    case CT_STATUS.CT_OUT_CONTINUE:
                    case CT_STATUS.CT_OUT_END:
                        handleReadData(nMicId, outdata, nOutLen, outdataPre, nOutLenPre, ct_status, timeStart);
                        break;
                    case CT_STATUS.CT_OUT_FINISH:
                        bBreak = true;
                        break;
                    default:
                        System.Threading.Thread.Sleep(1);
                        break;
                }
            }
        }

        private void handleReadData(int nMicId, byte[] data, int outLen, byte[] dataPre, int outLenPre, int ct_status, int timeStart)
        {
            // Results with no data array are dropped. outLen and the preceding-data arguments are
            // not passed on, so the handler receives the whole data array.
            if (data == null)
            {
                return;
            }
            if (onWctCallBack != null)
            {
                mAudioEventArgs = new AudioEventArgs(data, nMicId, nMicId + 1);
                onWctCallBack(this, mAudioEventArgs);
            }
        }

        public void reset()
        {
            mWctWorker.reset(mInstance);
        }

        /// <summary>
        /// 停止记录
        /// </summary>
        public void stop(int nMicId)
        {
            // Uses the mic id given by the caller, not this worker's channel id.
            mWctWorker.stop(mInstance, nMicId);
        }
    }
}
