/*
 * Records a two-channel device through DoubleChannelRecord and pushes its buffers into
 * MultieRecordBase. The base is built with 2 channels on 1 port, so that single port carries both
 * channels. DoStart creates the port buffer and starts the device at the first configured device
 * index with the configured sample rate, and DoStop stops it.
 */
using com.milefen.dorvatro.util;
using NAudio.Wave;
using System;

namespace com.milefen.dorvatro.record
{
    public class MultieRecordDefault2L : MultieRecordBase
    {
        private Settings mSettings;
        DoubleChannelRecord mDoubleChannelRecord = null;
        public MultieRecordDefault2L(Settings settings):base(2,1) {
            mSettings = settings;
        
            // Once the device is started, its audio arrives through this handler.
            mDoubleChannelRecord = new DoubleChannelRecord(0);
            mDoubleChannelRecord.AudioBuffReceived += mDoubleChannelRecord_AudioBuffReceived;
        }
        protected override int DoStart(int channelNum, string driverName)
        {
            for (int m = 0; m < mAudioBuff.Length; m++)
            {
                mAudioBuff[m] = new AudioBufferDefault2L();
            }
            return mDoubleChannelRecord.start(mSettings.mConfig.cur_device.sample_rate, mSettings.mDeviceIndexs[0]);
        }
        /// <summary>
        /// Appends only the BytesRecorded prefix of the NAudio buffer to port 0.
        /// </summary>
        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            Append(e.Buffer, e.BytesRecorded, 0);
        }
        
        private void mDoubleChannelRecord_AudioBuffReceived(object sender, AudioEventArgs e)
        {
            // Null buffers are skipped; otherwise mDataLength bytes go to port 0.
            if (e.mData == null)
            {
                return;
            }
            Append(e.mData, e.mDataLength, 0);
        }
        protected override int DoStop()
        {
            return mDoubleChannelRecord.stop();
        }
        protected override void DoDispose()
        {
            
        }
    }
}
