/*
 * Receives UDP datagrams on one port from a thread-pool worker and raises ListenCallback with each
 * datagram's bytes and sender IP. start sets the listening flag and queues the worker, which binds
 * the socket and polls it; stop clears the flag and closes the socket. The worker keeps going only
 * while its own socket is still the one stored in mUpd, so a newer start retires an older loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace com.milefen.dorvatro.util
{
    public class UdpReceiver
    {
        public event EventHandler<UdpEventAgrs> ListenCallback;

        private int mPort;
        private bool mListening = false;

        private  UdpClient mUpd;

        public UdpReceiver(int port)
        {
            mPort = port;
        }
        public void start()
        {
            mListening = true;
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object state)
            {
                Listening();
            }));
        }
   
        private  void Listening()
        {
            UdpClient udp = null;
            try
            {
                // The socket is bound inside the worker. If binding fails, the outer catch logs it
                // and mListening becomes false. A later start's socket ends this worker.
                udp = mUpd = new UdpClient(mPort);
                // Receive overwrites this with each datagram's sender.
                IPEndPoint endoit = new IPEndPoint(IPAddress.Any, 0);
                while (mListening && udp == mUpd)
                {
                    try
                    {
                        // Polling Available with 1 ms sleeps, instead of blocking in Receive, lets
                        // the loop notice when mListening turns false.
                        if (mUpd.Available <= 0)
                        {
                            Thread.Sleep(1);
                            continue;
                        }
                        Byte[] receiveBytes = mUpd.Receive(ref endoit);
                        if (receiveBytes == null || receiveBytes.Length == 0)
                        {
                            Thread.Sleep(1);
                            continue;
                        }
                        // Handlers run on the listener thread. An exception from a handler is
                        // logged by the inner catch, and the loop goes on.
                        if (null != ListenCallback)
                        {
                            ListenCallback(this, new UdpEventAgrs(receiveBytes,endoit.Address.ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.log.Debug(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.log.Debug(ex.ToString());
            }finally
            {
                // Only the worker that still owns mUpd clears the flag, so an older worker that
                // ends does not stop a newer one.
                if (udp == mUpd)
                {
                    mListening = false;
                }
                if (udp != null)
                {
                    udp.Close();
                }
            }
        }// end Listening();

        public void stop()
        {
            // Clearing the flag ends the loop at its next check, and closing the socket makes a
            // pending socket call throw, which is logged.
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


        public class UdpEventAgrs :EventArgs
        {
            public UdpEventAgrs(byte[] data,string ip)
            {
                mData = data;
                mIp = ip;
            }
            public byte[] mData { get; set; }
            public string mIp { get; set; }
        }
    }// end class UdpReceiver
}
