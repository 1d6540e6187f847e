/*
 * Fans each captured audio buffer out to two queues, which are drained by two pool threads started
 * in the constructor. One thread writes PCM files per channel. The other frames the data and
 * pushes it to every registered WebSocket sender. HandleAudioData is the producer; SendDataThread
 * checks connectivity through checkisConnected before each send, and SaveDataThread writes files.
 * Senders are added and removed by URL and connect lazily on the send thread. The shared
 * isDisconnected flag links these parts: once repeated connect failures set it, the send thread
 * ends, and saving continues only for the configured number of minutes before the main form is
 * told to exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using com.milefen.dorvatro.@record;
using com.milefen.dorvatro.@record.util;
using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.record
{
    public class AudioDataSend
    {
        /// <summary>
        /// Per-channel count of framed packets, indexed by channel id and incremented in
        /// SendDataWebSocket; ids at or beyond its length are not counted.
        /// </summary>
        int[] idPackCount;
        /// <summary>
        /// Time of the last logged connect failure per sender URL, so each URL's failures are
        /// logged and counted at most once every 6 seconds; seeded with the data URL unless in test
        /// mode.
        /// </summary>
        Dictionary<string, DateTime> lastLogTimeMap = new Dictionary<string, DateTime>();
        private Settings mSettings;
        /// <summary>
        /// Per-channel raw PCM writers used when save_pcm is set, opened on the first buffer of
        /// each channel and kept open for all later buffers.
        /// </summary>
        WavStream[] testSaveAudios;
        /// <summary>
        /// Per-channel output writers for the normal save path, also opened on first use and reused
        /// for every later buffer of the same channel.
        /// </summary>
        WavStream[] saveAudios;
        ConcurrentQueue<AudioEventArgs> mAudioSendQueue;
        ConcurrentQueue<AudioEventArgs> mAudioSaveQueue;
        /// <summary>
        /// 1800 here; the send thread multiplies it by 25 for a backlog limit of 45000 packets and
        /// trims 4500 packets each time that limit is reached.
        /// </summary>
        int cacheTimeLength = 180 * 10; //缓冲时长，单位s 
        private bool isDisconnected = false;//是否已经断开连接
        /// <summary>
        /// Milliseconds since the Unix epoch, taken from GetTimestamp when the give-up path runs.
        /// </summary>
        long disconectedTime = 0;//发生断开连接的时间，用于计算处于断开状态的时长
        long sendTotalCount = 0;   // 已经发送的数据总数    
        long sendTotalLostCount = 0;//总共丢失的数据
        /// <summary>
        /// Window counters: sendCount and sendLostCount reset every 500 packets, while the Total
        /// fields keep running for the loss rate.
        /// </summary>
        int sendCount = 0; //已经发送的数据数
        int sendLostCount = 0;//丢失的数据
        private Stopwatch swCyclePackage = new Stopwatch();//总共发送采集设备的原始数据用时
        double maxOnePackageSendTime = 0; // 单个数据包最长发送时间
        private Stopwatch swOnePackage = new Stopwatch();// 发送单个数据包的时长

        /// <summary>
        /// Sequence number stamped into frames when send_sn is on; the first frame carries 1.
        /// </summary>
        private uint mSendSn = 0;

        int failConnectCount = 0; //直播服务连接失败次数

        /// <summary>
        /// Scratch buffers reused from one send to the next; only SendDataWebSocket, called from
        /// the send thread, touches them.
        /// </summary>
        private byte[] sendChannelIdbuffer;
        private byte[] sendMicIdbuffer;
        private byte[] sendSnBuffer;
        private byte[] sendBuffer;

        private MainForm mainForm = null;

        //保存在线的client连接
        private ConcurrentDictionary<String, WebSocketSender> onlineClientMap = new ConcurrentDictionary<string, WebSocketSender>();

        /// <summary>
        /// Arrays are sized channel count plus one, so channel ids 0 through the count index them
        /// directly; with 2 configured channels and isDoubleChannel the size is 5. Both worker
        /// threads start here and loop until their own exit conditions.
        /// </summary>
        public AudioDataSend(MainForm mainForm, Settings settings, bool isDoubleChannel)
        {
            this.mainForm = mainForm;
            mSettings = settings;
            int audioChannelSize = mSettings.mConfig.cur_device.channel_number;
            if (isDoubleChannel)
            {
                audioChannelSize *= 2;
            }
            idPackCount = new int[audioChannelSize + 1];
            testSaveAudios = new WavStream[audioChannelSize + 1];
            saveAudios = new WavStream[audioChannelSize + 1];
            // In non-test mode the data URL is seeded with the current time, so a failing sender
            // registered under that exact URL has its first failure logged only after 6 seconds.
            DateTime now = DateTime.Now;
            if (!mSettings.IsTest)
            {
                lastLogTimeMap.Add(mSettings.mDataUrl, now);
            }
            mAudioSendQueue = new ConcurrentQueue<AudioEventArgs>();
            mAudioSaveQueue = new ConcurrentQueue<AudioEventArgs>();
            ThreadPool.QueueUserWorkItem(SendDataThread);
            ThreadPool.QueueUserWorkItem(SaveDataThread);
        }

        /// <summary>
        /// Copies are taken before any check, so each queued item owns its bytes. The save copy is
        /// queued in every mode, even test or disconnected. The send copy is dropped in test mode,
        /// when isSendAudio is 1, after disconnection, or when the request mode is not websocket.
        /// </summary>
        public void HandleAudioData(AudioEventArgs e)
        {
            byte[] saveBuff = new byte[e.mData.Length];
            Array.Copy(e.mData, 0, saveBuff, 0, saveBuff.Length);
            mAudioSaveQueue.Enqueue(new AudioEventArgs(saveBuff, e.mChannelId, e.mMicId));
            byte[] sendBuffer = new byte[e.mData.Length];
            Array.Copy(e.mData, 0, sendBuffer, 0, sendBuffer.Length);

            if (mSettings.IsTest)
            {
                return;
            }

            if (mSettings.isSendAudio == 1)
            {
                return;
            }

            if (isDisconnected == true)
            {
                return;
            }

            if (mSettings.mRequestMode == "websocket")
            {
                //compress use speex
                if (mSettings.mAue.Contains("speex"))
                {
                    // Speex input is cut into 640-byte frames: a 1600-byte buffer yields two
                    // frames, and its last 320 bytes are not queued. If a frame fails to encode,
                    // it and the rest of the buffer are skipped, while earlier frames stay queued.
                    byte[] speexData = null;
                    for (int i = 0; i < sendBuffer.Length / 640; i++) //num = 640,frame_size = 320
                    {
                        byte[] temp = new byte[640];
                        Array.Copy(sendBuffer, i * 640, temp, 0, 640);
                        speexData = speexEncode(temp);
                        if (speexData == null)
                        {
                            return;
                        }
                        mAudioSendQueue.Enqueue(new AudioEventArgs(speexData, e.mChannelId, e.mMicId));
                    }
                }
                else
                    mAudioSendQueue.Enqueue(new AudioEventArgs(sendBuffer, e.mChannelId, e.mMicId));
            }
        }

        /// <summary>
        /// The sample rate is the second dash-separated part of mAue, so a value shaped like
        /// speex-16000 gives 16000. A missing or non-numeric part throws, which is logged and
        /// yields null.
        /// </summary>
        public byte[] speexEncode(byte[] data)
        {
            try
            {
                string[] aueParts = mSettings.mAue.Split(new char[] { '-' });
                int sampleRate = int.Parse(aueParts[1]);
                return SpeexTool.encode(data, sampleRate, 1);
            }
            catch (Exception e)
            {
                LogUtil.Error("speex encode error !", e);
            }
            return null;
        }

        /// <summary>
        /// Polls every millisecond while the queue is empty or no sender is connected. It returns
        /// once isDisconnected is set, leaving queued packets unsent. swCyclePackage only
        /// accumulates send time across a 500-packet window, and swOnePackage times each send to
        /// track the slowest one.
        /// </summary>
        private void SendDataThread(object param)
        {
            while (true)
            {
                if (isDisconnected == true)
                {
                    return;
                }
                if (mAudioSendQueue.IsEmpty || !checkisConnected())
                {
                    Thread.Sleep(1);
                    continue;
                }
                else
                {
                    if (mAudioSendQueue.TryDequeue(out AudioEventArgs data))
                    {
                        sendCount++;
                        sendTotalCount++;
                        swCyclePackage.Start();
                        swOnePackage.Restart();
                        int sendResult = SendDataWebSocket(data);
                        swOnePackage.Stop();
                        swCyclePackage.Stop();
                        double times = swOnePackage.Elapsed.TotalMilliseconds;
                        if (times > maxOnePackageSendTime)
                            maxOnePackageSendTime = times;
                        // A negative result from the sender counts as a lost packet; the packet is
                        // not retried.
                        if (sendResult < 0)
                        {
                            sendLostCount++;
                            sendTotalLostCount++;
                        }

                        // write running log   every time send  500 packages
                        if (sendCount >= 500)
                        {
                            // The backlog is sampled once here and used both for the log line and
                            // for the trim decision.
                            int tmpStayCount = mAudioSendQueue.Count;
                            string logText = string.Format("{0} -- 发送{1}个数据包用时{2}ms，丢失{3}个，当前滞留{4}个，单个数据包最长发送时间{5}ms",
                                DateTime.Now.ToString("HH:mm:ss"), sendCount, swCyclePackage.Elapsed.TotalMilliseconds, sendLostCount, tmpStayCount, maxOnePackageSendTime);
                            try
                            {
                                File.AppendAllLines(AppDomain.CurrentDomain.BaseDirectory + "/log/sendAudioData" + DateTime.Now.ToString("yyyyMMdd") + ".log", new List<string>() { logText });
                                Console.Out.WriteLine(logText);
                            }
                            catch { }


                            // Window counters are reset after logging, so each log line reports
                            // only the last 500 packets.
                            sendCount = 0;
                            sendLostCount = 0;
                            swCyclePackage.Reset(); // clean swCyclePackage
                            maxOnePackageSendTime = 0;

                            // if stay count is too big
                            if (tmpStayCount >= cacheTimeLength * 25)  // 25 = 16,000/640(num)
                            {
                                // Removing a tenth of the limit, 4500 of the oldest packets, drops
                                // 180 seconds of audio at the 25 packets per second the limit
                                // assumes. The loss rate is totalled over sent plus waiting
                                // packets.
                                int removeCount = (cacheTimeLength * 25) / 10;
                                for (int i = 0; i < removeCount; i++)
                                {
                                    mAudioSendQueue.TryDequeue(out data);
                                    sendTotalLostCount++;
                                }
                                logText = string.Format("{0} -- 滞留数据包个数过多，将会丢失部分数据，丢失率为{1}%", DateTime.Now.ToString("HH:mm:ss"), (sendTotalLostCount * 100.0) / (sendTotalCount + tmpStayCount));
                                try
                                {
                                    File.AppendAllLines(AppDomain.CurrentDomain.BaseDirectory + "/log/sendAudioData" + DateTime.Now.ToString("yyyyMMdd") + ".log", new List<string>() { logText });
                                    Console.Out.WriteLine(logText);
                                }
                                catch { }

                            }


                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one frame in the reused sendBuffer: 2-byte channel id, 2-byte mic id, an optional
        /// 4-byte sequence number, then the payload. BitConverter writes the ids, cut to short, in
        /// machine byte order. Array.Reverse flips the sequence number, which gives big-endian on a
        /// little-endian machine. For 640 bytes of audio with send_sn on, the frame is 648 bytes.
        /// </summary>
        private int SendDataWebSocket(AudioEventArgs e)
        {
            short channelId = (short)e.mChannelId;
            short micId = (short)e.mMicId;
            int byteSizeSn = 0;
            if (mSettings.mConfig.send_sn == true)
            {
                mSendSn++;
                sendSnBuffer = BitConverter.GetBytes(mSendSn);
                Array.Reverse(sendSnBuffer);
                // After UInt32.MaxValue is sent, the counter goes to 0 and the next increment
                // yields 1, so 0 is never sent.
                if (mSendSn == UInt32.MaxValue)
                {
                    mSendSn = 0;
                }
                byteSizeSn = sendSnBuffer.Length;
            }
            sendChannelIdbuffer = BitConverter.GetBytes(channelId);
            sendMicIdbuffer = BitConverter.GetBytes(micId);


            int byteSize = e.mData.Length + sendChannelIdbuffer.Length + sendMicIdbuffer.Length + byteSizeSn;
            // The array is reallocated only when the frame size changes, so frames of equal size
            // reuse it.
            if (sendBuffer == null || sendBuffer.Length != byteSize)
            {
                sendBuffer = new byte[byteSize];
            }

            Array.Copy(sendChannelIdbuffer, 0, sendBuffer, 0, sendChannelIdbuffer.Length);
            Array.Copy(sendMicIdbuffer, 0, sendBuffer, sendChannelIdbuffer.Length, sendMicIdbuffer.Length);

            if (mSettings.mConfig.send_sn == true)
            {
                Array.Copy(sendSnBuffer, 0, sendBuffer, (sendChannelIdbuffer.Length + sendMicIdbuffer.Length), sendSnBuffer.Length);
                Array.Copy(e.mData, 0, sendBuffer, (sendChannelIdbuffer.Length + sendMicIdbuffer.Length + sendSnBuffer.Length), e.mData.Length);
                LogUtil.Info("sned buffer sn=" + mSendSn);
            }
            else
            {
                Array.Copy(e.mData, 0, sendBuffer, (sendChannelIdbuffer.Length + sendMicIdbuffer.Length), e.mData.Length);
            }

            if (e.mChannelId < idPackCount.Length)
            {
                idPackCount[e.mChannelId]++;
            }

            return sendDataToWebSocket(sendBuffer);
        }

        /// <summary>
        /// Scans senders in map order. A connected sender sets the result to true and clears the
        /// failure count. The first unconnected sender gets a connect attempt and a wait of
        /// ws_connect_delay milliseconds, and the scan ends there with false. With no senders it
        /// returns false, so the send thread keeps polling.
        /// </summary>
        private bool checkisConnected()
        {
            int wsConnectDelay = mSettings.mConfig.ws_connect_delay;
            int failMaxConnectCount = mSettings.mConfig.ws_connect_fail_max_count;
            bool reult = false;

            foreach (WebSocketSender webSocketSender in onlineClientMap.Values)
            {
                //存在连接成功的则返回成功
                if (webSocketSender.isConnected())
                {
                    reult = true;
                    failConnectCount = 0;//重置失败次数
                }
                else
                {

                    //尝试向UploadService发起链接
                    webSocketSender.connect();
                    //等待一会再查看链接状态
                    Thread.Sleep(wsConnectDelay);

                    //连接失败了
                    if (!webSocketSender.isConnected())
                    {

                        //控制连接失败的日志样式
                        DateTime lastLogTime = DateTime.Now;
                        String urlTemp = webSocketSender.url;
                        // TryGetValue sets lastLogTime to DateTime.MinValue when the URL is
                        // absent, so an unseen URL logs its first failure at once.
                        lastLogTimeMap.TryGetValue(urlTemp, out lastLogTime);

                        bool isLog = false;
                        // failConnectCount rises at most once per 6-second window. With a max of
                        // 3, the stop comes on the fourth logged failure, more than 18 seconds
                        // after the first.
                        isLog = (DateTime.Now - lastLogTime).TotalSeconds > 6;
                        if (isLog)
                        {

                            // The give-up path runs only when at most one sender is registered.
                            // With isSave 0 the whole recording exits; otherwise isDisconnected
                            // ends sending and starts the save-time limit that SaveDataThread
                            // checks.
                            if (failConnectCount >= failMaxConnectCount && onlineClientMap.Count <= 1)
                            {

                                mainForm.onDisconnected();

                                if (mSettings.isSave == 0)
                                {
                                    //停止发送数据
                                    LogUtil.Error(mSettings.mDataUrl + "连接失败次数超过" + failMaxConnectCount + "次，自动停止发送录音，并停止录音！");
                                    //停止采集数据
                                    mainForm.exit();
                                }
                                else
                                {
                                    LogUtil.Info(mSettings.mDataUrl + "连接失败次数超过" + failMaxConnectCount + "次，与业务端断开连接！" + "继续录音，只保存音频！将继续录音 " + mSettings.saveMaxDuration
                                        + " 分钟后停止！");
                                    isDisconnected = true;
                                    //保存断开连接的时间
                                    disconectedTime = GetTimestamp();
                                }

                                return false;
                            }

                            lastLogTime = DateTime.Now;
                            lastLogTimeMap[urlTemp] = lastLogTime;
                            failConnectCount++;
                            LogUtil.Error(mSettings.mDataUrl + "连接失败！" + "（" + failConnectCount + "次）");
                        }

                    }

                    return false;
                }
            }

            return reult;
        }


        /// <summary>
        /// 连接直播服务
        /// </summary>
        public void addClinetConnect(StartEvent startEvent)
        {
            // Only registers the sender; no connection is made until checkisConnected finds it
            // unconnected on the send thread.
            connectWebsocket(startEvent);
        }

        //连接新的直播服务
        private void connectWebsocket(StartEvent startEvent)
        {
            //连接已经存在，不需要重新连接
            if (onlineClientMap.ContainsKey(startEvent.url))
            {
                LogUtil.Info(startEvent.url + "连接已经存在！");
                return;
            }
            string url = "";
            if (startEvent.url.StartsWith("ws:") || startEvent.url.StartsWith("wss:"))
            {
                url = startEvent.url;
            }
            else
            {
                url = "ws://" + startEvent.url;
            }
            WebSocketSender webSocketSender = new WebSocketSender(url);

            // The headers are set on the sender before it connects; send-sn mirrors the setting
            // that decides whether SendDataWebSocket inserts the 4-byte sequence number.
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("Client-Tag", startEvent.clientTag);
            headers.Add("send-sn", mSettings.mConfig.send_sn.ToString());
            headers.Add("Aue", (startEvent.aue));
            headers.Add("audio-Tag", startEvent.audioTag);
            webSocketSender.ExtendHeaderItems = headers;
            //log header info
            StringBuilder headerInfoLog = new StringBuilder();
            foreach (KeyValuePair<string, string> keyValuePair in headers)
            {
                headerInfoLog.Append(keyValuePair.Key + "=" + keyValuePair.Value).Append(",");
            }

            LogUtil.Info("创建音频发生ws链接：url:" + url);
            LogUtil.Info("headers：" + headerInfoLog.ToString());

            // If another caller added the same URL first, TryAdd returns false and leaves the
            // existing sender in place.
            onlineClientMap.TryAdd(startEvent.url, webSocketSender);
        }


        //发送数据
        private int sendDataToWebSocket(byte[] buffer)
        {
            // Sends the same frame to each registered sender in turn. The value returned is the
            // last sender's result, or 0 when none is registered.
            int sendResult = 0;

            foreach (WebSocketSender webSocketSender in onlineClientMap.Values)
            {
                sendResult = webSocketSender.send(buffer, 0, 0);
            }
            return sendResult;
        }


        public int sendTextToWebSocket(string text)
        {
            // Same fan-out as sendDataToWebSocket, for text messages.
            int sendResult = 0;

            foreach (WebSocketSender webSocketSender in onlineClientMap.Values)
            {
                sendResult = webSocketSender.send(text);
            }
            return sendResult;
        }


        /// <summary>
        /// 移除一个直播连接
        /// </summary>
        public void removeClientConnect(string wsUrl)
        {
            // Closes the sender before removing it; an unknown URL does nothing.
            WebSocketSender webSocketSender = null;
            onlineClientMap.TryGetValue(wsUrl, out webSocketSender);
            if (webSocketSender != null)
            {
                webSocketSender.close();
                onlineClientMap.TryRemove(wsUrl, out webSocketSender);
            }
        }

        /// <summary>
        /// 关闭所有连接
        /// </summary>
        public void CloseConnect()
        {
            // Closes the senders and empties the map; any exception is logged, not thrown.
            try
            {
                foreach (WebSocketSender webSocketSender in onlineClientMap.Values)
                {
                    webSocketSender.close();
                }
                onlineClientMap.Clear();
            }
            catch(Exception e)
            {
                LogUtil.Error("CloseConnect Error !", e);
            }
           
        }

        /// <summary>
        /// Checks the disconnect time limit on every pass, even with an empty queue. It exits
        /// through mainForm.exit once disconnected for saveMaxDuration minutes; for example, 30
        /// minutes gives 1800000 ms.
        /// </summary>
        private void SaveDataThread(object param)
        {
            AudioEventArgs data;
            DirectoryInfo directory = null;
            while (true)
            {
                if (isDisconnected == true)//业务端断网的情况下
                {
                    long currentTime = GetTimestamp();
                    long disTime = currentTime - disconectedTime;//计算业务端断网的时长
                    long maxDisTime = mSettings.saveMaxDuration * 60 * 1000;//获取配置的业务端断网录音最大时长的毫秒数

                    //如果时长大于配置的最大断网时长，则停止录音
                    if (disTime >= maxDisTime)
                    {
                        LogUtil.Info("与业务端断开后继续保存的时长大于 " + mSettings.saveMaxDuration + " 分钟，停止保存，退出录音");
                        //终止保存数据的线程，停止片上录音
                        mainForm.exit();
                        return;
                    }
                }
                if (mAudioSaveQueue.IsEmpty)
                {
                    Thread.Sleep(1);
                    continue;
                }
                else if (mAudioSaveQueue.TryDequeue(out data))
                {
                    // 保存PCM可以用Audition进行分析
                    if (mSettings.mConfig.save_pcm && data.mChannelId < testSaveAudios.Length)
                    {
                        String testName = AppDomain.CurrentDomain.BaseDirectory + "/log/record_" + data.mChannelId + "_" + (DateTime.Now.ToString("HHmmss")) + ".pcm";
                        if (testSaveAudios[data.mChannelId] == null)
                        {
                            testSaveAudios[data.mChannelId] = new WavStream(testName, true);
                        }
                        testSaveAudios[data.mChannelId].Write(data.mData, data.mData.Length);
                    }
                    // When saving is off, dequeued buffers are dropped after the debug copy, so
                    // the queue still drains.
                    if (mSettings.isSave == 0)
                    {
                        continue;
                    }
                    //保存音频
                    //保存路径 已经切换到  用于业务方调用保存音频的接口URL 中的参数
                    if (!Directory.Exists(Path.GetDirectoryName(mSettings.mConfig.savePath)))
                    {
                        directory = Directory.CreateDirectory(Path.GetDirectoryName(mSettings.mConfig.savePath));
                        if (directory == null)
                        {
                            LogUtil.Error("音频保存目录创建失败！");
                        }
                    }
                    else
                    {
                        directory = new DirectoryInfo(mSettings.mConfig.savePath);
                    }

                    // Without a directory the save thread returns, so nothing more is saved and
                    // the disconnect time check stops too.
                    if (directory == null)
                    {
                        LogUtil.Error("音频保存 directory = null");
                        return;
                    }

                    string suffix;
                    // Channel 0 writes clientTag.pcm and other channels write clientTag_N.pcm,
                    // such as clientTag_2.pcm for channel 2.
                    if (data.mChannelId == 0)
                        suffix = "";
                    else
                        suffix = ("_" + data.mChannelId);

                    String filePath = directory.FullName + "/" + mSettings.mClientTag + suffix + ".pcm";

                    if (saveAudios[data.mChannelId] == null)
                    {
                        // The writer is opened once per channel, in append mode when isAppend is
                        // 1, and reused afterwards.
                        saveAudios[data.mChannelId] = new WavStream(filePath, mSettings.isAppend == 1);
                    }
                    saveAudios[data.mChannelId].Write(data.mData, data.mData.Length);
                }
            }
        }

        /// <summary>  
        /// 获取当前时间戳  
        /// </summary>  
        public long GetTimestamp()
        {
            // Milliseconds since the Unix epoch, taken in UTC.
            TimeSpan ts = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1);
            return (long)ts.TotalMilliseconds;
        }

    }
}
