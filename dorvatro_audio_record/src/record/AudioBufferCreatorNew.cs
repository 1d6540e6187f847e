/*
 * Turns each received block from one microphone into a single resampled audio item.
 * ProcessRecvBuff takes the mic id from the first package and strips each package's 4-byte header.
 * It then swaps the bytes of every pair, resamples the result into a SEND_FRAME_SIZE buffer and
 * queues it, unless queue 1 is already over QUEUE_MAX_SIZE. The resampler handle is created in the
 * constructor, reused for every block and released in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace com.milefen.dorvatro.@record
{
    public class AudioBufferCreatorNew : AudioBufferBase
    {
        private const int CAR_SAMPLING = 48000;

        private util.DownSampling mdownSampling;

        private int mResampleIns;

        public int ChannelId { get; private set; }

        private int mSendLost = 0;

        public AudioBufferCreatorNew(int channelId)
            : base(324, 12, channelId)
        {
            ChannelId = channelId;
            PKG_HEAD = 4;
            PKG_DATA = 320;
            MinQueueLength = 1;
            IsUseTwoQueue = false;
            mdownSampling = new util.DownSampling();
            // The resampler is created once with the 48000 source rate and its handle is kept for
            // every later resampleData call.
            mResampleIns = mdownSampling.createResample(CAR_SAMPLING);
        }

        protected override void JoinDataPackage(byte[] data, int len)
        {
            base.JoinDataPackage(data, len);
        }

        protected override void ProcessRecvBuff(byte[] recvBuff)
        {
            // Only the id in the first package is used for the whole block.
            int micId = GetMicIds(recvBuff)[0];

            byte[] audioBuff = new byte[FRAMES * PKG_DATA];
            for (int i = 0; i < FRAMES; i++)
            {
                // Package i starts at PKG_LEN * i; skipping its PKG_HEAD bytes leaves PKG_DATA
                // audio bytes, which are laid back to back in audioBuff.
                Buffer.BlockCopy(recvBuff, PKG_LEN * i + PKG_HEAD, audioBuff, i * PKG_DATA, PKG_DATA);
            }

            // Swaps the two bytes of each pair by index / 2, so 0x12,0x34,0x56,0x78 becomes
            // 0x34,0x12,0x78,0x56.
            byte[] buff = audioBuff.Select((x, i) => new { x, i }).GroupBy(x => x.i / 2)
                .SelectMany(x => new byte[] { x.Last().x, x.First().x }).ToArray();

            byte[] buff2 = new byte[SEND_FRAME_SIZE];
            mdownSampling.resampleData(mResampleIns, buff, buff.Length, buff2, buff2.Length);

            // Ticks count 100 ns units, so dividing by 10000 gives milliseconds; the stats line is
            // written when more than 4 seconds have passed, and it resets the drop count.
            long useTime = (System.DateTime.Now.Ticks - mLastLog) / 10000;
            if (useTime > 4000)
            {
                string msg = "time:" + useTime + " id:" + micId
                    + " sendLost:" + mSendLost
                    + ",queueSize:" + AudioQueue1Length;
                mLastLog = System.DateTime.Now.Ticks;

                mSendLost = 0;

                com.milefen.dorvatro.util.LogUtil.Debug(msg);
            }

            var audioTemp = new AudioEventArgs(buff2, ChannelId, micId);

            // When queue 1 holds more than QUEUE_MAX_SIZE items the block is not queued and is
            // only counted in mSendLost.
            if (AudioQueue1Length > QUEUE_MAX_SIZE)
            {
                mSendLost++;
            }
            else
            {
                EnqueueAudio1(audioTemp);
            }
        }

        protected override int[] GetMicIds(byte[] recvBuff)
        {
            int micId = byte2int(recvBuff[0], recvBuff[1]);
            return new int[] { micId };
        }

        public override void Dispose()
        {
            if (mdownSampling != null)
                mdownSampling.destroyResample(mResampleIns);
        }
    }
}
