/*
 * Records from networked hosts that each send fixed 294-byte UDP packets, one host per pair of
 * channels. DoStart creates an AudioBufferTendzoneV2 and a bound UDP socket per buffer, with host
 * i on com_port + i. Each socket gets a pool thread that, while recording, passes correctly sized
 * packets to the base class with its host index. DoDispose closes the sockets.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using com.milefen.dorvatro.util;
using com.milefen.dorvatro.record;
using System.Threading;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// 腾决Udp形式，基于v1 2020-4-25.
    /// </summary>
    public class MultieRecordTendzone : MultieRecordBase
    {
        /// <summary>
        /// 定义包长度
        /// </summary>
        public static int PKG_LEN = (294);
        public static int UDP_BUFFER_SIZE = 16000;

        /// <summary>
        /// 接收sock
        /// </summary>
        Socket[] mRecvSocks;
        int mBasePort;
        /// <summary>
        /// 异常次数
        /// </summary>
        int mErrorTimes = 0;

        /// <summary>
        /// Two channels per host by integer division: 8 channels gives 4 hosts on ports com_port to
        /// com_port + 3, and an odd count such as 7 gives 3.
        /// </summary>
        public MultieRecordTendzone(Settings settings) : base(settings.mConfig.cur_device.channel_number, settings.mConfig.cur_device.channel_number / 2, 0)
        {
            int numHost = (settings.mConfig.cur_device.channel_number / 2);
            // int.Parse throws on a non-numeric com_port, so construction fails.
            mBasePort = int.Parse(settings.mConfig.cur_device.com_port);
            LogUtil.Info("create host num:" + numHost);
        }

        protected override int DoStart(int channelNum, string driverName)
        {
            for (int i = 0; i < mAudioBuff.Length; i++)
            {
                mAudioBuff[i] = new com.milefen.dorvatro.record.record.data.AudioBufferTendzoneV2(i);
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
                int port = mBasePort + index;
                // A bind failure is logged and that host gets no receive thread.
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
        /// Only datagrams of exactly PKG_LEN bytes reach Append; others are counted by outInfoLog
        /// and skipped. Receive errors are logged and the loop retries until the base class stops
        /// reporting recording.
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
                    if (len != PKG_LEN)
                    {
                        outInfoLog("Receive error size " + len);
                        continue;
                    }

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
            // Logs one message in every 1001 calls: once the counter passes 1000, that call's text
            // is logged and the count restarts at 0.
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
            // Sockets are closed one by one so a failure on one does not stop the rest. Closing
            // also interrupts a thread blocked in ReceiveFrom.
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
}
