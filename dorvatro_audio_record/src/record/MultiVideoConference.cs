/*
 * Merges two recorders into one two-channel stream: InnerRecord gives channel 0 (left) and
 * SimpleRecord gives channel 1 (right). Left frames are queued as they arrive. Each right frame
 * raises two events, first a dequeued left frame, or 1280 zero bytes if none is queued, then the
 * right frame. start starts the right recorder first and stops it again if the left one fails;
 * stop and Dispose stop both.
 */
using com.milefen.dorvatro.util;
using System;
using System.Collections.Concurrent;
namespace com.milefen.dorvatro.record
{
    public class MultiVideoConference : IMultiRecordControl
    {
        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        public event EventHandler<MicidsChangeArgs> MicidsChanged;
        //左声道AC1640  右声道简单录音
        private ConcurrentQueue<AudioEventArgs> mAudioInnerQueue;
        private SimpleRecord simpleRecord;
        private InnerRecord acomeRecord;
        private Boolean recording = false;
        private Settings mSettings;
        public MultiVideoConference(Settings setting)
        {
            mSettings = setting;
            acomeRecord = new InnerRecord(mSettings, 0, 1);
            acomeRecord.AudioBuffReceived += AcomeRecord_AudioBuffReceived;
            mAudioInnerQueue = new ConcurrentQueue<AudioEventArgs>();
            simpleRecord = new SimpleRecord(mSettings);
            simpleRecord.AudioBuffReceived += Received ;
        }

        private byte[][] mMixInBuffer = new byte[2][];

        /// <summary>
        /// Queues a new args object with the same data, channel and mic fields, so the left frame
        /// waits for the next right frame.
        /// </summary>
        private void AcomeRecord_AudioBuffReceived(object sender, AudioEventArgs e)
        {
            //为了避免音频数据丢帧 ，首先保存左声道数据
            mAudioInnerQueue.Enqueue(new AudioEventArgs(e.mData, e.mChannelId, e.mMicId));
        }

        private void Received(object sender, AudioEventArgs e)
        {
            if (AudioBuffReceived == null) return;
            // Overrides the channel and mic values set by SimpleRecord, so the right frame is
            // labelled channel 1, mic 2.
            e.mChannelId = 1;
            e.mMicId = 2;
            //从队列中获取左声道采集的数据
            AudioEventArgs left;
            //如果数据对列为空
            if (mAudioInnerQueue.IsEmpty)
            {
                // A silent 1280-byte left frame labelled channel 0, mic 1 keeps the output in
                // pairs when no left data is queued.
                left = new AudioEventArgs(new byte[1280], 0, 1);
            }
            else
            {
                //出队
                if (!mAudioInnerQueue.TryDequeue(out left))
                {
                    // The same silent frame is used if the dequeue finds nothing.
                    left = new AudioEventArgs(new byte[1280], 0, 1);
                }
            }
            // Left is raised before right for every pair.
            AudioBuffReceived(this, left);
            AudioBuffReceived(this, e);
        }

        public int start(int channelNum, string driverName)
        {
            int lRet = 0;
            int deviceId = 0;
            // The right recorder uses the first entry of mDeviceIndexs, or 0 when none is set; the
            // left recorder is started on device 0 with a fixed rate of 16000.
            if (mSettings.mDeviceIndexs != null)
            {
                deviceId = mSettings.mDeviceIndexs[0];
            }
            else
                deviceId = 0;
            lRet = simpleRecord.start(16000, deviceId);
            if (lRet == 0)
            {
                // The left recorder starts only if the right one started; if it fails, the right
                // one is stopped again.
                lRet = acomeRecord.start(16000, 0);
                if (lRet != 0) simpleRecord.stop();
            }
            if (lRet == 0)
            {
                recording = true;
            }
            return lRet;
        }


        public bool isRecording()
        {
            return recording;
        }

        public int stop()
        {
            int result = 0;
            // Both recorders are stopped even if the first stop reports an error.
            result = simpleRecord.stop();
            result = acomeRecord.stop();
            recording = false;
            return result;
        }
        public void query(string code)
        {
        }

        public void setVolume(int volume)
        {
        }
        public void closeCueLight()
        {
        }
        public void Dispose()
        {
            simpleRecord.stop();
            acomeRecord.stop();
        }
    }
}
