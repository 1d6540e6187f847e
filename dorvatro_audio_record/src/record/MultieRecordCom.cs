/*
 * Exposes one or two SimpleRecord capture devices as a multi-channel recorder whose first channel
 * is tagged with a mic id learned from outside the audio. Text messages arriving on a local UDP
 * port carry that id; it is remapped through mic.cfg and pushed into nMicids and MicidsChanged.
 * For one configured device id, an extra serial port also supplies messages that are mapped
 * through mic_seat.cfg. Audio from the first device goes out as channel 0 with the current mic id,
 * and audio from the optional second device goes out as channel 1 with the configured
 * microphone_number. start opens the devices and sends CMD_READ over UDP to the configured port.
 */
using com.milefen.dorvatro.record.util;
using com.milefen.dorvatro.util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace com.milefen.dorvatro.record
{
	/// <summary>
	/// 只试用于返回correct_id 为mic_id 的设备
	/// </summary>
	public class MultieRecordCom : IMultiRecordControl, IDisposable
	{
        /// <summary>
        /// Fallback type assigned when the com_port setting has fewer than four fields.
        /// </summary>
        private const char TYPE_BYTE = 'B';
        private const char TYPE_STRING = 'S';
        /// <summary>
        /// Mapped ids above this become 0, which onUdpReceived then ignores.
        /// </summary>
        static int MAX_MIC_ID = 60;
        /// <summary>
        /// JSON command sent over UDP every time start runs.
        /// </summary>
        static string CMD_READ = "{\"action\":\"com_read\" }";

         class ComParam
        {
            public char type;//B 字符携带在参数里 ;S 字符携带在responsetext
            public int index;// 第0位为：13\01\Set 第1位id  ,-1则是最后一位
            public int id_len;//十进制
        }

		/// <summary>
		/// One mic id per configured channel: slot 0 holds the externally reported id and slot 1
		/// the second device's microphone_number.
		/// </summary>
		int[] nMicids;
		private Settings mSettings;
        /// <summary>
        /// First capture device, always created; its audio becomes channel 0.
        /// </summary>
        private ISingleRecordControl simpleRecord;
        /// <summary>
        /// Second capture device, created only when more than one device index is configured; its
        /// audio becomes channel 1.
        /// </summary>
        private ISingleRecordControl simpleRecord2;
        /// <summary>
        /// Sends to the configured port on loopback, while the receiver listens two ports below it.
        /// </summary>
        private UdpSender mUdpSender;
        private UdpReceiver mUdpReceiver;
        private IniFile micConfigIni;//串口麦的id映射文件
        /// <summary>
        /// Seat map, loaded only for the device id checked in the constructor.
        /// </summary>
        private IniFile mic_seatConfigIni;
        /// <summary>
        /// Extra serial port for that device id; stop closes it and start reopens it.
        /// </summary>
        private SerialPortUtil serialPortUtil_ejing;
        private bool isComClosed = false;//stop 关闭了串口，start 需重新打开


        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        public event EventHandler<MicidsChangeArgs> MicidsChanged;

        /// <summary>
        /// Gates forwarding in both audio callbacks; start sets it and stop clears it.
        /// </summary>
        private bool mIsRecording = false;
        private int cur_micid = 0;//初始默认值必须为0,主麦阵的micid取值范围[0,99]都有，0也有可能是主麦阵二代麦的id，用-1兼容sdk2.0.1（<=sdk1.2.0 micid有效值取值范围[1,99]）
        private int last_micid = 0;//用于纠正掉帧，二代软终端在录音过程中会拿到错误的候选人数据

        /// <summary>
        /// Filled from the com_port setting by initParam; index selects which space-separated token
        /// of a UDP message holds the id.
        /// </summary>
        private ComParam mParam = new ComParam();
        private Dictionary<string, int> dicMic = new Dictionary<string, int>();//用于保存读取的麦

        /// <summary>
        /// True when there is no second device or it failed to start; otherwise set on the first
        /// second-device callback, and channel-0 audio is not forwarded until then.
        /// </summary>
        private bool isData2Callback = false;//数据2 未回调，不能确定通道数组 
		/// <summary>
		/// nMicids is sized from channel_number before any callback can write slots 0 and 1. The
		/// UDP receiver is started here, so mic id messages are handled even before start.
		/// </summary>
		public MultieRecordCom(Settings settings)
		{
            mSettings = settings;

            nMicids = new int[mSettings.mConfig.cur_device.channel_number];

            micConfigIni = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "mic.cfg");

            simpleRecord = new SimpleRecord(mSettings);      

            simpleRecord.AudioBuffReceived += onAudioBuffReceived;

            if (mSettings.mDeviceIndexs != null && mSettings.mDeviceIndexs.Length>1)
            {
                simpleRecord2 = new SimpleRecord(mSettings);
                simpleRecord2.AudioBuffReceived += onAudioBuffReceived2;
            }
            else
            {
                // With a single device, channel-0 audio need not wait for a second-device
                // callback.
                isData2Callback = true;
            }

            //初始化串口协议参数
            initParam(mSettings.mConfig.cur_device.com_port);
		
			//初始化udp监听
			int port_receive = mSettings.mConfig.port - 2;
			mUdpReceiver = new UdpReceiver("127.0.0.1", 0, port_receive);
			mUdpReceiver.ListenCallback += onUdpReceived;
			mUdpReceiver.start();
			LogUtil.Debug("start UdpReceived port=" + port_receive);

            mUdpSender = new UdpSender("127.0.0.1", mSettings.mConfig.port);
            if (mSettings.mDeviceId.Equals("guangzhou_yjj"))
            {
                mic_seatConfigIni = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "mic_seat.cfg");
                serialPortUtil_ejing = new SerialPortUtil();	
                serialPortUtil_ejing.initCom(mSettings.mConfig.cur_device.com_port_ejing, mSettings.mConfig.cur_device.com_rate);
                serialPortUtil_ejing.ReceiverCallBack += onMidicCallBack_ejing;

            }
        }

        /// <summary>
        /// Expects at least four comma-separated fields: the first character of field 1 is the
        /// type, and the first '|' entry of field 3 is "index:length". For example, "a,S,b,-1:2"
        /// gives type S, index -1 and id_len 2. With fewer fields only the type is set, to B, and
        /// index stays 0. A non-numeric index or length makes Convert.ToInt16 throw out of the
        /// constructor.
        /// </summary>
        private void initParam(String txt)
        {
            String[] ss = txt.Split(',');
            if (ss.Length < 4)
            {
                mParam.type = TYPE_BYTE;
                LogUtil.Debug("initParam error "+txt);
                return;
            }
       
            mParam.type = ss[1][0];
            String[] ids = ss[3].Split('|');
            if (ids.Length == 0)
            {
                LogUtil.Debug("initParam id_error ");
                return;
            }
            String[] arrs = ids[0].Split(':');
            if (arrs.Length >= 2)
            {
                mParam.index = Convert.ToInt16(arrs[0]);
                mParam.id_len = Convert.ToInt16(arrs[1]);
            }
            LogUtil.Debug("initParam type=" + mParam.type + " index=" + mParam.index + " len="+mParam.id_len);
        }

        //13 15 01 01 FF FF
        private void onUdpReceived(Object sender, ReceiveDataArgs e)
        {
            if (e.mData == null)
            {
                return;
            }
            // Decoded with the system default code page, then split on single spaces.
            String txt = Encoding.Default.GetString(e.mData);
            LogUtil.Debug("onUdpReceived txt=" + txt);
            //0=13   1=15     2=id     3=play  ffff
            String[] ss = txt.Split(' ');
            int index = -1;//行号
            // A negative index counts from the end: -1 on a four-token message selects token 3.
            if (mParam.index < 0)
            {
                index = ss.Length + mParam.index;
            }
            else
            {
                index = mParam.index;
            }

            if (index < 0 || index >= ss.Length)
            {
                LogUtil.Debug("onUdpReceived error index " + index);
                return;
            }

            int micid = -1;
            try
            {
                // The token is parsed as decimal, then written in lowercase hex and padded to an
                // even length to form the mic.cfg key: 10 gives "0a" and 26 gives "1a".
                micid = int.Parse(ss[index]);
                //第0个设备：A0~A9,0A=10
                string key = Convert.ToString(micid, 16);
                if ((key.Length) % 2 == 1)//如果不足2位 补位0
                    key = "0" + key;
                // Each key is read from mic.cfg once and then served from dicMic; when the CONFIG
                // section has no entry, the parsed number itself is used.
                if (!dicMic.ContainsKey(key))
                {
                    dicMic.Add(key, micConfigIni.ReadInt("CONFIG", key, micid));
                }
                micid = dicMic[key];
                if (micid > MAX_MIC_ID)
                {
                    micid = 0;
                }
            }
            catch (Exception ex)
            {
                // A token that is not an integer is logged and the message is dropped.
                LogUtil.Error("onUdpReceived parse id error:" + ss[index], ex);
                return;
            }

            if (micid < 0)
            {
                return;
            }
            // Only a nonzero id that differs from the current one updates nMicids, so repeats and
            // ids mapped to 0 raise nothing.
            if (cur_micid != micid && micid != 0)
            {
                nMicids[0] = micid;
                if (simpleRecord2 != null)
                {
                    // With a second device present, slot 1 is refreshed to its fixed
                    // microphone_number alongside slot 0.
                    nMicids[1] = mSettings.mConfig.cur_device.microphone_number;
                }
                if (null != MicidsChanged)
                {
                    MicidsChanged(this, new MicidsChangeArgs(nMicids));
                }
                cur_micid = micid;
                last_micid = cur_micid;
            }
            LogUtil.Debug("onUdpReceived id=" + micid);
        }
        private void onMidicCallBack_ejing(object sender, ReceiveDataArgs data)
        {
            // The received bytes become a hex string. Only messages that start with the fixed
            // prefix are looked up, and the whole hex string serves as the dictionary key.
            String txt = ConverterHelper.byteToHexStr(data.mData);
            int id = -1;
            try
            {
                if (txt.StartsWith("5365617420"))
                {
                    string key = txt;
                    if (!dicMic.ContainsKey(key))
                    {
                        // Seat lookups add 3; an unmapped seat gives -1 and is dropped below.
                        dicMic.Add(key, mic_seatConfigIni.ReadInt("CONFIG", key, id - 3)+3);
                    }
                    id = dicMic[key];
                }
                
            }

            catch (Exception ex)
            {
                LogUtil.Error("onTcpReceived parse id error", ex);
                return;
            }

            // Messages without the prefix leave id at -1 and are ignored.
            if (id < 0)
            {
                return;
            }
            // Same change rule as the UDP path, but only slot 0 is written.
            if (cur_micid != id && id!=0)
            {
                nMicids[0] = id;               
                if (null != MicidsChanged)
                {
                    MicidsChanged(this, new MicidsChangeArgs(nMicids));
                }
                cur_micid = id;
            }
        }

		/// <summary>
		/// Re-raises another source's MicidsChanged as if this object had raised it.
		/// </summary>
		private void mMultieRecordUnfined_MicidsChanged(object sender, MicidsChangeArgs e)
		{
            if (null != MicidsChanged)
            {
                MicidsChanged(this, e);
            }
		}

		private void onAudioBuffReceived(object sender, AudioEventArgs e)
		{
			// Channel-0 audio is dropped until recording has started and the second device has
			// either called back or is known to be absent. The event args are tagged in place with
			// channel 0 and the current mic id.
			if (mIsRecording && isData2Callback && null != AudioBuffReceived)
			{
				e.mChannelId = 0;
                e.mMicId = cur_micid;
				AudioBuffReceived(this, e);
			}
		}
        private void onAudioBuffReceived2(object sender, AudioEventArgs e)
        {
            // Any callback from the second device, even while not recording, releases channel-0
            // forwarding.
            isData2Callback = true;
            if (mIsRecording && null != AudioBuffReceived)
            {
                e.mChannelId = 1;
                e.mMicId = mSettings.mConfig.cur_device.microphone_number;
                AudioBuffReceived(this, e);
            }
        }
		private void mMultieRecordUnfined_AudioBuffReceived(object sender, AudioEventArgs e)
		{
            // The channel is the position of e.mDeviceId in mDeviceIndexs; audio from unlisted
            // devices is dropped.
            int index = mSettings.mDeviceIndexs.ToList().IndexOf(e.mDeviceId);
            if (index < 0) return;
            if (index != 0 && nMicids[index] == 0)
            {
                // Non-first devices get a fixed id counted back from microphone_number: with
                // microphone_number 10 and three devices, index 1 gets 9 and index 2 gets 10.
                nMicids[index] = mSettings.mConfig.cur_device.microphone_number - (mSettings.mDeviceIndexs.Length-1) + index;
                if (null != MicidsChanged)
                {
                    MicidsChanged(this, new MicidsChangeArgs(nMicids));
                }
            }
            if (null != AudioBuffReceived)
            {
                e.mChannelId = index;
                e.mMicId = nMicids[index];
                AudioBuffReceived(this, e);
            }
		}

		/// <summary>
		/// 获取录音状态
		/// </summary>
		/// <returns>正在录音true ,未录音 false</returns>
		public bool isRecording()
		{
			return mIsRecording;
		}

      
        /// <summary>
        /// 第一个录音设备
        /// </summary>
        /// <returns></returns>
        public int start(int num, string drivername)
		{
            // The first device always uses device index 0. The second starts only if the first
            // returned 0, and it uses mDeviceIndexs[1].
            int ret = simpleRecord.start(mSettings.mConfig.cur_device.sample_rate, 0);
            if (ret == 0)
            {
                if (simpleRecord2 != null)
                {
                    // If the second device fails to start, channel-0 audio is released at once
                    // instead of waiting for its callback.
                    if (simpleRecord2.start(mSettings.mConfig.cur_device.sample_rate, mSettings.mDeviceIndexs[1]) != 0)
                        isData2Callback = true;
                }
			}
            // Reopens the extra serial port only when stop has closed it.
            if (serialPortUtil_ejing != null && isComClosed)
            {
                serialPortUtil_ejing.initCom(mSettings.mConfig.cur_device.com_port_ejing, mSettings.mConfig.cur_device.com_rate);
                isComClosed = false;
            }

			// Recording is marked on and CMD_READ is sent whatever ret is; ret reflects only the
			// first device.
			mIsRecording = true;
			byte[] sendBuffer = Encoding.Default.GetBytes(CMD_READ);
			mUdpSender.Send(sendBuffer);
            LogUtil.Debug("send read cmd.");
            return ret;
		}

		public int stop()
		{
            // Cleared first so both callbacks stop forwarding before the devices stop.
            mIsRecording = false;
            if (simpleRecord2 != null)
            {
                simpleRecord2.stop();
            }
            if (serialPortUtil_ejing != null)
            {
                serialPortUtil_ejing.closeCom();
                isComClosed = true;
            }

            // Returns only the first device's stop result.
            return simpleRecord.stop();
        }
        /// <summary>
        /// Always reports data as present.
        /// </summary>
        public bool onCheckData() {
            return true;
        }
        public void query(String code)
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
            // Closes the UDP sender and stops the UDP receiver.
            mUdpSender.Close();
            mUdpReceiver.stop();
        }
    }
}
