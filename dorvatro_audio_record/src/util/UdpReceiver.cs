/*
 * Listens for UDP datagrams on a local port in a thread-pool loop and raises ListenCallback with
 * each payload and the sender's address. send replies through the same socket to the configured
 * server. start must run before send, because the socket is created inside the listening loop.
 * stop clears the listening flag and closes the socket, which ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace com.milefen.dorvatro.util
{
    /// <summary>
    ///  udp协议监听，事件回调接口 ListenCallback        
    /// </summary>
    public class UdpReceiver
    {
        /// <summary>
        /// Zero lets the system choose the local port.
        /// </summary>
        private int mLocalPort;  // 本地监听端口
        private string _serverIp;
        private int _serverPort;
        /// <summary>
        /// Read by the listening loop on a pool thread, and cleared by stop or when the loop exits.
        /// </summary>
        private bool mListening; //是否监听
        private UdpClient mUpd;

        //接收数据回调
        public event EventHandler<ReceiveDataArgs> ListenCallback;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="serverIp">ip地址</param>
        /// <param name="serverPort">端口号</param>
        /// <param name="localPort">本地端口</param>
        public UdpReceiver(string serverIp, int serverPort, int localPort=0)
        {
            this._serverIp = serverIp;
            this._serverPort = serverPort;
            this.mLocalPort = localPort;
        }

        /// <summary>
        /// 开启监听
        /// </summary>
        public void start()
        {
            mListening = true;
            ThreadPool.QueueUserWorkItem((state) => Listening());
        }
        /// <summary>
        /// 开始监听
        /// </summary>
        private void Listening()
        {
            try
            {
                // UdpClient(int port): 使用指定的本地端口号初始化 System.Net.Sockets.UdpClient 类的新实例。
                mUpd = new UdpClient(mLocalPort);
 
                // The server address is parsed even when the port is 0, so an unparsable IP ends
                // listening here through the outer catch.
                IPEndPoint client = new IPEndPoint(IPAddress.Parse(_serverIp),_serverPort);
                if (_serverPort == 0)
                {
                    // With port 0 the endpoint starts as any address. In either case, Receive
                    // overwrites it with the real sender of each datagram.
                    client = new IPEndPoint(IPAddress.Any, 0);
                }
                while (mListening)
                {
                    try
                    {
                        //no data available yet
                        if (mUpd.Available <= 0)
                        {
                            // Receive is called only when Available reports data, so it does not
                            // block. With the 1 ms sleep, a cleared flag is noticed within a few
                            // milliseconds.
                            Thread.Sleep(1);
                            continue;
                        }
                        //receive data
                        byte[] data = mUpd.Receive(ref client);
                        if (data == null || data.Length == 0)
                        {
                            Thread.Sleep(1);
                            continue;
                        }
                        if (ListenCallback != null)
                        {
                            // The handler runs on the pool thread, so a slow handler delays the
                            // next receive.
                            ListenCallback(this, new ReceiveDataArgs(data, client.Address.ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors caused by stop closing the socket are not logged, because the
                        // flag is already false by then.
                        if (mListening)
                        {
                            LogUtil.log.Debug(ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.log.Debug(ex.ToString());
                if (mUpd != null) mUpd.Close();
            }
            finally
            {
                mListening = false;
            }
        }

        //发送数据
        public int send(byte[] data)
        {
            try
            {
                // The client is not connected to a remote host, so this Send names the server;
                // errors are logged and -1 returned.
                return mUpd.Send(data, data.Length, _serverIp, _serverPort);
            }
            catch (Exception ex)
            {
                LogUtil.log.Debug(ex.ToString());
            }
            return -1;
        }

        public void stop()
        {
            // The flag is cleared before closing, so the loop treats the resulting socket error as
            // a normal shutdown.
            mListening = false;
            try
            {
                if (mUpd != null)
                {
                    mUpd.Close();
                }
            }
            catch (Exception ex)
            {
                LogUtil.log.Debug(ex.ToString());
            }
        }
    }
}
