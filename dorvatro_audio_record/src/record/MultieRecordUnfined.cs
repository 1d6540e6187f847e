using com.milefen.dorvatro.util;
using System;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// The "undefined" device: one SimpleRecord per entry of mDeviceIndexs. Each frame carries
    /// mDeviceId = the device index, mChannelId = its position in mDeviceIndexs and mMicId =
    /// position + 1.
    /// </summary>
    public class MultieRecordUnfined : IMultiRecordControl
    {
        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        public event EventHandler<MicidsChangeArgs> MicidsChanged;

        private Settings mSettings;
        private SimpleRecord[] mRecords;
        private bool mIsRecording = false;

        public MultieRecordUnfined(Settings settings)
        {
            mSettings = settings;
            mRecords = new SimpleRecord[mSettings.mDeviceIndexs.Length];
            for (int i = 0; i < mRecords.Length; i++)
            {
                int position = i;
                mRecords[i] = new SimpleRecord(mSettings);
                mRecords[i].AudioBuffReceived += (sender, e) => onAudioBuffReceived(position, e);
            }
        }

        private void onAudioBuffReceived(int position, AudioEventArgs e)
        {
            e.mDeviceId = mSettings.mDeviceIndexs[position];
            e.mChannelId = position;
            e.mMicId = position + 1;
            AudioBuffReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Starts every device and returns 0, or the last failing start's code.
        /// </summary>
        public int start(int channelNum, string driverName)
        {
            int ret = 0;
            for (int i = 0; i < mRecords.Length; i++)
            {
                int r = mRecords[i].start(mSettings.mConfig.cur_device.sample_rate, mSettings.mDeviceIndexs[i]);
                LogUtil.Info("undefined start device " + mSettings.mDeviceIndexs[i] + " ret=" + r);
                if (r != 0) ret = r;
            }
            mIsRecording = ret == 0;
            // The mic ids are fixed, so they are reported once; the array covers every channel of
            // the device config.
            int[] micIds = new int[Math.Max(mSettings.mConfig.cur_device.channel_number, mRecords.Length)];
            for (int i = 0; i < mRecords.Length; i++) micIds[i] = i + 1;
            MicidsChanged?.Invoke(this, new MicidsChangeArgs(micIds));
            return ret;
        }

        public bool isRecording()
        {
            return mIsRecording;
        }

        public int stop()
        {
            mIsRecording = false;
            int ret = 0;
            foreach (var rec in mRecords)
            {
                int r = rec.stop();
                if (r != 0) ret = r;
            }
            return ret;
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
            foreach (var rec in mRecords)
            {
                rec.Dispose();
            }
        }
    }
}
