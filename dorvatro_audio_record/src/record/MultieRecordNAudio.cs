/*
 * Records from an ASIO driver through NAudio and republishes the input as fixed 1280-byte frames
 * through AudioBuffReceived. The constructor builds the AsioOut once, and start reuses it unless
 * the configured driver name has changed. start then plays it and turns the HID cue light on; stop
 * halts it and turns the light off. Each AudioAvailable callback converts the interleaved 16-bit
 * samples to bytes and feeds all of them into the frame accumulator of channel 0. Dispose turns
 * the light off and releases the driver.
 */
using com.milefen.dorvatro.record;
using com.milefen.dorvatro.util;
using NAudio.Wave;
using System;

namespace com.milefen.dorvatro.record
{
    public class MultieRecordNAudio : IMultiRecordControl
    {
        #region Const Value
        /// <summary>
        /// 错误起动错误
        /// </summary>
        public const int ERROR_START = -1001;
        /// <summary>
        /// 错误停止
        /// </summary>
        public const int ERROR_STOP = -1002;
        #endregion

        #region event

        /// <summary>
        /// 录音数据获得通知
        /// </summary>
        public event EventHandler<AudioEventArgs> AudioBuffReceived;
       /// <summary>
        /// 麦克分区参数变化事件
        /// </summary>
        public event EventHandler<MicidsChangeArgs> MicidsChanged;
        #endregion
        #region private 

        private AsioOut asioOut = null;
        private static byte[] buffer;

        /// <summary>
        /// One reusable event argument per configured channel. Its mData array holds the partial
        /// frame between callbacks, and mDataLength holds how much of it is filled.
        /// </summary>
        private AudioEventArgs[] mAudioEvents;
        private Settings mSettings;

        int SEND_FRAME_SIZE = 1280;
        bool isrecording = false;
        int ret = 0;

        /// <summary>
        /// 是否销毁了
        /// </summary>
        bool isDisposed = false;
        /// <summary>
        /// Holds the AsioOut playback state, cast to int, after start.
        /// </summary>
        int RecordState = 0;
        #endregion

        /// <summary>
        /// asio直接获取到的数据
        /// </summary>
        short[] inputSamples = null;
        /// <summary>
        /// 供遍历的中间数据
        /// </summary>
        byte[] inputBuffer = null;

        public MultieRecordNAudio(Settings settings)
        {
            // 数据初始化
            mSettings = settings;
            // 准备通知数组
            mAudioEvents = new AudioEventArgs[mSettings.mConfig.cur_device.channel_number];
            // Each slot starts empty, with channel id i and mic id i + 1.
            for (int i = 0; i < mAudioEvents.Length; i++)
            {
                mAudioEvents[i] = new AudioEventArgs(new byte[SEND_FRAME_SIZE], i, i + 1);
            }
            InitAudioDev();
        }
        /// <summary>
        /// 开始录音
        /// </summary>
        /// <returns></returns>
        public int start(int num, String devName)
        {
            int ret = 0;
            try
            {
                // Recreating first lets a driver name changed since construction take effect
                // before Play.
                CreateAsioOut();
                // Play starts the driver and with it the AudioAvailable callbacks. An exception
                // here returns ERROR_START and leaves isrecording false.
                asioOut.Play();
                RecordState = (int)asioOut.PlaybackState;
                isrecording = true;
                ControlLight(1);
            }
            catch (Exception ex)
            {
                LogUtil.Error("SxArrayDevAI start error", ex);
                ret = ERROR_START;
            }
            return ret;
        }
        public bool isRecording()
        {
            return isrecording;
        }
        /// <summary>
        /// 注销硬件
        /// </summary>
        /// <returns></returns>
        public int stop()
        {

            int ret = 0;
            try
            {
                // StopAsioOut catches its own errors, so this normally returns 0 and clears
                // isrecording.
                StopAsioOut();
                isrecording = false;
                ControlLight(0);
            }
            catch (Exception ex)
            {
                LogUtil.Error("SxArrayDevAI start error", ex);
                ret = ERROR_STOP;
            }
            return ret;
        }

        public void query(string code)
        {

        }

        public void setVolume(int volume)
        {

        }

        /// <summary>
        /// Always reports the data as present.
        /// </summary>
        public bool onCheckData()
        {
            return true;
        }

        public void closeCueLight()
        {
            ControlLight(0);
        }

        /// <summary>
        /// Sends num to the HID device: 1 from start, and 0 from stop, closeCueLight and Dispose.
        /// The same log text is written for either value.
        /// </summary>
        private void ControlLight(byte num)
        {
            HidLibrary.WriteHidInfo(num);
            LogUtil.Info("closeCueLight ok!");

        }


        protected int InitAudioDev()
        {
              CreateAsioOut();
            return 0;
        }

        private void CreateAsioOut()
        {
            // On a driver change, the handler is detached and the old instance disposed, so the
            // old driver can no longer deliver buffers into this object.
            if (this.asioOut != null && this.asioOut.DriverName != mSettings.mConfig.cur_device.driver_name)
            {

                asioOut.AudioAvailable -= asioOut_AudioAvailable;
                this.asioOut.Dispose();
                this.asioOut = null;
            }
            if (this.asioOut == null)
            {

                asioOut = new AsioOut(mSettings.mConfig.cur_device.driver_name);

                this.asioOut.InputChannelOffset = 0;

                // A null wave provider makes this a record-only setup: one input channel, starting
                // at InputChannelOffset 0, at the configured sample_rate.
                this.asioOut.InitRecordAndPlayback(null, 1, mSettings.mConfig.cur_device.sample_rate);
                this.asioOut.AudioAvailable += asioOut_AudioAvailable;
            }
        }

        void asioOut_AudioAvailable(object sender, AsioAudioAvailableEventArgs e)
        {
            this.inputSamples = e.GetAsInterleavedShortSamples();
            //短转bytes
            inputBuffer = shortsTobytes(inputSamples);
            // With one recorded channel, the whole byte buffer goes to channel 0; the other slots
            // in mAudioEvents are not filled.
            CallBackAudio(0, inputBuffer, inputBuffer.Length);


        }

        /// <summary>
        /// 录音数据通知
        /// </summary>
        /// <param name="mBuffer"></param>
        /// <param name="Len"></param>
        private void CallBackAudio(int channelid, byte[] mBuffer, int Len)
        {
            try
            {
                // 将数据放在数组内部
                mAudioEvents[channelid].mChannelId = channelid;
                mAudioEvents[channelid].mMicId = channelid + 1;
                // 若超出最大 (a buffer may hold several frames: each whole frame is sent)
                int offset = 0;
                // Emits as many whole frames as the pending bytes plus this buffer can fill, then
                // keeps the remainder. For example, with 1000 bytes pending and Len 600, left =
                // 280 completes a frame, which is raised. offset becomes 280, and 0 + 600 - 280 =
                // 320 is below 1280, so 320 bytes are kept and mDataLength becomes 320.
                while (mAudioEvents[channelid].mDataLength + Len - offset >= SEND_FRAME_SIZE)
                {
                    // 计算出多余字节个数
                    int left = SEND_FRAME_SIZE - mAudioEvents[channelid].mDataLength;
                    Array.Copy(mBuffer, offset, mAudioEvents[channelid].mData, mAudioEvents[channelid].mDataLength, left);
                    // 通知外部
                    if (this.AudioBuffReceived != null)
                    {
                        // Handlers receive the same AudioEventArgs object and mData array for
                        // every frame, so the next frame overwrites their contents.
                        this.AudioBuffReceived(this, mAudioEvents[channelid]);
                    }

                    offset += left;
                    mAudioEvents[channelid].mDataLength = 0;
                }
                Array.Copy(mBuffer, offset, mAudioEvents[channelid].mData, mAudioEvents[channelid].mDataLength, Len - offset);
                mAudioEvents[channelid].mDataLength += Len - offset;
            }
            catch (Exception ex)
            {
                LogUtil.Error("SxArrayDevAI CallBackAudio", ex);
            }
        }

        /// <summary>
        /// short转化为byte数组
        /// </summary>
        /// <returns></returns>
        public static byte[] shortsTobytes(short[] data)
        {
            // The output is twice as long as the sample count, because each short becomes two
            // bytes copied in machine byte order. The static array is reused while the length
            // stays the same, so a returned array is overwritten by the next call from any
            // instance.
            if (buffer == null || buffer.Length != data.Length * 2)
            {
                buffer = new byte[data.Length * 2];
            }
            Buffer.BlockCopy(data, 0, buffer, 0, buffer.Length);
            return buffer;
        }

        private void StopAsioOut()
        {
            try
            {
                // Stop is called only while Playing, so stopping an idle or never-started driver
                // does nothing.
                if (this.asioOut != null && this.asioOut.PlaybackState == PlaybackState.Playing)
                {
                    this.asioOut.Stop();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("StopAsioOut stop error", ex);
            }

        }
        protected int UninitAudioDev()
        {
            if (this.asioOut != null)
            {
               this.asioOut.Dispose();
               this.asioOut = null;
            }
            return 0;
        }

        /// <summary>
        /// 释放硬件
        /// </summary>
        public void Dispose()
        {
            // The cue light is switched off before the driver is released.
            ControlLight(0);
            UninitAudioDev();
            GC.SuppressFinalize(this);
        }
    }
}
