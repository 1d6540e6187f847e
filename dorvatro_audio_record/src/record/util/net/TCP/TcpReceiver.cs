/*
 * Connects to one TCP server, then reads from it on a thread-pool thread and raises
 * ReceiverCallBack with each chunk and the server's ip string. SendMsg does nothing until Connect
 * has created the socket, and Stop closes the socket, which ends the read loop. Because TCP is a
 * byte stream, the chunks follow read boundaries, not the sender's message boundaries.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace com.milefen.dorvatro.record.util.net.TCP
{
    internal class TcpReceiver
    {
        //构造
        public TcpReceiver(string ip, int port, int buffersize = 1024)
        {
            _ip = ip;
            _port = port;
            _bufferSize = buffersize;
        }

        private Socket _newclient;
        private string _ip;
        private int _port;
        private int _bufferSize = 1024;

        //连接
        public bool Connect()
        {
            // IPAddress.Parse runs outside the try, so a malformed ip throws to the caller; only a
            // SocketException from the connect itself becomes false.
            _newclient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint ie = new IPEndPoint(IPAddress.Parse(_ip), _port);    //服务器的IP和端口
            try
            {
                _newclient.Connect(ie);     //连接到服务器
                ThreadPool.QueueUserWorkItem(new WaitCallback(state => ReceiveMsg()), null);    //连接成功后，开始循环接受信息
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes effect on the next read, because the loop reads _bufferSize on every pass.
        /// </summary>
        public void SetBufferSize(int size)
        {
            _bufferSize = size;
        }
        //发送消息
        public void SendMsg(byte[] data)
        {
            if (_newclient == null)
                return;

            // Blocking send on the caller's thread; a socket error here throws to the caller.
            _newclient.Send(data);      //发送数据
        }

        public event EventHandler<ReceiveDataArgs> ReceiverCallBack;

        //接收消息的方法（注意，这个方法不是主线程调用的）
        private void ReceiveMsg()
        {
            while (true)
            {
                // A fresh buffer is allocated each pass because the array is handed to the event,
                // cut to the rec bytes received.
                byte[] buffer = new byte[_bufferSize];
                try
                {
                    int rec = _newclient.Receive(buffer);
                    // A return of 0 means the peer has closed, which ends the loop.
                    if (rec <= 0)
                    {
                        break;
                    }
                    Array.Resize(ref buffer, rec);
                    // An exception from a handler falls into the catch below and is swallowed, so
                    // one failing handler does not end the loop.
                    if (ReceiverCallBack != null)
                        ReceiverCallBack(this, new ReceiveDataArgs(buffer, _ip));
                }
                catch (Exception e)
                {
                    // Stop closed the socket or the connection dropped.
                    if (e is SocketException || e is ObjectDisposedException) break;
                }
            }
        }

        public void Stop()
        {
            if (_newclient != null) _newclient.Close();
        }

        private delegate void MyInvoke(string str);   //定义委托
    }

    /// <summary>
    /// Carries the received bytes, already cut to the count read, and the server ip given to the
    /// receiver.
    /// </summary>
    public class ReceiveDataArgs : EventArgs
    {
        public ReceiveDataArgs(byte[] data, string ip)
        {
            this.mData = data;
            mIp = ip;
        }

        public byte[] mData { get; set; }

        public string mIp { get; set; }

    }
}
