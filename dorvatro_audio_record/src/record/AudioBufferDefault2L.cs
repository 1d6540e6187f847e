/*
 * Deinterleaves a two-channel stream. splitData sends alternating two-byte units of each received
 * block to channel 0 and channel 1. The two halves are queued as a pair on the two queues, or both
 * are dropped and counted when queue 1 is over QUEUE_MAX_SIZE. A stats line with the drop count is
 * logged about every 4 seconds.
 */
using System;
using System.Collections.Concurrent;

namespace com.milefen.dorvatro.@record
{
    /// <summary>
    /// 双声道
    /// </summary>
    public class AudioBufferDefault2L : AudioBufferBase
    {
        private int mSendLost = 0;

        public AudioBufferDefault2L()
            : base(2560, 1, 0)
        {
            PKG_HEAD = 0;
            PKG_DATA = 2560;
            MinQueueLength = 1;
            IsUseTwoQueue = true;
        }

        protected override void ProcessRecvBuff(byte[] recvBuff)
        {
            byte[] buff1 = new byte[SEND_FRAME_SIZE];
            byte[] buff2 = new byte[SEND_FRAME_SIZE];
            splitData(recvBuff, buff1, buff2);

            long useTime = (System.DateTime.Now.Ticks - mLastLog) / 10000;
            if (useTime > 4000)
            {
                string msg = "time:" + useTime
                    + " sendLost:" + mSendLost
                    + ",queueSize:" + AudioQueue1Length;
                mLastLog = System.DateTime.Now.Ticks;

                mSendLost = 0;

                com.milefen.dorvatro.util.LogUtil.Debug(msg);
            }

            // Channel 0 carries mic id 1 and channel 1 carries mic id 2.
            var audioTemp = new AudioEventArgs(buff1, 0, 1);
            var audioTemp2 = new AudioEventArgs(buff2, 1, 2);


            // Only queue 1 is checked; both halves are dropped or enqueued together, so the two
            // queues stay in step.
            if (AudioQueue1Length > QUEUE_MAX_SIZE)
            {
                mSendLost++;
            }
            else
            {
                EnqueueAudio1(audioTemp);
                EnqueueAudio2(audioTemp2);
            }
        }

        private void splitData(byte[] dataA, byte[] buff1, byte[] buff2)
        {
            int idx = 0;
            // Each 4-byte step holds one two-byte unit per channel: bytes 0-1 go to buff1 and
            // bytes 2-3 to buff2, so 2560 input bytes give 1280 bytes to each.
            for (int i = 0; i < dataA.Length; i += 2 * 2)
            {
                buff1[idx] = dataA[i];
                buff1[idx + 1] = dataA[i + 1];
                buff2[idx] = dataA[i + 2];
                buff2[idx + 1] = dataA[i + 3];

                idx = idx + 2;
            }
        }
    }
}
