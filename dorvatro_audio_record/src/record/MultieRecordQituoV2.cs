/*
 * Records from a device that connects in over TCP. A pool thread listens on the com_port port, and
 * each accepted connection replaces and closes the previous one. A per-connection thread sends
 * START_CMD, then passes every received chunk to the base class under index 0 until recording
 * stops, the device closes the connection, or an error occurs. DoStop sends STOP_CMD to the
 * current connection, and DoDispose closes both sockets, which ends the blocking Accept.
 */
using com.milefen.dorvatro.record;
using com.milefen.dorvatro.util;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace com.milefen.dorvatro.record
{

    /// <summary>
    /// 启拓v2
    /// </summary>
    public class MultieRecordQituoV2 : MultieRecordBase
    {
        /// <summary>
        /// 定义起动命令
        /// </summary>
        private static string START_CMD = "*#04SA11\r\n";
        /// <summary>
        /// 定义停止命令
        /// </summary>
        private static string STOP_CMD = "*#04SP12\r\n";

        /// <summary>
        /// tcp缓存大小
        /// </summary>
        private static int TCP_BUFFER_SIZE = 16000;

        /// <summary>
        /// 服务器端sock
        /// </summary>
        private Socket mServerSock;
        /// <summary>
        /// 客户端Sock
        /// </summary>
        private Socket mClientSock;
        private int mPort;

        /// <summary>
        /// The second base argument is channel_number / 4 by integer division: 8 gives 2 and 6
        /// gives 1.
        /// </summary>
        public MultieRecordQituoV2(Settings settings) : base(settings.mConfig.cur_device.channel_number, settings.mConfig.cur_device.channel_number / 4, 0)
        {
            mAllChannelNoDataFill = true;
            // int.Parse throws on a non-numeric com_port, so construction fails.
            mPort = int.Parse(settings.mConfig.cur_device.com_port);
        }

        protected override int DoStart(int channelNum, string driverName)
        {
            // 准备数据
            for (int i = 0; i < mAudioBuff.Length; i++)
            {
                mAudioBuff[i] = new AudioBufferQituoV2(i);
            }

            // 启动一个新线程监听
            ThreadPool.QueueUserWorkItem(new WaitCallback(listenThread), mPort);
            return 0;
        }

        /// <summary>
        /// 停止采集
        /// </summary>
        /// <returns></returns>
        protected override int DoStop()
        {
            // With no device connected there is nothing to stop. A send failure is only logged,
            // and the result is always 0.
            if (mClientSock == null)
                return 0;
            byte[] buff = Encoding.Default.GetBytes(STOP_CMD);
            try
            {
                if(mClientSock.Connected)
                    mClientSock.Send(buff);
            }
            catch (Exception ex)
            {
                LogUtil.Error("send stop cmd error", ex);
            }
                
            return 0;
        }

        protected override void DoDispose()
        {
            try
            {
                // Closing the server socket makes the blocking Accept throw, which ends
                // listenThread through its catch.
                closeSock(ref mServerSock);
                closeSock(ref mClientSock);
            }
            catch
            {

            }
        }        

        private void listenThread(object param)
        {
            try
            {
                mServerSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // 允许地点复用
                mServerSock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, (int)param);
                mServerSock.Bind(endPoint);
                LogUtil.Info("Bind port ok：" + param);
                // Backlog of one pending connection.
                mServerSock.Listen(1);


                // Loops until Accept fails, which happens when DoDispose closes the server socket.
                while (true)
                {
                    LogUtil.Info("start accept");
                    Socket cSock = mServerSock.Accept();
                    LogUtil.Info("accept new: " + cSock.RemoteEndPoint);
                    // Any earlier connection is closed before the new one becomes current, so
                    // DoStop targets the newest device. The old receive thread then fails in its
                    // blocked Receive and exits.
                    closeSock(ref mClientSock);
                    mClientSock = cSock;
                    // 启动线程读取数据 异步
                    ThreadPool.QueueUserWorkItem(new WaitCallback(receiveThread), cSock);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("listenThread error", ex);
            }

        }

        /// <summary>
        /// 数据接收线程
        /// </summary>
        /// <param name="param"></param>
        public void receiveThread(object param)
        {
            Socket cSock = (Socket)param;
            byte[] buffer = new byte[TCP_BUFFER_SIZE];

            //发送起动命令
            byte[] byteArray = Encoding.Default.GetBytes(START_CMD);
            try
            {
                // The device gets START_CMD before any read. If the send fails, the connection is
                // closed and the thread ends.
                cSock.Send(byteArray);
            }
            catch (Exception ex)
            {
                LogUtil.Error("send start cmd error,while close", ex);
                closeSock(ref cSock);
                return;
            }

            // Checked only between reads, so a thread blocked in Receive notices that recording
            // stopped only after its next chunk or error.
            while (isRecording())
            {
                try
                {
                    // 数组清空
                    Array.Clear(buffer, 0, buffer.Length);
                    // 阻塞等待读取,内部sock有数据
                    int receiveNumber = cSock.Receive(buffer);

                    // Receive returning 0 means the peer closed the connection gracefully.
                    if (receiveNumber > 0)
                    {
                        Append(buffer, receiveNumber, 0);
                    }
                    else
                    {
                        // 设备已关闭连接
                        closeSock(ref cSock);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Error("receiveThread error,whill close", ex);
                    closeSock(ref cSock);
                    return;
                }
            }
        }

        /// <summary>
        /// 关闭socket
        /// </summary>
        /// <param name="sock"></param>
        private void closeSock(ref Socket sock)
        {
            // Closes the socket and nulls the caller's variable. When called with a local copy,
            // mClientSock itself keeps its reference.
            if (sock != null)
            {
                try
                {
                    sock.Close();
                }
                catch (Exception ex)
                {
                    LogUtil.Error("Close error", ex);
                }
                sock = null;
            }
        }

    }
}
