/*
 * Captures one audio stream through SimpleRecord and labels each forwarded buffer with the
 * microphone number that a conference host reports over a TCP link on port 9451. Incoming packets
 * carry a six-character hex key that is looked up in mic_797.cfg, and only keys mapped there to a
 * positive number change the active mic and raise MicidsChanged. start() begins capture, connects
 * and sends setup frames, after which a 5-second timer resends a keepalive frame. stop() turns off
 * the timer, the TCP link and capture in that order.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX.DirectSound;
using com.milefen.dorvatro.@record.util;

namespace com.milefen.dorvatro.record
{
    public class MultieRecordBoschDCN_CCUB2_TCP : IMultiRecordControl
    {
        private dorvatro.util.Settings mSettings;
        private bool mIsRecording = false;
        private ISingleRecordControl mSimpleRecord;

        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        public event EventHandler<MicidsChangeArgs> MicidsChanged;
        private int[] micids;
        /// <summary>
        /// Last accepted non-zero mic number, shared between the TCP callback and the audio
        /// callback.
        /// </summary>
        int cur_micid = 0;
        private util.net.TCP.TcpReceiver mTcpClient;
        int micidTcpPort = 9451;
        /// <summary>
        /// Maps six-character hex keys to configured mic numbers; each key is read from mic_797.cfg
        /// once and then served from this cache.
        /// </summary>
        Dictionary<string, int> dicMic = new Dictionary<string, int>();
        System.Timers.Timer mTimer = new System.Timers.Timer(5000);
        private util.IniFile micConfigIni;
        public MultieRecordBoschDCN_CCUB2_TCP(dorvatro.util.Settings settings)
        {
            mSettings = settings;
            mSimpleRecord = new SimpleRecord(settings);
            mSimpleRecord.AudioBuffReceived += onAudioBuffReceived;
            micids = new int[mSettings.mConfig.cur_device.channel_number];
            micConfigIni = new util.IniFile(AppDomain.CurrentDomain.BaseDirectory + "mic_797.cfg");
            // TCP
            mTcpClient = new util.net.TCP.TcpReceiver(mSettings.mConfig.cur_device.conference_host_ip, micidTcpPort, 40);
            mTcpClient.ReceiverCallBack += this.onMidicCallBack;
            // 5秒钟keeplive
            mTimer.Elapsed += new System.Timers.ElapsedEventHandler(onKeeplive);
            mTimer.AutoReset = true;
        }
        /// <summary>
        /// Runs on a timer thread every 5000 ms once enabled and resends a fixed frame over the
        /// same TCP client.
        /// </summary>
        public void onKeeplive(object source, System.Timers.ElapsedEventArgs e)
        {
            string dataHex = "27704400100000000000000000000000";
            mTcpClient.SendMsg(util.ConverterHelper.hexStrToByte(dataHex));
        }

        private void onMidicCallBack(object sender, util.net.TCP.ReceiveDataArgs data)
        {
            string dataHex = util.ConverterHelper.byteToHexStr(data.mData);
            dorvatro.util.LogUtil.Info("receive data:" + dataHex);
            int curMic = -1;
            try
            {
                if (dataHex.StartsWith("050E0043"))
                {
                    // Six hex characters from offset 34 form the key; no numeric conversion is
                    // done, so a key only yields a mic number through the ini file.
                    string micID = dataHex.Substring(34, 6);
                    if (!dicMic.ContainsKey(micID))
                    {
                        // curMic is still -1 here and serves as the fallback, so a key without an
                        // ini entry is cached with whatever ReadInt returns for it, and if that is
                        // -1 this packet and later ones with the same key are dropped below.
                        dicMic.Add(micID, micConfigIni.ReadInt("CONFIG", micID, curMic));
                    }
                    curMic = dicMic[micID];
                }
            }
            catch (Exception ex)
            {
                // A parse failure drops the packet and keeps the current mic.
                dorvatro.util.LogUtil.Error("onTcpReceived parse id error", ex);
                return;
            }

            // Drops packets without the prefix and unmapped keys; zero and the current mic are
            // also ignored, so subscribers see only a switch to a new non-zero mic.
            if (curMic < 0)
            {
                return;
            }
            else if (cur_micid != curMic && curMic != 0)
            {
                // Only element 0 of the channel-sized array is set before it is handed to
                // subscribers.
                micids[0] = curMic;
                if (MicidsChanged != null)
                {
                    MicidsChanged(this, new MicidsChangeArgs(micids));
                }
                cur_micid = curMic;
            }
        }

        private void onAudioBuffReceived(object sender, AudioEventArgs e)
        {
            // Buffers arriving while not recording, or with no subscriber, are discarded.
            if (mIsRecording && AudioBuffReceived != null)
            {
                e.mChannelId = 0;
                e.mMicId = cur_micid;
                AudioBuffReceived(this, e);
            }
        }

        public int start(int channelNum, string driverName)
        {
            mIsRecording = true;
            // mIsRecording was already set true above, so the TCP connection below is attempted
            // whatever code capture returns, and that code is passed back to the caller.
            int retVal = mSimpleRecord.start(mSettings.mConfig.cur_device.sample_rate, 0);
            if (retVal == 0)
            {
                mIsRecording = true;
            }
            // 连接服务器
            if (mIsRecording && mTcpClient != null)
            {
                // Setup frames are sent only when Connect reports success; otherwise the keepalive
                // timer stays off.
                if (mTcpClient.Connect())
                {
                    // 发送同步命令
                    initSend();
                }
            }
            return retVal;
        }

        public void initSend()
        {
            // Four frames go out in fixed order, 500 ms apart, blocking the caller for about 1.5
            // s; the keepalive timer starts only after the last one.
            string hexDataM = "031210431200000000000000000000001210";
            string hexDataP = "030710431200000000000000000000000710";
            string hexDataK = "03010343130000000000000000000000010301";
            string hexDataR = "031e00431200000000000000000000001e00";
            mTcpClient.SendMsg(util.ConverterHelper.hexStrToByte(hexDataM));
            System.Threading.Thread.Sleep(500);
            mTcpClient.SendMsg(util.ConverterHelper.hexStrToByte(hexDataP));
            System.Threading.Thread.Sleep(500);
            mTcpClient.SendMsg(util.ConverterHelper.hexStrToByte(hexDataK));
            System.Threading.Thread.Sleep(500);
            mTcpClient.SendMsg(util.ConverterHelper.hexStrToByte(hexDataR));
            mTimer.Enabled = true;
        }

        public bool isRecording()
        {
            return mIsRecording;
        }

        public int stop()
        {
            // The flag is cleared first so buffers arriving during shutdown are no longer
            // forwarded, and capture's stop result is returned.
            mIsRecording = false;
            mTimer.Enabled = false;
            mTcpClient.Stop();
            return mSimpleRecord.stop();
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

        /// <summary>
        /// Releases nothing; the timer and TCP client are shut down only through stop().
        /// </summary>
        public void Dispose()
        {

        }
    }
}
