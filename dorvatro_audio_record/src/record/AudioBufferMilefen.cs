/*
 * Receives packages that each carry a 2-byte sequence number and 1536 bytes holding 12 interleaved
 * microphone channels. It tracks gaps in the sequence and splits the audio into 12 per-mic
 * buffers. With a channel count of 1 it mixes all 12 into one item; otherwise it queues one item
 * per used channel. The whole block is dropped when queue 1 is over its limit. Loss and drop
 * counters build up across calls and are logged and reset about every 4 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace com.milefen.dorvatro.@record
{
    /// <summary>
    /// 每个外联麦头带12路数据
    /// </summary>
    public class AudioBufferMilefen : AudioBufferBase
    {
        private int mSubFrames = 0;
        private long mSubLost = 0;
        /// <summary>
        /// Last sequence number seen, or -1 before the first package; the first package is then
        /// taken as having no gap.
        /// </summary>
        private long mSubLastSeq = -1;
        private int mSendLost = 0;

        private int mUseChannelNum = 0;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="hostIndex">机器序列号，从0开始</param>
        public AudioBufferMilefen(int hostIndex, int useChannelNum = 12)
            : base(1538, 10, hostIndex)
        {
            mUseChannelNum = useChannelNum;
            PKG_HEAD = 2;
            PKG_DATA = 1536;
            MinQueueLength = mUseChannelNum;
            IsUseTwoQueue = false;
            // The queue limit grows with the channel count at two items per channel, e.g. 24 for
            // 12 channels.
            QUEUE_MAX_SIZE = mUseChannelNum * 2;//每个通道的缓存
        }

        protected override void ProcessRecvBuff(byte[] recvBuff)
        {
            // Trailing bytes shorter than one package are ignored.
            int frames = recvBuff.Length / PKG_LEN;

            byte[] buff1 = new byte[frames * PKG_DATA];

            byte[][] buffs = new byte[12][];
            for (int i = 0; i < 12; i++)
            {
                buffs[i] = new byte[buff1.Length / 12];
            }

            for (int i = 0; i < frames; i++)
            {
                // The sequence number comes from the first two header bytes, passed to byte2int
                // second byte first.
                int gseqIdx = byte2int(recvBuff[PKG_LEN * i + 1], recvBuff[PKG_LEN * i]);
                Buffer.BlockCopy(recvBuff, PKG_LEN * i + PKG_HEAD, buff1, PKG_DATA * i, PKG_DATA);

                if (mSubLastSeq < 0)
                {
                    mSubLastSeq = gseqIdx;
                }
                // After 65535 the last value is reset to 0, so a wrap to 0 is not counted as loss.
                if (mSubLastSeq == 65535)
                {
                    mSubLastSeq = 0;
                }
                // Only forward gaps count: a last value of 10 and a new one of 13 adds 2 lost,
                // while repeats and backward jumps add nothing.
                if (gseqIdx - mSubLastSeq > 1)
                {
                    mSubLost = mSubLost + (gseqIdx - mSubLastSeq - 1);
                }
                mSubLastSeq = gseqIdx;
                mSubFrames++;
            }

            splitData(buff1, buffs);

            long useTime = (System.DateTime.Now.Ticks - mLastLog) / 10000;
            if (useTime > 4000)
            {
                string msg = "hostIndex:" + DataPortIndex + ",time:" + useTime + " frames:" + mSubFrames + " rtpLost:" + mSubLost
                    + " sendLost:" + mSendLost
                    + ",queueSize:" + AudioQueue1Length;
                mLastLog = System.DateTime.Now.Ticks;
                mSubFrames = 0;
                mSubLost = 0;
                mSendLost = 0;

                com.milefen.dorvatro.util.LogUtil.Debug(msg);
            }

            AudioEventArgs[] audioTemps = new AudioEventArgs[12];
            for (int i = 0; i < 12; i++)
            {
                // Channel ids are numbered across hosts, 12 per host index, and each mic id is its
                // channel id plus one; host 1 gives channels 12 to 23.
                audioTemps[i] = new AudioEventArgs(buffs[i], 12 * DataPortIndex + i, 12 * DataPortIndex + i + 1);
            }

            if (AudioQueue1Length > QUEUE_MAX_SIZE)
            {
                mSendLost++;
            }
            else
            {
                // With one channel, all 12 buffers are mixed into a single item on channel 0 with
                // mic id 1.
                if (mUseChannelNum == 1)
                {
                    //混音
                    var micBuffs = audioTemps.Select(d => d.mData).ToArray();
                    byte[] mixBuff = com.milefen.dorvatro.util.MixerUtil.mixPcmData(micBuffs);
                    //放到同一个队列
                    EnqueueAudio1(new AudioEventArgs(mixBuff, 0, 1));
                }
                else
                {
                    // Otherwise only the first mUseChannelNum of the 12 buffers are queued.
                    for (int i = 0; i < mUseChannelNum; i++)
                    {
                        EnqueueAudio1(audioTemps[i]);
                    }
                }
            }
        }

        private void splitData(byte[] dataA, byte[][] buff)
        {
            int idx = 0;
            //12麦克
            for (int i = 0; i < dataA.Length; i += 2 * 768)
            {
                //分发到12个队列
                for (int mc = 0; mc < buff.Length; mc++)
                {
                    // Each 1536-byte package is 12 consecutive 128-byte slices, one per mic; slice
                    // mc goes to buff[mc] at idx, so 10 packages give each mic 1280 bytes.
                    Buffer.BlockCopy(dataA, mc * 128 + i, buff[mc], idx, 128);
                }

                idx = idx + 128;
            }
        }
    }
}
