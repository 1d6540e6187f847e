/*
 * Records one audio stream through SimpleRecord and labels it with a microphone id read from a
 * serial port. Bytes from the port are collected as hex text. Once enough have arrived, a message
 * with a known prefix yields a six-character key, which is mapped to a mic id through the CONFIG
 * section of mic_797.cfg. While recording, the resolved id, shared with the audio callback, is
 * written into every buffer, and a change raises MicidsChanged. The port is opened in the
 * constructor and closed by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using com.milefen.dorvatro.record;
using com.milefen.dorvatro.@record.util;
using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.record
{
    public class MultieRecordBoschDCN_CCUB2 : IMultiRecordControl, IDisposable
    {
        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        public event EventHandler<MicidsChangeArgs> MicidsChanged;

        private Settings mSettings;
        private ISingleRecordControl mSimpleRecord;
        private int[] micids;
        private bool mIsRecording = false;
        private int cur_micid = 0;
        private IniFile micConfigIni;
        private SerialPortUtil serialPortUtil;
        /// <summary>
        /// Cache from key to mic id, including -1 for keys absent from the file, so edits to the
        /// file are not seen for keys already looked up.
        /// </summary>
        private Dictionary<string, int> dicMic = new Dictionary<string, int>();
        private StringBuilder stringBuilder = new StringBuilder();

        public MultieRecordBoschDCN_CCUB2(Settings settings)
        {
            mSettings = settings;
            mSimpleRecord = new SimpleRecord(settings);
            mSimpleRecord.AudioBuffReceived += new EventHandler<AudioEventArgs>(this.onAudioBuffReceived);

            micids = new int[mSettings.mConfig.cur_device.channel_number];

            // Read from the application base directory.
            micConfigIni = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "mic_797.cfg");
            serialPortUtil = new SerialPortUtil();
            serialPortUtil.initCom(mSettings.mConfig.cur_device.com_port, mSettings.mConfig.cur_device.com_rate);
            serialPortUtil.ReceiverCallBack += onMidicCallBack;
        }


        void onMidicCallBack(object sender, ReceiveDataArgs data)
        {


            String packageOneHex = ConverterHelper.byteToHexStr(data.mData);

            stringBuilder.Append(packageOneHex);
            // Once 20 characters or more are gathered the buffer is parsed and cleared, so chunks
            // that push it past 20, or a stray byte, cost one message and not all later ones.
            if (stringBuilder.Length >= 20)
            {
                String content = stringBuilder.ToString();
                LogUtil.Info("receive data:" + content);
                int value = -1;

                try
                {
                    // Only messages with this prefix are read. The 6 characters right after its 14
                    // form the lookup key; any other message leaves value at -1 and is discarded.
                    if (content.StartsWith("1B240D0504000E"))
                    {
                        String id = content.Substring(14, 6);
                        if (!dicMic.ContainsKey(id))
                        {
                            dicMic.Add(id, micConfigIni.ReadInt("CONFIG", id, -1));
                        }
                        value = dicMic[id];
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Error("onTcpReceived parse id error", ex);
                    stringBuilder.Clear();
                    return;
                }

                // Negative values mean an unknown key or no match and are dropped. A value of 0 is
                // also ignored below, so a mapping of 0 never changes the current id.
                if (value < 0)
                {
                    stringBuilder.Clear();
                    return;
                }
                if (cur_micid != value && value != 0)
                {
                    micids[0] = value;

                    if (MicidsChanged != null)
                    {

                        MicidsChanged(this, new MicidsChangeArgs(micids));
                    }



                    cur_micid = value;
                }
                stringBuilder.Clear();
            }
        }

        private void onAudioBuffReceived(object sender, AudioEventArgs e)
        {
            // Audio is forwarded only while recording, always as channel 0, with the current mic
            // id written into the args in place.
            if (mIsRecording)
            {
                if (AudioBuffReceived != null)
                {

                    e.mChannelId = 0;
                    e.mMicId = cur_micid;

                    AudioBuffReceived(this, e);

                }
            }

        }

        /// <summary>
        /// Arguments are not used. The recorder starts at the configured sample rate, and a nonzero
        /// result clears the flag.
        /// </summary>
        public int start(int channelNum, string driverName)
        {
            mIsRecording = true;
            int result = mSimpleRecord.start(mSettings.mConfig.cur_device.sample_rate, 0);
            if (result != 0)
            {
                mIsRecording = false;
            }
            return result;
        }

        public bool isRecording()
        {
            return mIsRecording;
        }

        public int stop()
        {
            mIsRecording = false;

            return mSimpleRecord.stop();
        }


        public void query(string code)
        {
        }

        public void setVolume(int volume) { }

        public void closeCueLight()
        {
        }

        public void Dispose()
        {
            // Only the serial port is closed here.
            serialPortUtil.closeCom();
        }

    }
}
