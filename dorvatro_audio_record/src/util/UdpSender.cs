/*
 * Sends UDP datagrams to one fixed host and port through a connected UdpClient, which the
 * constructor sets up. Connect can be called again to replace the client, and Close releases it.
 * IsConnected reports only whether the last Connect call succeeded.
 */
using System;
using System.Net.Sockets;

namespace com.milefen.dorvatro.util
{
    class UdpSender
    {


        private bool mConnect;
        private String mHost;
        private int mPort;
        private UdpClient mUdpClint = null;

        public UdpSender(string ip, int port)
        {

            mHost = ip;
            mPort = port;
            Connect();
        }

        public void Connect()
        {
            if (mUdpClint != null)
            {
                Close();
            }

            mUdpClint = new UdpClient();
            try
            {
                // Connecting a UDP client only fixes the default destination, so success does not
                // show that anything is listening at the other end.
                mUdpClint.Connect(mHost, mPort);
                mConnect = true;
                LogUtil.log.Debug("UdpSender connect " + mHost + ":" + mPort);
            }
            catch (Exception ex)
            {
                LogUtil.log.Debug(ex.ToString());
                mConnect = false;
            }

        }

        public bool IsConnected()
        {
            return mConnect;
        }

        public void Close()
        {
            try
            {
                if (mUdpClint != null)
                {
                    mUdpClint.Close();
                    mUdpClint = null;
                }
            }
            catch (Exception ex)
            {

                LogUtil.log.Debug("UdpSender close " + ex);
            }
            // The flag is cleared even when Close throws.
            mConnect = false;
        }

        public int Send(byte[] data)
        {
            int send_length = 0;

            try
            {
                // Success returns the number of bytes sent. After Close the client is null, so
                // this call throws and -1 is returned.
                send_length = mUdpClint.Send(data, data.Length);
            }
            catch (Exception ex)
            {
                send_length = -1;
                LogUtil.log.Debug("UdpSender send " + ex);
            }

            return send_length;
        }
    }
}
