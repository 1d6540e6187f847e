/*
 * Wraps MultieRecordUnfined for audio and adds a mapping from conference microphone ids to its
 * data ports, learned by querying conference hosts over UDP. The constructor builds a sender and a
 * receiver for each comma-separated host in conference_host_ip, and a one-second timer sends the
 * query to every host while recording runs. Each reply is parsed into six microphone ids, which
 * are mapped through mic.cfg and merged into mMicids so that a microphone keeps its slot while it
 * stays active. Audio from the inner recorder is relabelled with its port, the position of its
 * device id in mDeviceIndexs, and with the mic id held in that slot.
 */
using com.milefen.dorvatro.@record.util;
using com.milefen.dorvatro.util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.milefen.dorvatro.record
{
    public class MultieRecordTaidenDante:IMultiRecordControl
    {
        /// <summary>
        /// Hex text, turned into bytes by String16ToByte before each send.
        /// </summary>
        private const String queryCmd = "EA E8 02 01 ED";
        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        /// <summary>
        /// Has channel_number slots; slot i holds the mic id for data port i, and 0 marks a free
        /// slot.
        /// </summary>
        private int[] mMicids;
        /// <summary>
        /// Filled from com_port when that parses as an integer; the receivers below listen on it for
        /// the replies, the senders query port 8300 of each host.
        /// </summary>
        private int mListenPort = 8300;
        private UdpSender[] udpSenders;
        public event EventHandler<MicidsChangeArgs> MicidsChanged;
        System.Timers.Timer mTimer;
        /// <summary>
        /// 麦克风配置文件
        /// </summary>
        private IniFile micConfigIni;
        //记录当前 Mac与逻辑通道index 对应关系
        private System.Collections.Generic.Dictionary<string, int> dicMic = new Dictionary<string, int>();
        private Settings mSettings = null;
        private MultieRecordUnfined mMultieRecordUnfined = null;
        public MultieRecordTaidenDante(Settings settings)
        {
            mSettings = settings;
            mMicids = new int[mSettings.mConfig.cur_device.channel_number];
            micConfigIni = new IniFile(AppDomain.CurrentDomain.BaseDirectory + @"mic.cfg");
            String[] hostIps = mSettings.mConfig.cur_device.conference_host_ip.Split(',');
            // A com_port that is empty or not a number leaves the listen port at 8300.
            if (!string.IsNullOrEmpty(mSettings.mConfig.cur_device.com_port))
            {
                int ValuePort = 0;
                if (Int32.TryParse(mSettings.mConfig.cur_device.com_port, out ValuePort))
                {
                    mListenPort = ValuePort;
                }
            }

            udpSenders = new UdpSender[hostIps.Length];
            for (int i = 0; i < hostIps.Length; i++)
            {
                // Every host gets its own sender and receiver; both address port 8300 on the host,
                // and the receiver listens on mListenPort.
                udpSenders[i] = new UdpSender(hostIps[i], 8300);
                mUdpReceiver = new UdpReceiver(hostIps[i], 8300, mListenPort);
                mUdpReceiver.ListenCallback += TaidenDanteRecord_ReceiverCallBack;
                mUdpReceiver.start();
            }
            mMultieRecordUnfined = new MultieRecordUnfined(mSettings);
            mMultieRecordUnfined.AudioBuffReceived += mMultieRecordUnfined_AudioBuffReceived;
            mMultieRecordUnfined.MicidsChanged += mMultieRecordUnfined_MicidsChanged;
            // Created here, but started only in start.
            mTimer = new System.Timers.Timer(1000);
            mTimer.Elapsed += mTimer_Elapsed;
        }

        private void mMultieRecordUnfined_MicidsChanged(object sender, MicidsChangeArgs e)
        {
            if (MicidsChanged != null)
            {
                MicidsChanged(this, e);
            }
        }

        private void mMultieRecordUnfined_AudioBuffReceived(object sender, AudioEventArgs e)
        {
            // The port is the position of the event's device id in mDeviceIndexs, e.g. {3, 5} with
            // device 5 gives port 1; devices not in the list are dropped.
            int dataport = mSettings.mDeviceIndexs.ToList().IndexOf(e.mDeviceId);
            if (dataport < 0) return;
            // Only the first six ports carry a mic id, since each reply lists six; higher ports
            // get 0.
            int micid = dataport < 6 ? mMicids[dataport] : 0;
            if (AudioBuffReceived != null)
            {
                e.mChannelId = dataport;
                e.mMicId = micid;
                AudioBuffReceived(this, e);
            }
        }

        private void mTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Queries are sent only while recording, and exceptions are swallowed so the timer
                // keeps firing.
                if (!mMultieRecordUnfined.isRecording()) return;
                for (int i = 0; i < udpSenders.Length; i++)
                {
                    if (udpSenders[i] != null)
                        udpSenders[i].Send(
                            StringHepler.String16ToByte(queryCmd));
                }
            }
            catch
            {
            }
        }

        public int start(int channelNum,string driverName)
        {
            // The inner recorder must start first; if it fails, the senders and the timer are left
            // untouched.
            int ret = mMultieRecordUnfined.start(channelNum, driverName);
            if (ret != 0) {
                return ret;
            }
            for (int i = 0; i < udpSenders.Length; i++)
            {
                if (udpSenders[i] != null)
                {
                    if (!udpSenders[i].IsConnected()) udpSenders[i].Connect();//stop closed it
                    // The first query goes out at once instead of one timer period later.
                    udpSenders[i].Send(StringHepler.String16ToByte(queryCmd));
                }
            }
            mTimer.Start();
            return ret;
        }
        private UdpReceiver mUdpReceiver;

        private void TaidenDanteRecord_ReceiverCallBack(object sender, ReceiveDataArgs e)
        {
            // Replies that arrive while not recording are ignored.
            if (!mMultieRecordUnfined.isRecording()) return;
            try
            {
                //EA E8 0F 41 4D 41 43 31 83 C1 CB 0F 4D 41 43 32 83 C1 CE 76 4D 41 43 33 83 C1 CE 39 4D 41 43 34 83 C3 08 3F 4D 41 43 35 83 C3 08 52
                //EA E8 0F 41 4D 41 43 31 83 C3 0F 3F 4D 41 43 32 83 C3 0A D4 4D 41 43 33 83 C3 0B B3 4D 41 43 34 83 C3 09 47 4D 41 43 35 83 C3 0A 24 ED
                //EA E8 0F 41 4D 41 43 31 83 C1 CB 0F 4D 41 43 32 83 C1 CE 2B 4D 41 43 33 83 C1 CB 10 4D 41 43 34 83 C3 08 3A 4D 41 43 35 83 C3 08 54
                String msg = StringHepler.ByteToString16(e.mData);
                Console.Out.WriteLine("Recv Taiden Msg : " + msg);
                // Spaces are removed and letters made uppercase, so the marker search works on
                // plain hex.
                msg = msg.Replace(" ", "").ToUpper();
                int startIndex = msg.IndexOf("EAE80F41");
                // A reply needs the marker EAE80F41 followed by 36 hex characters (18 bytes) in
                // all, counted from the marker; anything shorter is discarded.
                if (startIndex < 0 || startIndex + 36 > msg.Length) return; //16进制字符串的长度为36 否则丢弃
                msg = msg.Substring(startIndex, 36);
                LogUtil.Debug("Recv Taiden MicMsg : " + msg);
                Int32[] new_mMicids = new Int32[6];
                for (int i = 0; i < 6; i++)
                {
                    try
                    {
                        // Id i is the 4 hex characters at offset 10 + 4i, so i = 0 reads
                        // characters 10–13 and i = 5 reads 30–33.
                        String realIndex = msg.Substring(10 + i * 4, 4);
                        //活动麦克风个数不固定 ，且活动麦克风绑定单独的index，故需要重新映射绑定麦克风对应的mChannelId
                        Int32 val = Convert.ToInt32(realIndex, 16);
                        if (!dicMic.ContainsKey(realIndex))
                        {
                            // When mic.cfg has no entry, the default is the id's own numeric
                            // value.
                            dicMic.Add(realIndex, micConfigIni.ReadInt("CONFIG", realIndex, val));
                        }
                        val = dicMic[realIndex];
                        new_mMicids[i] = val;
                    }
                    catch
                    {
                    }
                }

                // First pass: every slot whose mic is missing from the new list is freed.
                for (int i = 0; i < 6 && i < mMicids.Length; i++)
                {
                    if (!new_mMicids.Contains(mMicids[i]))
                    {//如果当前micID不在活动mic列表中,或者index 为0
                        mMicids[i] = 0;
                    }
                }
                // Second pass: each id not yet held goes into the first free slot, so mics that
                // stay active keep their port; e.g. slots {7, 9, 0} and new ids {9, 4, 0, …}
                // become {4, 9, 0}. A 0 in the new list is not placed while any slot is still
                // free.
                for (int i = 0; i < 6; i++)
                {
                    if (!mMicids.Contains(new_mMicids[i]))
                    {//排除不在活动列表中的麦克
                        for (int j = 0; j < 6 && j < mMicids.Length; j++)
                        {//查询空余的index
                            if (mMicids[j] == 0)
                            {//bingding
                                mMicids[j] = new_mMicids[i];
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("Udp Receive error!", ex);
            }
        }

        public int stop()
        {
            // The recorder stops before the timer so no new queries go out; senders are closed but
            // not cleared, and start connects them again.
            mMultieRecordUnfined.stop();
            mTimer.Stop();
            for (int i = 0; i < udpSenders.Length; i++)
            {
                if (udpSenders[i] != null)
                    udpSenders[i].Close();
            }
            return 0;
        }

        public bool isRecording()
        {
            return mMultieRecordUnfined.isRecording();
        }
        /// <summary>
        /// Unlike stop, this disposes the timer and nulls the senders, so the null checks in start
        /// and in the timer skip them from then on.
        /// </summary>
        public void Dispose()
        {
            mMultieRecordUnfined.stop();
            mTimer.Dispose();
            for (int i = 0; i < udpSenders.Length; i++)
            {
                if (udpSenders[i] != null)
                {
                    udpSenders[i].Close();
                    udpSenders[i] = null;
                }                    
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
    }
}
