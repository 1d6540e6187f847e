/*
 * Drives one multi-channel capture device: the constructor picks a driver object by
 * mSettings.mDeviceId and subscribes to its audio frames and mic id changes. Each frame refreshes
 * the per-channel volume and mic id shown through UiUtil and stamps mLastDataTime, which
 * onCheckData uses as a no-data watchdog. With open_wct on, channel frames go to WctController and
 * its merged output is sent as channel 0. Otherwise each frame is sent as is and, for more than
 * one channel, is also mixed with the others once every channel has supplied a frame. start must
 * run before frames arrive, because it allocates the per-channel arrays.
 */
using System;
using com.milefen.dorvatro.record.control;
using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// 音频设备录音控制中心
    /// </summary>
    public class MultiRecordControl : IRecordControl
    {
        /// <summary>
        /// Frames per channel between two progress log lines.
        /// </summary>
        private const int DATA_LOG_INTERVAL = 500;
        private const int MAX_DATA_TIMEOUT = 10 * 1000;

        IMultiRecordControl mMultiRecord;
        int mLogCount = 0;
        Settings mSettings;
        long mDataCount = 0;
        int mChannelNum = 0;//外接声卡的通道数
        /// <summary>
        /// Volume per channel for the UI, allocated in start.
        /// </summary>
        int[] mValues;
        /// <summary>
        /// Mic id per channel; set by each frame and replaced as a whole by the driver's
        /// MicidsChanged.
        /// </summary>
        int[] nMicids;
        /// <summary>
        /// DateTime ticks of the last frame; 0 means no watch is active, and onCheckData then
        /// reports true.
        /// </summary>
        long mLastDataTime = 0;
        bool isDoubleChannel = false;
        AudioDataSend audioDataSend;
        WctController mWctController = null;
        /// <summary>
        /// One raw dump file per channel id, created at the first frame when save_pcm is on.
        /// </summary>
        WavStream[] mWavStreams = null;
        /// <summary>
        /// Latest frame copy per channel awaiting a mix; null marks a channel with no frame since
        /// the last mix.
        /// </summary>
        private byte[][] mMixInBuffer = null;
        /// <summary>
        /// Mic id of the last WCT output and the tick time it last changed.
        /// </summary>
        private int curMicId = 0;
        private long curMicChangeTime = 0;

        public MultiRecordControl(Settings setting, AudioDataSend audioDataSend)
        {
            mSettings = setting;
            LogUtil.Info("control deviceId:" + mSettings.mDeviceId);
            // Picks the device driver by mDeviceId. An unknown id, or "yuanpan"/"boschdcn_ccub2"
            // with an unmatched sub-setting, leaves mMultiRecord null, and start() then reports a
            // failed start.
            switch (mSettings.mDeviceId)
            {
                case "tendzone"://音领声卡
                    mMultiRecord = new MultieRecordTendzone(mSettings);
                    break;
                case "creatorNew"://quad-capture
                    mMultiRecord = new MultieRecordCreatorNewV2(mSettings);
                    break;
                case "yuanpan2to2"://启天科技
                    mMultiRecord = new SxArrayDevAI2to1(mSettings);
                    break;
                case "yuanpan":
                    switch (mSettings.mConfig.cur_device.record_type)
                    {
                        case "multi_no_status":
                            switch (mSettings.mConfig.cur_device.channel_number)
                            {
                                case 1:
                                    mMultiRecord = new MultieRecordNAudio(mSettings);
                                    break;
                                case 2:
                                    mMultiRecord = new SxArrayDevAI2to1(mSettings);
                                    break;
                            }
                            break;
                        case "multi_with_status":
                            mMultiRecord = new SxArrayDevAI2to1(mSettings, mSettings.mConfig.cur_device.channel_number);
                            break;
                    }
                    break;
                case "qituo2"://启拓科技
                    mMultiRecord = new MultieRecordQituoV2(mSettings);
                    break;
                case "telephone"://商讯电话会议系统
                    mSettings.mConfig.open_wct = false;
                    mMultiRecord = new TelephoneRecord(mSettings);
                    break;
                case "com"://硬件串口同传台
                    mMultiRecord = new MultieRecordCom(mSettings);
                    break;
                case "milefen":
                    mMultiRecord = new MultieRecordMilefen(mSettings);
                    break;
                case "m-audio":
                case "yamaha":
                case "focusrite2":
                    mMultiRecord = new MultiRecordMaudio();
                    break;
                case "undefined":
                    mMultiRecord = new MultieRecordUnfined(mSettings);
                    break;
                case "taiden":
                    mMultiRecord = new MultieRecordTaidenDante(mSettings);
                    break;
                case "boschCCS1000D":
                    mMultiRecord = new MultieRecordBoschCCS1000D(mSettings);
                    break;
                case "boschdcn":
                    mMultiRecord = new MultieRecordBoschDCN(mSettings);
                    break;
                case "boschdcn_ccub2":
                    if (!string.IsNullOrEmpty(mSettings.mConfig.cur_device.com_port))
                    {
                        mMultiRecord = new MultieRecordBoschDCN_CCUB2(mSettings);
                    }
                    else if (!string.IsNullOrEmpty(mSettings.mConfig.cur_device.conference_host_ip))
                    {
                        mMultiRecord = new MultieRecordBoschDCN_CCUB2_TCP(mSettings);
                    }
                    break;
                case "cerno"://钛度云会议
                    mMultiRecord = new MultieRecordCerno(mSettings);
                    break;
                case "videoconference":
                    mMultiRecord = new MultiVideoConference(mSettings);
                    break;
                case "guangzhou_yjj":
                    mMultiRecord = new MultieRecordCom(mSettings);//内部直接调用MultieRecordCom
                    break;
                default:
                    if (mSettings.mDeviceId.Contains("default2L"))
                    {
                        mMultiRecord = new MultieRecordDefault2L(mSettings);
                    }
                    break;

            }
            if (mMultiRecord != null)
            {
                mMultiRecord.AudioBuffReceived += onAudioBuffReceived;
                mMultiRecord.MicidsChanged += mMultiRecord_MicdsChanged;
            }
            this.audioDataSend = audioDataSend;
            // The channel count is read after the driver is built; 1 or less turns WCT off.
            mChannelNum = mSettings.mConfig.cur_device.channel_number;
            if (mChannelNum <= 1)
            {
                mSettings.mConfig.open_wct = false;
            }
            if (mSettings.mConfig.open_wct)
            {
                mWctController = new WctController(mChannelNum);
                mWctController.onAudioDataCallBack += mWctController_mAudioDataCallBack;
                // mChannelNum + 1 slots, so a frame tagged with channel id mChannelNum can still
                // be dumped.
                mWavStreams = new WavStream[mChannelNum + 1];
            }
            mMixInBuffer = new byte[mChannelNum][];
        }

        //由AI引擎切割的不同mic的合并音频
        void mWctController_mAudioDataCallBack(object sender, AudioEventArgs e)
        {
            // WCT output: the stream index maps to a mic id through nMicids. A mic change within
            // 200 ms of the previous change drops that frame; with changes at 0 ms and 150 ms the
            // second frame is dropped, but curMicId is already updated, so the next frame from
            // that mic passes. The first change ever passes, since curMicChangeTime starts at 0.
            if (e.mChannelId < mChannelNum)//mChannelId为由AI引擎切割的不同mic的音频编号，不是mic的通道编号
            {
                e.mMicId = nMicids[e.mChannelId];
                if (e.mMicId != curMicId)
                {
                    curMicId = e.mMicId;
                    var lastMicChangeTime = curMicChangeTime;
                    curMicChangeTime = DateTime.Now.Ticks;
                    if (DateTime.Now.Ticks - lastMicChangeTime < 2000000)//小于200ms
                    {
                        return;
                    }
                }
            }
            e.mChannelId = 0;//混合之后的音频通道编号
            sendAudioData(e);
        }

        void mMultiRecord_MicdsChanged(object sender, MicidsChangeArgs e)
        {
            if (e.Micds != null)
            {
                // The driver's array is used directly; start later replaces it with a zero array.
                nMicids = e.Micds;
                var str = StringHepler.intArrayToString(nMicids, ',');
                LogUtil.Info("==== micid changed is ：" + str);
            }
        }

        public int start(int deviceId = 0)
        {
            if (isDoubleChannel)
            {
                mChannelNum = mChannelNum * 2;
            }
            mValues = new int[mChannelNum];
            nMicids = new int[mChannelNum];

            // The UI starts at zero duration with all-zero volumes and mic ids.
            UiUtil.setUiInfo(0, mValues, nMicids);
            mDataCount = 0;
            // Set only when unset, so the watchdog counts from the first start after construction
            // or after stop.
            if (mLastDataTime == 0)
            {
                mLastDataTime = DateTime.Now.Ticks;
            }
            // Without a driver the start fails with this code; the UI has already been reset.
            if (mMultiRecord == null) return (int)ErrorCode.录音开始异常;
            return mMultiRecord.start(mChannelNum, mSettings.mConfig.cur_device.driver_name);
        }

        public bool isRecording()
        {
            return mMultiRecord.isRecording();
        }

        /// <summary>
        /// 检测是否收到数据
        /// 超过最大时间未收到数据则返回false
        /// </summary>
        /// <returns></returns>
        public bool onCheckData()
        {
            // Example: receive_data_max_timeout 5 gives false once more than 5000 ms pass without
            // a frame; a value of 0 or below uses 3 seconds.
            if (mLastDataTime == 0)
            {
                return true;
            }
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
            // The cue light goes off and the driver stops first, then dump files close, the
            // watchdog clears, the client connection closes and the UI is marked stopped. Returns
            // 0, or -1 if any step throws, which leaves the later steps undone.
            try
            {
                LogUtil.Info("结束录音！");
                closeCueLight();//关闭灯光
                //控制录音程序停止
                if (mMultiRecord != null) mMultiRecord.stop();
                if (mWavStreams != null)
                {
                    for (int i = 0; i < mWavStreams.Length; i++)
                    {
                        if (mWavStreams[i] != null) mWavStreams[i].Dispose();
                        mWavStreams[i] = null;
                    }
                }
                mLastDataTime = 0;

                audioDataSend.CloseConnect();
                UiUtil.setUiStoped();
                return 0;
            }
            catch (Exception e)
            {
                LogUtil.Error("RecordControl stop error!", e);
                return -1;
            }
        }

        /// <summary>
        /// 收到录音数据回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void onAudioBuffReceived(object sender, AudioEventArgs e)
        {
            if (e == null) return;
            mLastDataTime = DateTime.Now.Ticks;

            int index = e.mChannelId;

            mLogCount++;
            // With 4 channels the count must pass 2000, so a line is written every 2001st frame.
            if (mLogCount > mChannelNum * DATA_LOG_INTERVAL)
            {
                LogUtil.log.Info("onAudioBuffReceived " + e.mChannelId + " length=" + (e.mData == null ? 0 : e.mData.Length) + " index=" + index);
                mLogCount = 0;
            }
            // mValues.Length is 0 when zero channels are configured.
            if (index < 0 || mValues.Length == 0) return;

            #region 音量显示相关
            if (index < mChannelNum)
            {
                mValues[index] = UiUtil.getVolume(e.mData);
                nMicids[index] = e.mMicId;

                mDataCount += e.mData.Length;
                // Total bytes are split across channels at 32 bytes per ms (16 kHz 16-bit mono),
                // so timeLen is per-channel milliseconds; 4 channels and 128000 bytes give 1000.
                long timeLen = mDataCount / mValues.Length / 32;
                UiUtil.setUiInfo(timeLen, mValues, nMicids);
            }

            #endregion
            if (mSettings.mConfig.open_wct)
            {
                if (mSettings.mConfig.save_pcm && e.mData != null)
                {
                    if (mWavStreams[e.mChannelId] == null)
                    {
                        // The name carries the channel id and the local time of the channel's
                        // first frame, in the log folder under the application base directory.
                        mWavStreams[e.mChannelId] = new WavStream(AppDomain.CurrentDomain.BaseDirectory + "/log/record_" + e.mChannelId + "_wctPre_" + DateTime.Now.ToString("HHmmss") + ".pcm", true);
                    }
                    mWavStreams[e.mChannelId].Write(e.mData, e.mData.Length);
                }
                // Frames tagged mChannelNum or higher are dumped but not passed to WCT.
                if (e.mChannelId < mChannelNum)//添加声道编号阈值判断，避免mData为null的情况。
                {
                    mWctController.toWct(e);
                }
            }
            else
            {
                sendAudioData(e);
            }
        }

        private void sendAudioData(AudioEventArgs e)
        {
            // Every frame is forwarded unchanged; the mix is an extra frame, made only for
            // multi-channel input without WCT and only for real channel ids.
            if (mSettings.mDeviceId.Equals("telephone"))//tts测试
            {
                audioDataSend.HandleAudioData(e);
            }
            else
            {
                //该处为USB设备的DLL所调用，原只返回左声道：audioDataSend.HandleAudioData(e);右声道影响识别，只能融合裸声道。
                audioDataSend.HandleAudioData(e);

                //融合裸声道发送，添加声道编号阈值判断，避免在一直发送mData为null的数据。
                if (mChannelNum > 1 && e.mChannelId < mChannelNum && !mSettings.mConfig.open_wct)//实时数据
                {
                    mix(e, mChannelNum);
                }
            }


        }

        /// <summary>
        /// Buffers one frame per channel and mixes once every slot is filled. A channel that sends
        /// twice first overwrites its slot: with 2 channels, frames ch0 A, ch0 B, ch1 C mix B with
        /// C, and A is never mixed.
        /// </summary>
        private void mix(AudioEventArgs e, int channelId)
        {
            mMixInBuffer[e.mChannelId] = (byte[])e.mData.Clone();//producers reuse their buffers: keep a copy
            bool isAllChannelReady = true;
            for (int i = 0; i < mMixInBuffer.Length; i++)
            {
                if (mMixInBuffer[i] == null)
                {
                    isAllChannelReady = false;
                }
            }

            if (isAllChannelReady)
            {
                // All buffered frames are mixed into one, sent, and every slot is cleared for the
                // next round.
                byte[] mixDatas = MixerUtil.mixPcmData(mMixInBuffer);

                audioDataSend.HandleAudioData(new AudioEventArgs(mixDatas, channelId, 0));

                for (int i = 0; i < mMixInBuffer.Length; i++)
                {
                    mMixInBuffer[i] = null;
                }
            }

        }

        public void query(string code)
        {
            // query, setVolume, closeCueLight and Disose forward to the driver and do nothing when
            // none was created.
            if (mMultiRecord == null) return;
            mMultiRecord.query(code);
        }
        public void setVolume(int volume)
        {
            if (mMultiRecord == null) return;
            mMultiRecord.setVolume(volume);
        }
        public void closeCueLight()
        {
            if (mMultiRecord == null) return;
            mMultiRecord.closeCueLight();
        }

        public void Disose()
        {
            if (mMultiRecord == null) return;
            mMultiRecord.Dispose();
        }
    }
}
