/*
 * Receives one audio stream per channel from UDP multicast and feeds each into its own data port
 * of MultieRecordBase, while a TCP link to a conference host carries control commands. The base is
 * built with channel_number for both channels and ports, so each port carries one channel and
 * padding maps port m to channel m. DoStart creates a buffer per port, opens and joins one socket
 * per channel on consecutive ports, and starts a receive thread for each. It then connects over
 * TCP and sends the open code and the volume. Because mAllChannelNoDataFill is on, empty channels
 * are padded with silence after the base timeout.
 */
using com.milefen.dorvatro.record.util.net.TCP;
using com.milefen.dorvatro.util;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace com.milefen.dorvatro.record
{
    public class MultieRecordCreatorNewV2 : MultieRecordBase
    {
        /// <summary>
        /// Created in the constructor but connected only in DoStart; DoQuery writes every command
        /// through it.
        /// </summary>
        TcpReceiver mMicTcpReceive;
        private const int CONFERENCE_HOST_PORT = 10166;

        private const string MULTICAST_HOST = "224.1.1.11";
        private const string QUERYCODE_OPEN = "00 06 00 00 03 00 FC FC";
        private const int MULTICAST_PORT = 1000;
        private const int STATUS_CODE_LENGTH = 136;
        private Settings mSettings;
        /// <summary>
        /// One socket per channel, with index i bound to port MULTICAST_PORT + i.
        /// </summary>
        private UdpClient[] mUdpClient;
        /// <summary>
        /// Each receive thread writes only its own slot.
        /// </summary>
        private byte[][] mReceiveBuffer;
        private string conference_host_ip = "192.168.1.100";
        private int mVolume = 15;
        /// <summary>
        /// Datagrams of any other length are dropped.
        /// </summary>
        private int PKG_LEN = 324;
        /// <summary>
        /// With mAllChannelNoDataFill on, the base pads empty channels once 240 ms (its default
        /// mOverTimeMillisecond) pass without a complete round. The host and volume defaults are
        /// replaced here by the device config.
        /// </summary>
        public MultieRecordCreatorNewV2(Settings settings) : base(settings.mConfig.cur_device.channel_number, settings.mConfig.cur_device.channel_number)
        {

            mSettings = settings;
            mAllChannelNoDataFill = true;
            mVolume = mSettings.mConfig.cur_device.volume;
            conference_host_ip = mSettings.mConfig.cur_device.conference_host_ip;

            mUdpClient = new UdpClient[mSettings.mConfig.cur_device.channel_number];
            mReceiveBuffer = new byte[mSettings.mConfig.cur_device.channel_number][];
            mMicTcpReceive = new TcpReceiver(conference_host_ip, CONFERENCE_HOST_PORT, STATUS_CODE_LENGTH);

        }

        /// <summary>
        /// Runs after base.start has set the recording flag, so the receive threads keep looping.
        /// Returns 0 after connecting and sending the open and volume commands, or -1001 when the
        /// TCP connection fails, which makes base.start clear the flag and skip the send thread.
        /// </summary>
        protected override int DoStart(int channelNum, string driverName)
        {
            for (int m = 0; m < mAudioBuff.Length; m++)
            {
                mAudioBuff[m] = new AudioBufferCreatorNew(m);
            }

            //A group of UDP sockets listen on multicast 224.1.1.11, one port per channel starting at 1000
            for (int i = 0; i < mUdpClient.Length; i++)
            {
                mUdpClient[i] = new UdpClient(MULTICAST_PORT + i);
                mUdpClient[i].JoinMulticastGroup(IPAddress.Parse(MULTICAST_HOST));
                IPEndPoint multicast = new IPEndPoint(IPAddress.Parse(MULTICAST_HOST), MULTICAST_PORT + i);
                ThreadPool.QueueUserWorkItem(ReceiveDataThread, new ThreadParam(mUdpClient[i], multicast, i));
            }
            //The microphone array gets "00 06 00 00 03 00 FC FC" via TCP, then begins to send data via UDP multicast.
            if (mMicTcpReceive.Connect())
            {
                query(QUERYCODE_OPEN);
                setVolume(mVolume);
                return 0;
            }
            else
                return -1001;
        }

        private void ReceiveDataThread(object param)
        {
            UdpClient client = ((ThreadParam)param).client;
            IPEndPoint multicast = ((ThreadParam)param).multicast;
            int tmpIndex = ((ThreadParam)param).index;
            mReceiveBuffer[tmpIndex] = new byte[PKG_LEN];
            // Receive blocks and overwrites multicast with the sender's endpoint; errors are
            // logged and the loop continues until isRecording() turns false.
            while (isRecording())
            {
                try
                {
                    mReceiveBuffer[tmpIndex] = client.Receive(ref multicast);
                    // Datagrams that are not exactly PKG_LEN bytes are skipped with a 10 ms pause.
                    if (mReceiveBuffer[tmpIndex] == null || mReceiveBuffer[tmpIndex].Length != PKG_LEN)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    Append(mReceiveBuffer[tmpIndex], PKG_LEN, tmpIndex);
                }
                catch (Exception ex)
                {
                    LogUtil.Error("receive error", ex);
                }
            }
        }

        protected override void DoQuery(string code)
        {
            try
            {
                // Converts the code text with StringHepler.String16ToByte and sends it over TCP;
                // failures are logged rather than thrown.
                byte[] msg_byte = StringHepler.String16ToByte(code);
                mMicTcpReceive.SendMsg(msg_byte);
            }
            catch (Exception ex)
            {
                LogUtil.Error("query error!", ex);
            }
        }

        protected override void DoSetVolume(int volume)
        {
            mVolume = volume;
            try
            {
                // Volumes from 0 to 255 become two lowercase hex digits: 15 gives "0f", so the
                // command is "00 06 00 1C 00 0f FC FC".
                string volume_str = Convert.ToString(mVolume, 16);
                if (volume_str.Length == 1)
                {
                    volume_str = "0" + volume_str;
                }
                string vol = "00 06 00 1C 00 " + volume_str + " FC FC";
                // Goes through the public query, which reaches DoQuery and the TCP link.
                query(vol);
                LogUtil.Debug("setVolume " + mVolume);
            }
            catch (Exception ex)
            {
                LogUtil.Error("set volume error!", ex);
            }
        }

        protected override void DoDispose()
        {
            // Closes every socket DoStart opened. base.Dispose has already cleared the flag, so a
            // receive loop woken by the close ends after one logged error.
            foreach (var udpClient in mUdpClient)
            {
                if (udpClient != null)
                    udpClient.Close();
            }
        }
        /// <summary>
        /// Bundles the socket, endpoint and channel index into the single state object that
        /// ThreadPool.QueueUserWorkItem passes.
        /// </summary>
        private class ThreadParam
        {
            public UdpClient client;
            public IPEndPoint multicast;
            public int index;
            public ThreadParam(UdpClient tmpClient, IPEndPoint tmpMulticast, int tmpIndex)
            {
                this.client = tmpClient;
                this.multicast = tmpMulticast;
                this.index = tmpIndex;
            }
        }
    }
}
