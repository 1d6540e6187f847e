/*
 * Feeds one capture source to the data sender and the UI. The constructor picks an
 * ISingleRecordControl and subscribes onRecordData to it; start() resets the single-channel volume
 * state and starts the recorder at the configured sample rate. Each frame then updates the
 * last-data time, the volume meter and the elapsed-time display before going to audioDataSend.
 * onCheckData compares the last-data time with the configured timeout, and stop() closes the
 * client connection before stopping the recorder.
 */
using com.milefen.dorvatro.util;
using System;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// 音频设备录音控制中心
    /// </summary>
    public class SimpleRecordControl : IRecordControl
    {
        /// <summary>
        /// Every branch of the constructor's switch assigns this, so the subscription at the end of
        /// the constructor always has a target.
        /// </summary>
        ISingleRecordControl mRecord = null;
        public const int DATA_LOG_INTERVAL = 500;
        int mLogSize = 0;
        Settings mSettings;
        int[] mValues;
        int[] nMicids;
        /// <summary>
        /// Stays 0 until start() or the first frame sets it, and onCheckData reports true while it
        /// is 0; stop() does not reset it.
        /// </summary>
        long mLastDataTime = 0;

        long mDataCount = 0;
        AudioDataSend audioDataSend;
        long id = 0;
        public SimpleRecordControl(Settings settings, AudioDataSend audioDataSend)
        {
            mSettings = settings;

            // The record type is checked first, so "inner" selects InnerRecord whatever the device
            // id is.
            switch (mSettings.mConfig.cur_device.record_type)
            {
                case "inner":
                    mRecord = new InnerRecord(mSettings);
                    break;
                default:
                    switch (mSettings.mDeviceId)
                    {
                        case "M1":
                            mRecord = new MultieRecordM1(mSettings); 
                            break;
                        case "multiplex":
                            {
                                LogUtil.Info("use multiplexRecord");
                                mRecord = new MultiplexRecord(mSettings);
                                break;
                            }
                        default:
                            mRecord = new SimpleRecord(mSettings);
                            break;
                    }
                    break;
            }
            LogUtil.Info("device id " + mSettings.mDeviceId);

            mRecord.AudioBuffReceived += onRecordData;
            this.audioDataSend = audioDataSend;
        }

        public bool isRecording()
        {
            LogUtil.Info("simpleRecordControl recording");
            return mRecord.isRecording();
        }

        /// <summary>
        /// The deviceId argument is overridden by the first configured device index, or by 0 when
        /// none is set.
        /// </summary>
        public int start(int deviceId = 0)
        {
            // The meter arrays are created here, so a frame arriving before start() throws on
            // mValues; the try in onRecordData catches and logs it.
            mValues = new int[1];
            nMicids = new int[] { 1 };
            UiUtil.setUiInfo(0, mValues, nMicids);
            mDataCount = 0;
            if (mLastDataTime == 0)
            {
                mLastDataTime = DateTime.Now.Ticks;
            }
            // When the index list is set, it must hold at least one entry, because only its first
            // entry is read.
            if (mSettings.mDeviceIndexs != null)
            {
                deviceId = mSettings.mDeviceIndexs[0];
            }
            else
            {
                deviceId = 0;
            }
            return mRecord.start(mSettings.mConfig.cur_device.sample_rate, deviceId);
        }

        public bool onCheckData()
        {
            if (mLastDataTime == 0)
            {
                return true;
            }
            // Ticks are 100 ns, so dividing by 10,000 gives ms. For example, with a timeout of 0
            // the limit falls back to 3 s, and 3500 ms without a frame returns false.
            long timeSpan = (DateTime.Now.Ticks - mLastDataTime) / 10000;//转毫秒
            int maxTimeout = mSettings.mConfig.receive_data_max_timeout;
            if (maxTimeout <= 0)
            {
                maxTimeout = 3;
            }
            if ((timeSpan > maxTimeout * 1000))
            {
                return false;
            }
            return true;
        }

        public int stop()
        {
            LogUtil.Info("simpleRecord stop");
            //关闭数据回调的连接
            audioDataSend.CloseConnect();
            int ret = mRecord.stop();
            LogUtil.Info("begine stop record");
            //结束数据发送线程
            UiUtil.setUiStoped();
            return ret;
        }


        private void onRecordData(object sender, AudioEventArgs e)
        {
            if (e == null) return;
            mLastDataTime = DateTime.Now.Ticks;
            try
            {
                mLogSize++;
                // The counter is checked after the increment with a strict greater-than, so one
                // line is logged every 501 frames.
                if (mLogSize > DATA_LOG_INTERVAL)
                {
                    LogUtil.Info("RecordController record dataLen=" + e.mData.Length);
                    mLogSize = 0;
                }
                // Only one channel is tracked, so slot 0 holds the volume of every frame.
                mValues[0] = UiUtil.getVolume(e.mData);
                mDataCount += e.mData.Length;
                // Bytes divided by 32 gives ms at 16 kHz 16-bit; at 8 kHz it is 16 bytes per ms.
                // Other sample rates use 32.
                long timeLen = mDataCount / 32;
                if (mSettings.mConfig.cur_device.sample_rate == 8000)
                {
                    timeLen = mDataCount / 16;
                }
                UiUtil.setUiInfo(timeLen, mValues, nMicids);
                // id is never incremented, so every frame is sent with id 0.
                e.id = id;
                e.mDataLength = e.mData.Length;

                audioDataSend.HandleAudioData(e);
            }
            catch (Exception E)
            {
                LogUtil.Error("handle onRecordData error !", E);
            }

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

        public void Disose()
        {
            if (mRecord != null)
            {
                mRecord.Dispose();
            }
        }
    }
}
