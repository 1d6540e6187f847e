/*
 * Collects packages from one host in groups of ten and splits their audio into left and right
 * queues. append copies one package per call into mRecvBuff. On the tenth package, processRecvBuff
 * strips the 38-byte headers, tracks sequence gaps, reads two mic ids and deinterleaves two-byte
 * units into two buffers, which are queued as a pair. Callers then poll isEmpty and take items
 * with dequeueLeft and dequeueRight. Counters are logged and reset about every 4 seconds.
 */
using System;
using System.Collections.Concurrent;

namespace com.milefen.dorvatro.@record
{
    public class AudioBufferTendzone
    {
        private ConcurrentQueue<AudioEventArgs> mLeft;
        private ConcurrentQueue<AudioEventArgs> mRight;

        public static int SEND_FRAME_SIZE = 1280;

        public static int PKG_DATA = 256;//单包数据长
        public static int PKG_HEAD = 38;//单包帧头
        public static int FRAMES = 10;//裸数据分段，10段
        public static int QUEUE_MAX_SIZE = 6;

        /// <summary>
        /// Static initialisers run in textual order, so this is 256 + 38 = 294 when the type is
        /// initialised; later changes to PKG_DATA or PKG_HEAD do not update it.
        /// </summary>
        public static int PKG_LEN = PKG_DATA + PKG_HEAD;//单包数据长

        private int mHostIndex;

        //临时的内存
        byte[] mRecvBuff;

        public AudioBufferTendzone(int hostIndex)
        {
            mHostIndex = hostIndex;

            mLeft = new ConcurrentQueue<AudioEventArgs>();
            mRight = new ConcurrentQueue<AudioEventArgs>();
            // Sized for exactly FRAMES packages, 2940 bytes with the default values.
            mRecvBuff = new byte[PKG_LEN * FRAMES];
        }

        private long mLastLog = 0;

        int mRecvFrames = 0;

        public void append(byte[] data, int len, string ip)
        {
            if (mLastLog <= 0)
            {
                mLastLog = System.DateTime.Now.Ticks;
            }

            // Null or short input is skipped, and only the first PKG_LEN bytes of a longer call
            // are used, so each call must carry exactly one whole package.
            if (data == null || len < PKG_LEN || data.Length < PKG_LEN)
            {
                return;
            }

            Buffer.BlockCopy(data, 0, mRecvBuff, mRecvFrames * PKG_LEN, PKG_LEN);
            mRecvFrames++;
            // Nothing is processed until FRAMES packages are gathered; the counter then restarts
            // and mRecvBuff is overwritten in place.
            if (mRecvFrames < FRAMES)
            {
                return;
            }

            processRecvBuff(mRecvBuff, ip);
            mRecvFrames = 0;
        }

        public bool isEmpty()
        {
            // Returns false only when both queues hold an item, so a caller can dequeue a matched
            // pair.
            if (mLeft.Count > 0 && mRight.Count > 0)
                return false;
            return true;
        }

        public bool dequeueLeft(out AudioEventArgs result)
        {
            return mLeft.TryDequeue(out result);
        }

        public bool dequeueRight(out AudioEventArgs result)
        {
            return mRight.TryDequeue(out result);
        }

        int mSubFrames = 0;
        int mSubLost = 0;
        int mSubLastSeq = -1;

        int mSendLost = 0;

        /// <summary>
        /// ch0 is the high byte and ch1 the low byte: byte2int(0x01, 0x02) gives 258.
        /// </summary>
        static int byte2int(byte ch0, byte ch1)
        {
            return ((ch1 & 0xFF) | (ch0 << 8 & 0xFF00));
        }

        private void splitData(byte[] dataA, byte[] buff1, byte[] buff2)
        {
            int idx = 0;
            for (int i = 0; i < dataA.Length; i += 2 * 2)
            {
                buff1[idx] = dataA[i];
                buff1[idx + 1] = dataA[i + 1];
                buff2[idx] = dataA[i + 2];
                buff2[idx + 1] = dataA[i + 3];

                idx = idx + 2;
            }
        }

        private void processRecvBuff(byte[] data, string ip)
        {
            // With the default sizes this is 10 packages, so buff1 gets 2560 bytes and each side
            // gets 1280.
            int frames = data.Length / PKG_LEN;

            byte[] buff1 = new byte[frames * PKG_DATA];
            byte[] buff2 = new byte[buff1.Length / 2];
            byte[] buff3 = new byte[buff1.Length / 2];

            int micOffset = mHostIndex * 12;
            // Mic ids are the last two header bytes of the first package. Nonzero ids are shifted
            // by 12 per host index, e.g. id 3 on host 1 becomes 15, while 0 stays 0.
            int micId1 = data[36];
            int micId2 = data[37];
            if (micId1 > 0)
            {
                micId1 += micOffset;
            }
            if (micId2 > 0)
            {
                micId2 += micOffset;
            }

            for (int i = 0; i < frames; i++)
            {

                // The sequence number is header bytes 2 and 3, high byte first.
                int gseqIdx = byte2int(data[PKG_LEN * i + 2], data[PKG_LEN * i + 3]);
                Buffer.BlockCopy(data, PKG_LEN * i + PKG_HEAD, buff1, PKG_DATA * i, PKG_DATA);


                if (mSubLastSeq < 0)
                {
                    mSubLastSeq = gseqIdx;
                }

                // After 65535 the last value resets to 0, so a wrap is not counted; a jump from 10
                // to 13 adds 2 lost.
                if (mSubLastSeq == 65535)
                {
                    mSubLastSeq = 0;
                }

                if (gseqIdx - mSubLastSeq > 1)
                {
                    mSubLost = mSubLost + (gseqIdx - mSubLastSeq - 1);
                }
                mSubLastSeq = gseqIdx;
                mSubFrames++;

                // This runs once per package over all of buff1, including parts not yet filled;
                // the pass after the last package leaves the complete split.
                splitData(buff1, buff2, buff3);
            }

            long lfAudioProcTime;
            lfAudioProcTime = (DateTime.Now.Ticks - mLastLog) / 10000;
            if (lfAudioProcTime > 4000)
            {
                string msg = "hostIndex:" + mHostIndex + ",ip:" + ip + ",time:" + lfAudioProcTime + " frames:" + mSubFrames + " rtpLost:" + mSubLost + " id1:" + micId1 + ",id2:" + micId2
                    + " sendLost:" + mSendLost
                    + ",queueSize:" + mLeft.Count;
                mLastLog = System.DateTime.Now.Ticks;
                mSubFrames = 0;
                mSubLost = 0;
                mSendLost = 0;
                com.milefen.dorvatro.util.LogUtil.Info(msg);

                Console.WriteLine(msg);
            }

            var audioTemp = new AudioEventArgs(buff2, 2 * mHostIndex, micId1);
            var audioTemp2 = new AudioEventArgs(buff3, 2 * mHostIndex + 1, micId2);

            // Only mLeft's count is checked; both sides are queued or dropped together, so their
            // lengths match.
            if (mLeft.Count > QUEUE_MAX_SIZE)
            {
                mSendLost++;
            }
            else
            {
                mLeft.Enqueue(audioTemp);
                mRight.Enqueue(audioTemp2);
            }
        }
    }
}
