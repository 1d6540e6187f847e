/*
 * Receives fixed-size audio datagrams from a UDP multicast group on a pool thread. From each
 * datagram it takes a two-byte mic id and 320 audio bytes, swaps the byte order of every 16-bit
 * sample, and passes the audio on in blocks of twelve packets. The constructor joins the group and
 * starts the receive loop at once, so handlers attached later can miss the first data.
 * MicidCallBack reports changes of the mic id, and DataCallBack delivers each 3840-byte block with
 * the channel id, the current mic id and the multicast host. Close stops the loop by clearing the
 * flag and closing the socket.
 */
using com.milefen.dorvatro.util;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace com.milefen.dorvatro.record.util
{
    public class MultiCastReceiverNew
    {
        private int micId;
        private string _multicastHost;
        private int _udp_port;
        private int _local_port;

        /// <summary>
        /// Bound to the local port. Receive overwrites _multicast with each sender's endpoint
        /// through its ref parameter.
        /// </summary>
        private UdpClient _client;
        private IPEndPoint _multicast;
        private byte[] ReceiveBuffer;
        /// <summary>
        /// Set true by the receive thread when it starts, so IsOpen can return false for a short
        /// time after construction even when connect succeeded.
        /// </summary>
        private bool isopen;
        private int channelId
        {
            get;
            set;
        }

        public event EventHandler<ReceiveArgs> DataCallBack;

        public event EventHandler<ReceiveMicidArgs> MicidCallBack;


        private string tempMicIdStr = "";
        private bool listening = false;

        private byte[] micidBuffer = null;
        private byte[] audioBuffer = null;
        private byte[] result;
        private byte[] outbuffer = null;
        private int outlength = 0;

        long id = 0;
        /// <summary>
        /// Last mic id passed to MicidCallBack. It starts at 0, so a first packet carrying id 0
        /// raises no event.
        /// </summary>
        int lastMicid = 0;
        /// <summary>
        /// One args instance is reused for every MicidCallBack, so a handler that keeps it sees
        /// Micid overwritten by later ids.
        /// </summary>
        ReceiveMicidArgs ReceiveMicid = null;

        public MultiCastReceiverNew(int channelId, int mid, string multicasthost, int udpport, int localport)
        {
            id = 0;
            this.channelId = channelId;
            micId = 0;
            _multicastHost = multicasthost;
            _udp_port = udpport;
            _local_port = localport;
            ReceiveBuffer = new byte[324];
            micidBuffer = new byte[2];
            audioBuffer = new byte[320];
             ReceiveMicid = new ReceiveMicidArgs(this.channelId, 0);
            connect();

        }

        private void connect()
        {
            try
            {
                // A failure here, such as a malformed host string or a port already in use, is
                // logged and swallowed, and the object is left with no receive thread.
                _client = new UdpClient(_local_port);
                // 加入多播组 
                _client.JoinMulticastGroup(IPAddress.Parse(_multicastHost));
                _multicast = new IPEndPoint(IPAddress.Parse(_multicastHost), _udp_port);
                listening = true;
                isopen = false;
                // The loop runs on a thread-pool thread, so both events are raised off the
                // constructing thread.
                ThreadPool.QueueUserWorkItem(new WaitCallback(state => Receive()));
            }
            catch (Exception e)
            {
                LogUtil.log.Error("connect multicast error!", e);
            }
        }

        /// <summary>
        /// The value is replaced by the next packet's decoded id, so it lasts only until data
        /// arrives.
        /// </summary>
        public void SetMicid(int mid)
        {
            micId = mid;
        }

        /// <summary>
        /// 返回是否开启线程
        /// </summary>
        /// <returns></returns>
        public bool IsOpen()
        {
            return isopen;
        }
        public void Close()
        {
            listening = false;
            if (_client != null)
            {
                _client.Close();
            }
        }
        /// <summary>
        /// 接收数据
        /// </summary>
        private void Receive()
        {
            isopen = true;
            try
            {
                while (listening)
                {
                    try
                    {
                        // Receive blocks until a datagram arrives. Close clears listening and makes it
                        // throw, so the inner catch logs that and the loop ends.
                        ReceiveBuffer = _client.Receive(ref _multicast);
                        // Datagrams of any other length are dropped after a 10 ms pause.
                        if ((ReceiveBuffer == null) || (ReceiveBuffer.Length != 324))
                        {
                            Thread.Sleep(10);
                            continue;
                        }
                        // Layout of an accepted datagram: bytes 0-1 hold the mic id, bytes 2-3 are
                        // skipped, and bytes 4-323 are the audio.
                        Array.Copy(ReceiveBuffer, 0, micidBuffer, 0, 2);
                        Array.Copy(ReceiveBuffer, 4, audioBuffer, 0, 320);


                        tempMicIdStr = ConverterHelper.Bytes2ToString(micidBuffer);

                        micId = ConverterHelper.To10(tempMicIdStr);

                        // MicidCallBack fires only when the id differs from the last one reported.
                        // If no handler is attached, lastMicid is not updated, so the change fires
                        // once a handler subscribes.
                        if (micId != lastMicid)
                        {
                            if (MicidCallBack != null)
                            {
                                ReceiveMicid.Micid = micId;
                                MicidCallBack(this, ReceiveMicid);
                                lastMicid = micId;
                            }
                        }


                        // Swaps each byte pair by grouping indices two at a time and emitting each
                        // pair last byte first. For example, bytes 12 34 56 78 become 34 12 78 56,
                        // which reverses the byte order of each 16-bit sample.
                        result = audioBuffer.Select((x, i) => new { x, i }).GroupBy(x => x.i / 2).SelectMany(x => new byte[2] { x.Last().x, x.First().x }).ToArray();

                        if (outbuffer == null)
                        {
                            // A new 3840-byte array (12 packets of 320) is allocated for each
                            // block, because the full array goes to DataCallBack and is then
                            // dropped by setting outbuffer to null.
                            outbuffer = new byte[320 * 12];
                        }

                        Array.Copy(result, 0, outbuffer, outlength, result.Length);
                        outlength += result.Length;

                        // Each packet adds exactly 320 bytes, so outlength reaches 3840 on the
                        // twelfth packet and never runs past the array. The block is discarded if
                        // no DataCallBack handler is attached.
                        if ((outbuffer != null) && (outlength >= 320 * 12))
                        {
                            if (DataCallBack != null)
                                DataCallBack(this, new ReceiveArgs(channelId, micId, _multicastHost, outbuffer, id));

                            outbuffer = null;
                            outlength = 0;
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.Error("MultiCastReceiver_Receive", e);
                    }
                }
            }
            catch (Exception e)
            {
                listening = false;
                LogUtil.Error("MultiCastReceiver_Receive", e);
            }
        }
    }

    /// <summary>
    /// Event data for a mic-id change: the channel id given to the receiver and the newly decoded
    /// mic id.
    /// </summary>
    public class ReceiveMicidArgs : EventArgs
    {
        public ReceiveMicidArgs()
        {
        }

        public ReceiveMicidArgs(int channelid, int micid)
        {
            this.Channelid = channelid;
            this.Micid = micid;
        }

        public int Channelid { get; set; }
        public int Micid { get; set; }

    }
}
