/*
 * Collects audio frames from one or more data ports into per-port buffers and forwards them, one
 * round at a time, on a background polling thread. Subclasses create the buffers in DoStart and
 * push raw bytes through Append. start sets the recording flag, calls DoStart and, on a zero
 * result, starts SendDataThread. Each poll first lets CheckAndFillEmptyData pad lagging ports with
 * silent frames. CheckAndSendData then drains MinQueueLength frames per queue only when every port
 * has data, numbering channels in port order and raising MicidsChanged when any channel's mic id
 * differs from the last round. stop and Dispose clear the flag that ends the polling loop.
 */
using com.milefen.dorvatro.util;
using System;
using System.Linq;
using System.Threading;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// Implements IMultiRecordControl with template hooks: the public start, stop, query,
    /// setVolume, closeCueLight and Dispose each delegate to a protected virtual Do method, which
    /// here does nothing or returns 0.
    /// </summary>
    public class MultieRecordBase : IMultiRecordControl
    {
        /// <summary>
        /// Raised on the polling thread once for each dequeued frame, whether real or padded.
        /// </summary>
        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        public event EventHandler<MicidsChangeArgs> MicidsChanged;
        /// <summary>
        /// 至少一个声道没数据时，就把其他有数据的声道的音频帧队列填充一个空帧到结尾；
        /// </summary>
        public bool mSomeChannelNoDataFill = true;
        /// <summary>
        /// 一段时间内至少一个声道没数据时，就把其他有数据的声道的音频帧队列填充空帧到结尾；
        /// </summary>
        public int mOverTimeMillisecond = 240;
        /// <summary>
        /// 所有声道均无数据时，且超时，填充空帧；
        /// </summary>
        public bool mAllChannelNoDataFill = false;

        protected AudioBufferBase[] mAudioBuff;//声道输入数据，单声道一个、双声道最先支持2L(两个数据队列 左声道 和 右声道）
        private bool mIsRecording = false;
        private int[] mMicIds;
        /// <summary>
        /// Reset only when every port holds data and a round is sent, so with mAllChannelNoDataFill
        /// on it measures how long sending has stalled.
        /// </summary>
        private DateTime mLastReceiveTime;
        private int mChannelNum { get; set; }//声道 
        private int mDataPortNum { get; set; }//接受端口数
        /// <summary>
        /// Number of channels each port carries; the padding step uses it to find a port's first
        /// channel index.
        /// </summary>
        private int mOneDataPortChannelNum { get; set; }
        /// <summary>
        /// When oneDataPortChannelNum is 0 it becomes channelNum / dataPortNum, so 2 channels on 1
        /// port gives 2 and 8 channels on 8 ports gives 1. mMicIds holds one last-seen id per
        /// channel, while the buffer slots stay null until a subclass fills them in DoStart.
        /// </summary>
        public MultieRecordBase(int channelNum,int dataPortNum=1,int oneDataPortChannelNum=0)//一个数据端口（包含几个声道数）一定要知道（因为不知道数据端口包含的声道数，没法填充空数据）
        {
            mLastReceiveTime = DateTime.Now;
            mLastLogTime = DateTime.Now;
            mChannelNum = channelNum;
            mDataPortNum = dataPortNum;
            mOneDataPortChannelNum = oneDataPortChannelNum;
            if (mOneDataPortChannelNum == 0)
                mOneDataPortChannelNum = channelNum / dataPortNum;
            mMicIds = new int[mChannelNum];
            mAudioBuff = new AudioBufferBase[mDataPortNum];
        }
        /// <param name="dataPortIndex">数据来源索引</param>
        public void Append(byte[] data, int len,int dataPortIndex=0)
        {
            // dataPortIndex must lie within the dataPortNum given to the constructor, and that
            // slot must already have been filled by DoStart.
            mAudioBuff[dataPortIndex].Append(data, len);
        }
        private void SendDataThread(object param)
        {
            // Loops until stop or Dispose clears mIsRecording; the 2 ms sleep keeps the poll from
            // spinning.
            while (mIsRecording)
            {
                try
                {
                    CheckAndSendData();
                    Thread.Sleep(2);
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop keeps polling.
                    LogUtil.Error("Send Error:", ex);
                }
            }
        }
        private bool CheckAndSendData()
        {
            // A false result here means some port is empty and no padding rule applied, so nothing
            // is sent this poll.
            if(!CheckAndFillEmptyData())
            {
                return false;
            }
            //检查多个数据队列的队列缓存帧数，最少的不能为0；
            for (int i = 0; i < mDataPortNum; i++)
            {
                if (mAudioBuff[i].IsEmpty())
                {
                    return false;
                }
            }
			mLastReceiveTime = DateTime.Now;
            // Channels are numbered in port order. With one port using two queues and
            // MinQueueLength 1, queue 1 gives channel 0 and queue 2 gives channel 1; a second such
            // port would continue at 2.
            int currentChannelIndex = 0;
            bool isMicidChange = false;
            AudioEventArgs dequeueData=null;
            for (int m = 0; m < mAudioBuff.Length; m++)
            {
                // Each queue yields MinQueueLength frames per round, interleaving queue 1 and
                // queue 2 frames when a port uses two queues.
                for (int j = 0; j < mAudioBuff[m].MinQueueLength; j++)
                {
                    if (mAudioBuff[m].DequeueAudio1(out dequeueData))
                    {
                        SendData(dequeueData);
                        // Compares against the id this channel index had in the previous round;
                        // mMicIds starts as all zeros, so a first nonzero id counts as a change.
                        if (dequeueData.mMicId != mMicIds[currentChannelIndex])
                        {
                            isMicidChange = true;
                        }
                        mMicIds[currentChannelIndex] = dequeueData.mMicId;
                        currentChannelIndex++;

                    }
                    if (mAudioBuff[m].IsUseTwoQueue)
                    {
                        if (mAudioBuff[m].DequeueAudio2(out dequeueData))
                        {
                            SendData(dequeueData);
                            if (dequeueData.mMicId != mMicIds[currentChannelIndex])
                            {
                                isMicidChange = true;
                            }
                            mMicIds[currentChannelIndex] = dequeueData.mMicId;
                            currentChannelIndex++;
                        }
                    }
                }
            }
            if (isMicidChange)
            {
                // Raised once per round, after all frames are sent, with the whole mMicIds array.
                MicidsChanged?.Invoke(this, new MicidsChangeArgs(mMicIds));
            }
            return true;
        }
        private DateTime mLastLogTime;
        /// <summary>
        /// Decides whether a round can go out and pads ports that fall behind. It returns false
        /// only when some port is empty and no padding rule applies; otherwise it returns true,
        /// including when no port is empty and nothing is padded.
        /// </summary>
        private bool CheckAndFillEmptyData()
        {
            bool anyChannelHaveData = false;
            bool anyChannelNoData = false;
            int[] audioQueue1Lengths = new int[mDataPortNum];
            for (int m = 0; m < mDataPortNum; m++)
            {
                audioQueue1Lengths[m] = mAudioBuff[m].AudioQueue1Length;
                // A port counts as having surplus data only with at least two rounds buffered, for
                // example 4 frames when MinQueueLength is 2.
                if (audioQueue1Lengths[m] >= 2 * mAudioBuff[m].MinQueueLength)
                {
                    anyChannelHaveData = true;
                }
                if (mAudioBuff[m].IsEmpty())
                {
                    anyChannelNoData = true;
                }
            }

            // Padding runs when at least one port is empty and one of two rules holds:
            // mSomeChannelNoDataFill is on and another port has surplus data, or
            // mAllChannelNoDataFill is on and mOverTimeMillisecond (240 by default) has passed
            // since the last complete round.
            if (((mSomeChannelNoDataFill && anyChannelHaveData) || (mAllChannelNoDataFill && (DateTime.Now - mLastReceiveTime).TotalMilliseconds >= mOverTimeMillisecond))
                && anyChannelNoData)
            {
                var voiceIds = new System.Collections.Generic.List<int>();
                AudioEventArgs dequeueData = null;
                for (int m = 0; m < mDataPortNum; m++)
                {
                    // Uses the lengths captured above, so only ports holding less than one round
                    // are padded; their partial frames are discarded first so the padded round
                    // starts clean.
                    if (audioQueue1Lengths[m] < mAudioBuff[m].MinQueueLength)
                    {
                        for (int j = 0; j < audioQueue1Lengths[m]; j++)
                        {
                            mAudioBuff[m].DequeueAudio1(out dequeueData);
                            if (mAudioBuff[m].IsUseTwoQueue)
                            {
                                mAudioBuff[m].DequeueAudio2(out dequeueData);
                            }
                        }
                        // The first channel of port m is m times the channels per port; for
                        // example, with one channel per port, port 3 pads channel 3.
                        int currentChannelIndex = m * mOneDataPortChannelNum;
                        for (int j = 0; j < mAudioBuff[m].MinQueueLength; j++)
                        {
                            // Each silent frame is a zero-filled array of SEND_FRAME_SIZE bytes
                            // carrying the last known mic id stored for that channel index.
                            mAudioBuff[m].EnqueueAudio1(new AudioEventArgs(new byte[mAudioBuff[m].SEND_FRAME_SIZE], currentChannelIndex, mMicIds[currentChannelIndex]));
                            voiceIds.Add(currentChannelIndex);
                            currentChannelIndex++;
                            if (mAudioBuff[m].IsUseTwoQueue)
                            {
                                mAudioBuff[m].EnqueueAudio2(new AudioEventArgs(new byte[mAudioBuff[m].SEND_FRAME_SIZE], currentChannelIndex, mMicIds[currentChannelIndex]));
                                voiceIds.Add(currentChannelIndex);
                                currentChannelIndex++;
                            }
                        }
                    }
                }
                // Logs the padded channel indexes, such as "3,4,", at most once every 5 seconds.
                if (voiceIds.Any() && (DateTime.Now - mLastLogTime).TotalSeconds >= 5)
                {
                    mLastLogTime = DateTime.Now;
                    string log = string.Empty;
                    voiceIds.ForEach(i =>
                    {
                        log += i + "" + ",";
                    });
                    LogUtil.Info($"声道{log}无数据，自动填充空值！");
                }
            }else if (anyChannelNoData)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Invokes subscribers synchronously on the polling thread; nothing is raised when there
        /// are none.
        /// </summary>
        private void SendData(AudioEventArgs audioEvent)
        {
            if (null != AudioBuffReceived)
            {
                AudioBuffReceived(this, audioEvent);
            }
        }
        /// <summary>
        /// Default mixing delegates to MixerUtil.mixPcmData; subclasses may override it.
        /// </summary>
        protected virtual byte[] MixPcmData(byte[][] mixInBuffer)
        {
            return MixerUtil.mixPcmData(mixInBuffer);
        }
        /// <summary>
        /// mIsRecording is set before DoStart, so receive loops a subclass starts there already see
        /// recording as on. A nonzero DoStart result clears the flag and no send thread starts; the
        /// result is returned unchanged.
        /// </summary>
        public int start(int channelNum, string driverName)//只能2L 双声道
        {
            mIsRecording = true;
            int result = DoStart(channelNum, driverName);
            Console.Out.WriteLine("启动录音:" + result);
            if (result == 0)
                ThreadPool.QueueUserWorkItem(SendDataThread);
            else
                mIsRecording = false;
            return result;
        }
        protected virtual int DoStart(int channelNum, string driverName)
        {
            return 0;
        }
        public bool isRecording()
        {
            return mIsRecording;
        }
        public int stop()
        {
            // Cleared before DoStop so the polling loop and any subclass receive loops stop taking
            // new data.
            mIsRecording = false;
            int result = DoStop();
            Console.Out.WriteLine("停止录音:" + result);
            return result;
        }
        protected virtual int DoStop()
        {
            return 0;
        }
        public void query(string code)
        {
            DoQuery(code);
        }
        protected virtual void DoQuery(string code)
        {

        }
        public void setVolume(int volume)
        {
            DoSetVolume(volume);
            Console.Out.WriteLine("调节增益:" + volume);
        }
        protected virtual void DoSetVolume(int volume)
        {

        }
        public void closeCueLight()
        {
            DoCloseCueLight();
        }
        protected virtual void DoCloseCueLight()
        {

        }
        public void Dispose()
        {
            // Clears the flag first, then disposes each buffer DoStart created, skipping slots
            // that were never filled.
            mIsRecording = false;
            foreach (var queue in mAudioBuff)
            {
                if (queue != null) queue.Dispose();
            }
            DoDispose();
        }
        protected virtual void DoDispose()
        {

        }
    }
}
