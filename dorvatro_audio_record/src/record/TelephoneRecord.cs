/*
 * Records from an NAudio WaveInEvent using the sample rate and channel count in settings. The data
 * is cut into 1024-byte blocks and each block goes through MixTelephone, which yields a left and a
 * right stream. The same block is also split, and its second half is kept as a mix stream. Once
 * the left stream holds 1280 bytes, one frame is raised from each stream: channel 0/mic 1 left,
 * channel 1/mic 2 right, channel 2/mic 0 mix. Partial data waits in AudioProcessBuffer between
 * callbacks, and any leftover is shifted to the front of its buffer. Stop disposes the device, so
 * the next start creates a new one.
 */
using log4net;
using com.milefen.dorvatro.util;
using System;
using System.Windows.Forms;

using NAudio.Wave;
using HidLibrary;

namespace com.milefen.dorvatro.record
{
    public class TelephoneRecord : IMultiRecordControl
    {
        private Settings mSettings = null;
        private static int SEND_FRAME_SIZE = 1280;  // 传送音频时最小帧
        private static int MIX_FRAME_SIZE = 1024; //混音时帧大小
        private IWaveIn waveIn = null;
        private AudioEventArgs[] mAudioEvents = null;

        private bool isReording = false;

        private MixTelephone mMix = null;

        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        public event EventHandler<MicidsChangeArgs> MicidsChanged;

        //保存中间结果
        private class AudioProcessBuffer
        {
            /// <summary>
            /// Each accumulator holds ten frames, and appendToBuff does not check the size. A
            /// callback's bytes plus the leftover must fit in 10240 bytes, or Buffer.BlockCopy
            /// throws.
            /// </summary>
            public byte[] wavBuff = new byte[MIX_FRAME_SIZE * 10];  //原始录音数据 1024
            public byte[] leftBuff = new byte[SEND_FRAME_SIZE * 10];  //分离出来的左声道 1280
            public byte[] rightBuff = new byte[SEND_FRAME_SIZE * 10]; //分离出来的右声道 1280
            public byte[] mixBuff = new byte[SEND_FRAME_SIZE * 10];  //混音输出 1280
            public int inLen = 0;
            public int leftLen = 0;
            public int rightLen = 0;
            public int mixLen = 0;

            /// <summary>
            /// These arrays hold one 1024-byte mix block, its two 512-byte outputs, and a single
            /// 1280-byte outgoing frame.
            /// </summary>
            public byte[] mixBuffer = new byte[MIX_FRAME_SIZE];
            public byte[] oneLeft = new byte[MIX_FRAME_SIZE / 2];
            public byte[] oneRight = new byte[MIX_FRAME_SIZE / 2];
            public byte[] sendBuff = new byte[SEND_FRAME_SIZE];
        }
        private AudioProcessBuffer mBuff = new AudioProcessBuffer();

        public TelephoneRecord(Settings settings)
        {
            mSettings = settings;
            // The array is sized from channel_number + 1. CallBackAudio writes to indexes 0 to 2,
            // so a channel_number of at least 2 is needed.
            mAudioEvents = new AudioEventArgs[mSettings.mConfig.cur_device.channel_number + 1];//音频通道个数

            for (int i = 0; i < mAudioEvents.Length; i++)
            {
                // The initial data array and mic id are overwritten in CallBackAudio before each
                // event is raised.
                mAudioEvents[i] = new AudioEventArgs(new byte[SEND_FRAME_SIZE], i, i + 1);
            }

            mMix = new MixTelephone();
            mMix.initMix(0);
        }


        public int start(int channelNum, string driverName)
        {
            int iret = 0;
            try
            {
                if (waveIn == null)
                {
                    // A device is built only when none exists, and its format comes from the
                    // current device settings rather than from the arguments.
                    waveIn = createWaveIn(mSettings.mConfig.cur_device.sample_rate, mSettings.mConfig.cur_device.channel_number);
                }
                waveIn.StartRecording();
                isReording = true;
            }
            catch (Exception e)
            {
                // On failure the method returns -1 and leaves the recording flag unchanged.
                iret = -1;
                LogUtil.Error("TelephoneRecord start error !", e);
            }
            return iret;
        }

        public bool isRecording()
        {
            return isReording;
        }

        public int stop()
        {
            int iret = -1;
            // With no device there is nothing to stop, so 0 is returned and the flag is left as
            // is.
            if (waveIn == null)
            {
                return 0;
            }
            try
            {
                waveIn.StopRecording();
                waveIn.Dispose();
                // The device is cleared so that the next start builds a fresh one with the current
                // settings.
                waveIn = null;
                isReording = false;
                iret = 0;
            }
            catch (Exception e)
            {
                // If stopping throws, the method returns -1 and the recording flag stays true.
                LogUtil.Error("TelephoneRecord stop error !", e);
            }
            return iret;
        }


        private IWaveIn createWaveIn(int sampleRate, int channelNum)
        {
            IWaveIn device = new WaveInEvent();
            try
            {
                // NAudio's WaveFormat(rate, channels) constructor describes 16-bit PCM.
                device.WaveFormat = new NAudio.Wave.WaveFormat(sampleRate, channelNum);
                device.DataAvailable += new EventHandler<WaveInEventArgs>(OnDataAvailable);
                device.RecordingStopped += new EventHandler<StoppedEventArgs>(OnRecordingStopped);
            }
            catch (Exception e)
            {
                LogUtil.Error("CreateWaveInDevice error !", e);
            }
            return device;
        }


        /// <summary>
        /// 录音回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            // The order matters: mixBuff fills the left, right and mix streams that sendBuff then
            // drains.
            appendToBuff(e.Buffer, e.BytesRecorded);
            mixBuff();
            sendBuff();
        }


        private void OnRecordingStopped(object sender, StoppedEventArgs e)
        {

        }

        public void Dispose()
        {
            stop();
        }


        private void appendToBuff(byte[] data, int length)
        {
            Buffer.BlockCopy(data, 0, mBuff.wavBuff, mBuff.inLen, length);
            mBuff.inLen += length;
        }


        private void mixBuff()
        {
            // For example, inLen 2500 gives times 2, so 2048 bytes are mixed and the remaining 452
            // bytes are moved to the front.
            int times = mBuff.inLen / MIX_FRAME_SIZE; //看是否录音到了多个1024帧
            int startBuf = 0;
            if (times <= 0)
            {
                Console.Out.WriteLine("不足1204 ");
            }
            else
            {
                for (int i = 0; i < times; i++) //混音处理
                {

                    Buffer.BlockCopy(mBuff.wavBuff, i * MIX_FRAME_SIZE, mBuff.mixBuffer, 0, mBuff.mixBuffer.Length);
                    // Each 1024-byte block adds 512 bytes to the left stream and 512 bytes to the
                    // right stream.
                    mMix.mixTele(mBuff.mixBuffer, mBuff.mixBuffer.Length, mBuff.oneLeft, mBuff.oneRight);

                    Buffer.BlockCopy(mBuff.oneLeft, 0, mBuff.leftBuff, mBuff.leftLen, mBuff.oneLeft.Length);
                    mBuff.leftLen += mBuff.oneLeft.Length;
                    Buffer.BlockCopy(mBuff.oneRight, 0, mBuff.rightBuff, mBuff.rightLen, mBuff.oneRight.Length);
                    mBuff.rightLen += mBuff.oneRight.Length;

                    byte[] bufffirst = new byte[mBuff.mixBuffer.Length / 2];
                    byte[] buffsecond = new byte[mBuff.mixBuffer.Length / 2];

                    // Only the second half from the split feeds the mix stream, which also grows
                    // by 512 bytes per block.
                    record.util.AudioUtils.splitData(mBuff.mixBuffer, bufffirst, buffsecond);

                    Buffer.BlockCopy(buffsecond, 0, mBuff.mixBuff, mBuff.mixLen, buffsecond.Length);
                    mBuff.mixLen += buffsecond.Length;

                    startBuf += MIX_FRAME_SIZE;
                }

                //将剩余的buff放到头部
                Buffer.BlockCopy(mBuff.wavBuff, startBuf, mBuff.wavBuff, 0, mBuff.inLen - startBuf);
                mBuff.inLen = mBuff.inLen - startBuf;

            }
        }

        private void sendBuff()
        {
            // All three streams grow by 512 bytes per block in step, so leftLen decides the frame
            // count for all of them. For example, leftLen 1536 sends one frame and keeps 256
            // bytes.
            int times = mBuff.leftLen / SEND_FRAME_SIZE; //看是否录音到了多个1280帧
            int startBuf = 0;
            if (times <= 0)
            {
                Console.Out.WriteLine("不足1280 ");
            }
            else
            {
                for (int i = 0; i < times; i++)
                {
                    Buffer.BlockCopy(mBuff.leftBuff, i * SEND_FRAME_SIZE, mBuff.sendBuff, 0, mBuff.sendBuff.Length);
                    // sendBuff is reused for all three channels, so handlers must copy the data
                    // before returning, because the next BlockCopy overwrites it.
                    CallBackAudio(0, 1, mBuff.sendBuff);

                    Buffer.BlockCopy(mBuff.rightBuff, i * SEND_FRAME_SIZE, mBuff.sendBuff, 0, mBuff.sendBuff.Length);
                    CallBackAudio(1, 2, mBuff.sendBuff);

                    Buffer.BlockCopy(mBuff.mixBuff, i * SEND_FRAME_SIZE, mBuff.sendBuff, 0, mBuff.sendBuff.Length);
                    CallBackAudio(2, 0, mBuff.sendBuff);

                    startBuf += SEND_FRAME_SIZE;
                }

                //将剩余的buff放到头部
                Buffer.BlockCopy(mBuff.leftBuff, startBuf, mBuff.leftBuff, 0, mBuff.leftLen - startBuf);
                mBuff.leftLen = mBuff.leftLen - startBuf;

                Buffer.BlockCopy(mBuff.rightBuff, startBuf, mBuff.rightBuff, 0, mBuff.rightLen - startBuf);
                mBuff.rightLen = mBuff.rightLen - startBuf;

                Buffer.BlockCopy(mBuff.mixBuff, startBuf, mBuff.mixBuff, 0, mBuff.mixLen - startBuf);
                mBuff.mixLen = mBuff.mixLen - startBuf;
            }


        }


        /// <summary>
        /// channelid selects the reused event object. An exception from a handler is logged and
        /// swallowed, so the remaining channels are still raised.
        /// </summary>
        private void CallBackAudio(int channelid, int micid, byte[] mBuffer)
        {
            try
            {
                mAudioEvents[channelid].mChannelId = channelid;
                mAudioEvents[channelid].mMicId = micid;
                mAudioEvents[channelid].mData = mBuffer;
                if (AudioBuffReceived != null)
                {
                    this.AudioBuffReceived(this, mAudioEvents[channelid]);
                }

            }
            catch (Exception e)
            {
                LogUtil.Error("IflyrecArrayDevAI CallBackAudio", e);
            }
        }


        /// <summary>
        /// These members have no effect for this recorder.
        /// </summary>
        public void query(string code) { }

        public void setVolume(int volume) { }

        public void closeCueLight() { }
    }
}
