/*
 * Records audio from networked capture hosts that each send fixed 1538-byte UDP packets, using one
 * socket and one pool thread per host. It also relays gain commands between a local UDP port and
 * an HTTP gain service. The constructor reads milefenCfg.json, builds the REST client from the
 * config's address and port, and starts the gain listener. DoStart later creates one
 * AudioBufferMilefen and one bound socket per host; each receive thread hands whole packets to the
 * base class with its host index, and the gain thread answers every UDP message with the body of
 * the matching HTTP reply. DoDispose clears isRunning and closes every socket.
 */
using com.milefen.dorvatro.record;
using com.milefen.dorvatro.util;
using RestSharp;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// 多通道UDP录音 v2
    /// </summary>
    public class MultieRecordMilefen : MultieRecordBase
    {
        /// <summary>
        /// 定义包长度
        /// </summary>
        public static int PKG_LEN = (1538);
        /// <summary>
        /// Leaves room above PKG_LEN, so a longer datagram is still received and then dropped by
        /// the length check.
        /// </summary>
        public static int UDP_BUFFER_SIZE = 16000;

        /// <summary>
        /// Host count rounds up to whole groups of 12 microphones: 30 microphones gives 30 % 12 = 6
        /// &gt; 0, so 30 / 12 + 1 = 3 hosts, while 24 gives exactly 2. The same value is computed
        /// again below for the log line.
        /// </summary>
        public MultieRecordMilefen(Settings settings) : base(settings.mConfig.cur_device.microphone_number, settings.mConfig.cur_device.microphone_number % 12 > 0 ? settings.mConfig.cur_device.microphone_number / 12 + 1 : settings.mConfig.cur_device.microphone_number / 12, 12)
        {
            mSettings = settings;
            mChannelNum = settings.mConfig.cur_device.microphone_number;
            int numHost = mChannelNum % 12 > 0 ? mChannelNum / 12 + 1 : mChannelNum / 12;
            // com_port is the first host's UDP port; int.Parse throws on a non-numeric value, so
            // construction fails.
            mBasePort = int.Parse(settings.mConfig.cur_device.com_port);
            LogUtil.Info("create host num:" + numHost);
            // init must run first, because the URL below and startGainListen both read
            // mMilefenCfg. That field stays null when the file is empty or does not deserialize;
            // the URL then keeps its default, and the gain listener is not started because the
            // null access inside startGainListen is caught.
            init();
            if (mMilefenCfg != null) recordMilefenUrl = "http://" + mMilefenCfg.address + ":" + mMilefenCfg.recordPort;
            restClient = new RestClient(recordMilefenUrl);
            gainRecvSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            startGainListen(gainRecvSocket);
        }
        /// <summary>
        /// 异常次数
        /// </summary>
        int mErrorTimes = 0;
        /// <summary>
        /// 通道数量
        /// </summary>
        int mChannelNum = 0;
        /// <summary>
        /// 接收sock
        /// </summary>
        Socket[] mRecvSocks;
        /// <summary>
        /// 配置
        /// </summary>
        Settings mSettings;
        int mBasePort;
        /// <summary>
        /// Used only when no configuration was loaded.
        /// </summary>
        string recordMilefenUrl = "http://203.0.113.3:9998";
        string sGetGain = "/api/getGain";
        /// <summary>
        /// The gain text is appended after this query key, URL-escaped by setRecordGain.
        /// </summary>
        string sSetGain = "/api/setGain?gain=";
        RestClient restClient = null;
        Socket gainRecvSocket = null;
        /// <summary>
        /// Overwritten by udpListenPort in startGainListen before the socket is bound.
        /// </summary>
        int mGainPort = 11111;
        /// <summary>
        /// Controls only the gain thread loop; recording threads loop on the base class's
        /// isRecording() instead.
        /// </summary>
        bool isRunning = true;
        string jsonCfg = "milefenCfg.json";
        milefenCfg mMilefenCfg = null;
        private void init()
        {
            // The config file is looked up directly under mRootPath.
            string filePath = mSettings.mRootPath + "\\" + jsonCfg;
            string cfgContent = FileUtitl.readFile(filePath);
            if (string.IsNullOrEmpty(cfgContent))
            {
                LogUtil.Debug("milefenCfg.json content is null!");
            }
            else
            {

                mMilefenCfg = JSONObject.Deserialize<milefenCfg>(cfgContent);
                if (mMilefenCfg == null)
                {
                    LogUtil.Debug("json deserialize error!");
                }
            }
        }
        private void startGainListen(Socket socket)
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Convert.ToInt32 or the null config throws here, and the empty catch then leaves
                // the gain socket unbound with no thread started.
                mGainPort = Convert.ToInt32(mMilefenCfg.udpListenPort);
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, mGainPort);
                socket.Bind(endpoint);
                LogUtil.Info("start gain listen on " + mGainPort);

                // 启动一个新线程接收数据并转发socket command echo            
                ThreadPool.QueueUserWorkItem(new WaitCallback(onGainRunThread), socket);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Blocking loop serving the gain port. Each non-empty datagram is decoded with the system
        /// default encoding: the exact text getGain triggers a read of the current gain, and any
        /// other text is forwarded unchanged as the gain parameter. The HTTP response body is
        /// returned to the datagram's sender, and errors are logged while the loop continues until
        /// isRunning is false.
        /// </summary>
        private void onGainRunThread(object param)
        {
            byte[] buff = new byte[UDP_BUFFER_SIZE]; // 数据缓存区
            Socket sock = (Socket)param;
            // ReceiveFrom overwrites this with the sender's address, which SendTo below uses as
            // the reply target.
            EndPoint endpoint = new IPEndPoint(0, 0);
            while (isRunning)
            {
                try
                {
                    // 阻塞读取
                    int len = sock.ReceiveFrom(buff, ref endpoint);
                    if (len != 0)
                    {
                        Console.WriteLine("receive  data :" + buff);
                        string receicedMsg = System.Text.Encoding.Default.GetString(buff, 0, len);
                        LogUtil.Info("receive  data : " + receicedMsg);
                        Console.WriteLine("receive  data :" + receicedMsg);
                        string result = "";
                        if (receicedMsg.Equals("getGain"))
                        {
                            result = getRecordGain();
                        }
                        else
                        {
                            result = setRecordGain(receicedMsg);
                        }
                        sock.SendTo(Encoding.Default.GetBytes(result), endpoint);

                    }
                    Thread.Sleep(10);
                }
                catch (Exception ex)
                {
                    LogUtil.Error("Receive error", ex);
                }

            }
        }



        /// <summary>
        /// Builds the same value for all 12 gain slots and sends it through setRecordGain,
        /// discarding the HTTP reply. For example, volume 5 becomes "5,5,5,5,5,5,5,5,5,5,5,5".
        /// </summary>
        protected override void DoSetVolume(int volume)
        {
            Console.Out.WriteLine("调节增益:" + volume);
            string vol = "" + volume;
            string gain = "";
            for (int i = 0; i < 12; i++)
            {
                gain += vol;
                if (i != 11)
                {
                    gain += ",";
                }
            }
            setRecordGain(gain);
        }
        /// <summary>
        /// Sends the gain list as a query string; Uri.EscapeDataString turns each comma into %2C,
        /// and a null argument becomes an empty value. Returns the raw response body, which the
        /// gain thread echoes back.
        /// </summary>
        private string setRecordGain(string gain)
        {
            var request = new RestRequest(sSetGain + Uri.EscapeDataString(gain ?? ""));
            var response = restClient.Execute(request);
            var content = response.Content;  // raw content as string
            Console.WriteLine("GET方式获取结果：" + content);
            return content;
        }
        /// <summary>
        /// Reads the current gain from the service and returns the response body unchanged.
        /// </summary>
        private string getRecordGain()
        {
            var request = new RestRequest(sGetGain);
            var response = restClient.Execute(request);
            return response.Content;
        }

        /// <summary>
        /// 启动
        /// </summary>
        /// <param name="channelNum"></param>
        /// <param name="driverName"></param>
        /// <returns></returns>
        protected override int DoStart(int channelNum, string driverName)
        {
            // Every host fills 12 channels except the last, which takes the remainder. With 30
            // channels, hosts 0 and 1 get 12 and host 2 gets (30 - 24) % 12 = 6.
            for (int i = 0; i < mAudioBuff.Length; i++)
            {
                int curAudioChnNum = mChannelNum >= 12 * (i + 1) ? 12 : (mChannelNum - 12 * i) % 12;
                mAudioBuff[i] = new AudioBufferMilefen(i, curAudioChnNum);
            }
            mRecvSocks = new Socket[mAudioBuff.Length];
            for (int i = 0; i < mAudioBuff.Length; i++)
            {
                mRecvSocks[i] = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                StartListen(mRecvSocks[i], i);
            }

            return 0;
        }

        /// <summary>
        /// 启动监听
        /// </summary>
        private void StartListen(Socket sock, int index)
        {
            try
            {   
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Host i listens on mBasePort + i; for example, base 8000 with 3 hosts binds 8000,
                // 8001 and 8002. A bind failure is logged and that host gets no thread.
                int port = mBasePort + index;
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, mBasePort + index);
                sock.Bind(endpoint);
                LogUtil.Info("start listen on " + port);

                // 启动一个新线程接收数据并转发
                ThreadPool.QueueUserWorkItem(new WaitCallback(RunUpdThread), new ThreadParam(sock, index));
            }
            catch (Exception ex)
            {
                LogUtil.Error("listen error", ex);
            }            
        }

        /// <summary>
        /// One thread per host socket. Only datagrams of exactly PKG_LEN bytes are passed on;
        /// others are counted and skipped. The loop runs while the base class reports recording,
        /// and exceptions, including those raised when DoDispose closes the socket, are logged
        /// before the loop retries.
        /// </summary>
        private void RunUpdThread(object param)
        {
            byte[] buff = new byte[UDP_BUFFER_SIZE]; // 数据缓存区
            Socket sock = ((ThreadParam)param).sock;
            EndPoint endpoint = new IPEndPoint(0, 0);
            while (isRecording())
            {
                try
                {
                    // 阻塞读取
                    int len = sock.ReceiveFrom(buff, ref endpoint);
                    if(len != PKG_LEN)
                    {
                        outInfoLog("Receive error size " + len);
                        continue;
                    }

                    // The host index from ThreadParam goes to Append so the packet is attributed
                    // to this host.
                    int index = ((ThreadParam)param).index;

                    // 将数据放入缓冲
                    Append(buff, len, index);
                }
                catch (Exception ex)
                {
                    LogUtil.Error("Receive error", ex);
                }
            }            
        }

        /// <summary>
        /// 输出一个错误次数少的错误日志
        /// </summary>
        /// <param name="txt"></param>
        private void outInfoLog(string txt)
        {
            // Logs only one message in every 1001 calls: the counter is logged and reset once it
            // passes 1000, and the messages before that are dropped.
            mErrorTimes++;
            if (mErrorTimes > 1000)
            {
                LogUtil.Info(txt);
                mErrorTimes = 0;
            }
        }

        /// <summary>
        /// 销毁
        /// </summary>
        protected override void DoDispose()
        {
            // Clearing isRunning first lets the gain thread leave its loop once closing the socket
            // interrupts its blocking ReceiveFrom.
            isRunning = false;
            gainRecvSocket.Close();
            // Each socket is closed in its own try, so one failure does not keep the rest open.
            for (int i = 0; i < mRecvSocks.Length; i++)
            {
                try
                {
                    mRecvSocks[i].Close();
                }
                catch (Exception ex)
                {
                    LogUtil.Error("Socket close error", ex);
                }
            }
        }

        /// <summary>
        /// 解析参数
        /// </summary>
        private class ThreadParam
        {
            /// <summary>
            /// Carries the socket and host index through the single object a WaitCallback accepts.
            /// </summary>
            public Socket sock;
            public int index;

            public ThreadParam(Socket tmpSock, int tmpIndex)
            {
                this.sock = tmpSock;
                this.index = tmpIndex;
            }
        }
    }
    /// <summary>
    /// Shape of milefenCfg.json, with every value held as a string. address and recordPort form the
    /// gain service URL, and udpListenPort is converted to the gain listen port.
    /// </summary>
    public class milefenCfg
    {
        public string address;
        public string recordPort;
        public string udpListenPort;
        public milefenCfg()
        {

        }
    }
}
