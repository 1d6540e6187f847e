using System;

namespace com.milefen.dorvatro.record.record.data
{
    /// <summary>
    /// The tendzone protocol of AudioBufferTendzone on top of AudioBufferBase: 10 packets of 294
    /// bytes (38-byte head + 256 bytes of stereo PCM) make one block, split into a left frame
    /// (channel 2 * host, queue 1) and a right frame (channel 2 * host + 1, queue 2) of 1280 bytes.
    /// </summary>
    public class AudioBufferTendzoneV2 : AudioBufferBase
    {
        private int mSubFrames = 0;
        private int mSubLost = 0;
        private int mSubLastSeq = -1;
        private int mSendLost = 0;

        public AudioBufferTendzoneV2(int hostIndex)
            : base(294, 10, hostIndex)
        {
            PKG_HEAD = 38;
            PKG_DATA = 256;
            IsUseTwoQueue = true;
        }

        protected override void ProcessRecvBuff(byte[] recvBuff)
        {
            int[] micIds = GetMicIds(recvBuff);
            byte[] audioBuff = new byte[FRAMES * PKG_DATA];
            for (int i = 0; i < FRAMES; i++)
            {
                // The sequence number is big endian at packet bytes 2 and 3; after 65535 it
                // restarts at 0, which is not counted as lost.
                int seqIdx = byte2int(recvBuff[PKG_LEN * i + 2], recvBuff[PKG_LEN * i + 3]);
                if (mSubLastSeq < 0) mSubLastSeq = seqIdx;
                if (mSubLastSeq == 65535) mSubLastSeq = 0;
                if (seqIdx - mSubLastSeq > 1)
                {
                    mSubLost += seqIdx - mSubLastSeq - 1;
                }
                mSubLastSeq = seqIdx;
                mSubFrames++;
                Buffer.BlockCopy(recvBuff, PKG_LEN * i + PKG_HEAD, audioBuff, PKG_DATA * i, PKG_DATA);
            }

            byte[] buff1 = new byte[SEND_FRAME_SIZE];
            byte[] buff2 = new byte[SEND_FRAME_SIZE];
            util.AudioUtils.splitData(audioBuff, buff1, buff2);

            long useTime = (DateTime.Now.Ticks - mLastLog) / 10000;
            if (useTime > 4000)
            {
                string msg = "hostIndex:" + DataPortIndex + ",time:" + useTime + " frames:" + mSubFrames + " rtpLost:" + mSubLost + " id1:" + micIds[0] + ",id2:" + micIds[1]
                    + " sendLost:" + mSendLost
                    + ",queueSize:" + AudioQueue1Length;
                mLastLog = DateTime.Now.Ticks;
                mSubFrames = 0;
                mSubLost = 0;
                mSendLost = 0;
                com.milefen.dorvatro.util.LogUtil.Info(msg);
            }

            // Only queue 1 is checked; both sides are queued or dropped together to keep them
            // paired.
            if (AudioQueue1Length > QUEUE_MAX_SIZE)
            {
                mSendLost++;
            }
            else
            {
                EnqueueAudio1(new AudioEventArgs(buff1, 2 * DataPortIndex, micIds[0]));
                EnqueueAudio2(new AudioEventArgs(buff2, 2 * DataPortIndex + 1, micIds[1]));
            }
        }

        /// <summary>
        /// Single bytes at 36 and 37 of the first packet; 0 stays 0, others add 12 per host.
        /// </summary>
        protected override int[] GetMicIds(byte[] recvBuff)
        {
            int micId1 = recvBuff[36];
            int micId2 = recvBuff[37];
            if (micId1 > 0) micId1 += DataPortIndex * 12;
            if (micId2 > 0) micId2 += DataPortIndex * 12;
            return new int[] { micId1, micId2 };
        }
    }
}
