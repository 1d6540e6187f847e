/*
 * Runs a TCP listener on a given address and port and accepts clients through a chain of
 * asynchronous accepts. Each client's bytes are read on its accept callback thread, and
 * ClientCallBack is raised with every chunk and the client's endpoint. connect starts a
 * short-lived thread that binds the socket and begins the first accept. Each accept callback
 * queues the next accept before entering its receive loop. _mConnect and _client follow the most
 * recent client event, and Dispose closes the sockets to end pending accepts and reads.
 */
using System;
using System.Linq;
using com.milefen.dorvatro.record.util.buffer;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// 服务器tcp，接收客户端连接
    /// </summary>
    public class TcpSender
    {
        private Thread _myThread;
        private Socket _newsock;
        private Socket _server;
        private Socket _client;

        private readonly IPAddress _address;
        private  IPEndPoint _localEp;
        private readonly int _listeningPort;
        private bool _mConnect;

        private QueueBufferHandler _queueBufferHandler;
        private readonly int _bufferSize;

        //接收客户端数据
        public event EventHandler<ReceiveDataArgs> ClientCallBack;

        public TcpSender(string ip, int port)
        {
            _listeningPort = port;
            // A malformed ip makes IPAddress.Parse throw out of the constructor.
            _address = IPAddress.Parse(ip);
            _bufferSize = 3;
            _localEp = new IPEndPoint(_address, _listeningPort);

            // 3 * 60 * 1000 / 40 gives a capacity of 4500 for the queue handler.
            int maxSize = (_bufferSize * 60 * 1000) / 40;
            _queueBufferHandler = new QueueBufferHandler(maxSize);
            _queueBufferHandler.QueueCallBack += QueueBufferHandler_QueueCallBack;
        }
        //队列回调
        private void QueueBufferHandler_QueueCallBack(object sender, BufferDequeueArgs e)
        {
        }
        /// <summary>
        /// 连接
        /// </summary>
        public void connect()
        {
            // _server is set only after a first client has been accepted, so reconnecting before
            // then skips close.
            if (_server != null)
                close();
            var ts = new ThreadStart(Listen);
            _myThread = new Thread(ts);
            _myThread.Start();
            LogUtil.log.Debug("TcpSender open ok waiting connected...");
        }

        /// <summary>
        /// Sets up the _server
        /// </summary>
        private void Listen()
        {
            _newsock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);//局域网通信
            //允许绑定处于使用中的地址。
            _newsock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            try
            {
                _newsock.Bind(_localEp);
                // The backlog of 1 limits how many connections may wait to be accepted, not how
                // many are served, because every accepted client gets its own loop.
                _newsock.Listen(1);  //1 client
                // The listening thread ends once BeginAccept is queued; accepting then continues
                // on I/O completion threads.
                _newsock.BeginAccept(OnConnectRequest, _newsock);
            }
            catch (Exception ee)
            {
                // A bind failure, such as the port already being in use, is logged and listening
                // is not retried.
                LogUtil.log.Debug("TcpSender open Listen err: " + ee.Message);
                return;

            }
          
        }
        private void OnConnectRequest(IAsyncResult ar)
        {
            // Runs on an I/O thread once per accepted client; each client is served through its own
            // socket, and _client holds the latest one.
            _server = (Socket)ar.AsyncState;
            Socket client;
            try
            {
                client = _server.EndAccept(ar);
            }
            catch (Exception ee)
            {
                // Dispose closed the listener while an accept was pending.
                LogUtil.log.Debug("TcpSender accept err: " + ee.Message);
                return;
            }
            // A newer client replaces the older one in _client, while the older client's loop
            // keeps running.
            _client = client;
            _mConnect = true;
            LogUtil.log.Debug(client.RemoteEndPoint + " connect ok! ");
            String strRes = "connect_ok";
            // The 10-byte UTF-8 form of "connect_ok" also serves as the buffer each Receive fills,
            // so a single read returns at most 10 bytes.
            byte[] data = Encoding.UTF8.GetBytes(strRes);
            // Queuing the next accept before the blocking loop lets further clients connect while
            // this one is served.
            _server.BeginAccept(OnConnectRequest, _server);  //继续接收连接
            string strEP = client.RemoteEndPoint.ToString();


            //开启一个死循环，用于接收数据
            while (true)
            {
                try
                {
                    if (!client.Connected)
                    {
                        // Any one client disconnecting clears _mConnect, even if another accepted
                        // client is still connected.
                        _mConnect = false;
                        LogUtil.log.Debug(strEP + " disconnect ");
                        break;
                    }

                    // A return of 0 means the peer closed, which ends the loop like "stop".
                    int recv = client.Receive(data);//连接为空时此函数会阻塞，直到接收到数据为止，返回字节数
                    if (recv == 0)
                    {
                        _mConnect = false;
                        LogUtil.log.Debug(strEP + " disconnect ");
                        break;
                    }

                    //将收到的数据转化为string类型
                    string stringData = Encoding.UTF8.GetString(data, 0, recv);
                    //触发收到数据的回调函数
                    if (ClientCallBack != null)
                        ClientCallBack(this, new ReceiveDataArgs(data.Take(recv).ToArray(), strEP));
                    //如果收到客户端dis关闭的消息则服务器停止接收数据
                    if (stringData == "stop")
                    {
                        _mConnect = false;
                        LogUtil.log.Debug(strEP + " disconnect ");
                        break;
                    }
                }
                catch (Exception ee)
                {
                    // Closing the client socket in Dispose makes the blocked Receive throw, which
                    // ends the loop here.
                    LogUtil.log.Debug(" OnConnectRequest err: " + ee.Message);
                    break;

                }
              
            }
        }

        public bool isConnected()
        {
            return _mConnect;
        }

        public void send(int mid, byte[] buffer, int lenght)
        {
            if (_queueBufferHandler == null)
            {
                _queueBufferHandler = new QueueBufferHandler(50);
            }
        }
        //server下的SendBroadMsg
        private int SendBroadMsg(byte[] data)
        {
            if (_client == null)
                return 0;

            try
            {
                if (_client.Connected)
                {
                    return _client.SendTo(data, _client.RemoteEndPoint);
                }
                return 0;
            }
            catch (Exception ee)
            {
                LogUtil.log.Debug("SendBroadMsg byte[] err:" + ee.Message);
                return 0;
            }
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public void close()
        {
            // close ends the thread's work but leaves the sockets open; Dispose is the method that
            // closes them.
            _myThread.Interrupt();
            _myThread.Abort();
            _mConnect = false;
        }

        public void Dispose()
        {
            if (_newsock != null)
            {
                _newsock.Close();
                _newsock = null;
            }

            if (_server != null)
            {
                _server.Close();
                _server = null;
            }
            // Closing the current client ends its receive loop. Earlier clients, held only by
            // their own loops, are not closed here.
            if (_client != null)
            {
                _client.Close();
                _client = null;
            }
            if (_myThread != null)
            {
                _myThread.Interrupt();
                _myThread.Abort();
                _myThread = null;
            }
            _mConnect = false;
        }
    }

}
