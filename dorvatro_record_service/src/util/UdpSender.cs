/*
 * Sends datagrams to one fixed host and port through a UdpClient. connect must run before send,
 * and a failed send reconnects and returns -1. sendToUdp wraps a whole connect, send and close
 * cycle for a single message.
 */
using System.Net.Sockets;
using System.Text;
using System;

namespace com.milefen.dorvatro.util
{
    class UdpSender
    {
        private UdpClient mUdpClint;
        private bool mConnect;
        private string mHost;
        private int mPort;
        public UdpSender(string ip,int port)
        {
            mHost = ip;
            mPort = port;
        }
        public int getPort()
        {
            return mPort;
        }
        public string getHost()
        {
            return mHost;
        }

        public void connect()
        { 
            // Reconnecting closes the previous client first.
            if (null != mUdpClint)
            {
                close();
            }

            mUdpClint = new UdpClient();
            try
            {
                // For UDP, Connect only fixes the default destination; no packet is exchanged, so
                // success does not show that a listener exists.
                mUdpClint.Connect(mHost, mPort);
                mConnect = true;
            }
            catch(Exception e)
            {
                LogUtil.log.Debug(e.ToString());
                mConnect = false;
            }
            
        }

        public int send(byte[] data,int length)
        {
            int ret = 0;
            try {
                // Returns the number of bytes sent. Without a prior connect the client is null and
                // the call throws; the catch then connects and returns -1, and that datagram is
                // not resent.
                ret = mUdpClint.Send(data, length);
            }
            catch(Exception e)
            {
                connect();
                ret = -1;
                LogUtil.log.Debug("UdpSender send " + e.ToString());
            }
            return ret;
        }

        public bool isConnected()
        {
            return mConnect;
        }

        public void close()
        {
            try {
                if (null != mUdpClint)
                {
                    mUdpClint.Close();
                    mUdpClint = null;
                }
            }
            catch(Exception e)
            {
                LogUtil.log.Debug("UdpSender close " + e.ToString());
            }
            mConnect = false;
        }

        public static void sendToUdp(string ip,int port, string strRes)
        {
            try {
                // A port of zero or below is skipped silently.
                if(port <= 0)
                {
                    return;
                }

                
                byte[] result = Encoding.Default.GetBytes(strRes);
                // Each call opens and closes its own socket.
                UdpSender sender = new UdpSender(ip,port);
                sender.connect();
                sender.send(result, result.Length);
                sender.close();
                result = null;
            }
            catch(Exception e)
            {
                LogUtil.Error("sendToUdp " + ip + " " + port + " " + strRes + " error!", e);
            }
        }
    }
}
