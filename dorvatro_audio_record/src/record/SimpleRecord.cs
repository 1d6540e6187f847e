/*
 * Turns a two-channel capture from DoubleChannelRecord into a single mono stream. Each captured
 * buffer is split into left and right halves. The configured channel_index then picks the left
 * half, the right half, a mix of both, or the denoised result of both. That result is republished
 * through one reused AudioEventArgs with mic id 1 and channel 0. The constructor subscribes to the
 * inner recorder, so start, stop and Dispose just forward to it and track a recording flag.
 */
using com.milefen.dorvatro.util;
using log4net;
using System;
using System.Windows.Forms;

namespace com.milefen.dorvatro.record
{
    public class SimpleRecord :ISingleRecordControl
    {
        private AudioEventArgs mAudioEvent;
        public event EventHandler<AudioEventArgs> AudioBuffReceived;

        private bool mIsRecording = false;
        private Settings mSettings = null;
        private DoubleChannelRecord mDoubleChannelRecord = null;
        private byte[] leftData = null;
        private byte[] rightData = null;

        public SimpleRecord(Settings settings)
        {

            mSettings = settings;
            mAudioEvent = new AudioEventArgs();

            mAudioEvent.mMicId = 1;
            mAudioEvent.mChannelId = 0;
            mDoubleChannelRecord = new DoubleChannelRecord(0);
            mDoubleChannelRecord.AudioBuffReceived += mDoubleChannelRecord_AudioBuffReceived;
        }

        /// <summary>
        /// Buffers with null data are dropped without raising AudioBuffReceived.
        /// </summary>
        void mDoubleChannelRecord_AudioBuffReceived(object sender, AudioEventArgs e)
        {
            if (e.mData == null)
            {
                return;
            }
            // New half-size arrays are allocated for every buffer; a 1280-byte stereo buffer gives
            // two 640-byte halves.
            rightData = new byte[e.mData.Length / 2];
            leftData = new byte[e.mData.Length / 2];


            record.util.AudioUtils.splitData(e.mData, rightData, leftData);
            // For a channel_index outside 0–3, mData keeps whatever the previous buffer set, or
            // null before the first one.
            switch (mSettings.mConfig.cur_device.channel_index)
            {
                case 0:
                    mAudioEvent.mData = leftData;
                    break;

                case 1:
                    mAudioEvent.mData = rightData;
                    break;

                case 2:
                    mAudioEvent.mData = MixerUtil.mixPcmData(new byte[][] { leftData, rightData });
                    break;

                case 3:
                    // len is a byte count, equal to the length of each half.
                    int len = leftData.Length;
                    mAudioEvent.mData = new byte[len];
                    core.DenoiseApi.DMADenoiseProc(rightData, leftData, len, mAudioEvent.mData);
                    break;
            }

            if (AudioBuffReceived != null)
            {
                // The same event object is raised every time, so a handler that keeps it sees its
                // mData replaced by the next buffer.
                this.AudioBuffReceived(this, mAudioEvent);
            }
        }

        public bool isRecording()
        {
            return mIsRecording;
        }

        /// <summary>
        /// isRecording reports true once the capture has started.
        /// </summary>
        public int start(int sampleRate = 16000, int deviceId = 0)
        {
            int iret = mDoubleChannelRecord.start(sampleRate, deviceId);
            // The flag becomes true only when the inner start returns 0.
            mIsRecording = iret == 0;
            return iret;
        }

        public int stop()
        {
            // The flag is cleared before the inner stop runs, so isRecording reports false even
            // when stop returns an error.
            mIsRecording = false;
            return mDoubleChannelRecord.stop();
        }

        // record的话就返回true 不检查
        public bool onCheckData()
        {
            return true;
        }

        public void Dispose()
        {
            // A capture still running is stopped and released by DoubleChannelRecord.Dispose.
            mIsRecording = false;
            mDoubleChannelRecord.Dispose();
        }
    }
}
