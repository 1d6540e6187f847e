/*
 * Gathers fixed-size packages into a buffer of FRAMES packages and passes the full buffer to the
 * overridable ProcessRecvBuff. It also holds two concurrent queues of AudioEventArgs that other
 * code fills and drains. Append calls JoinDataPackage, which copies the input and passes it to
 * HandelData, and HandelData drops any package whose length is not PKG_LEN. IsEmpty tells a
 * consumer whether enough items are queued to take; when IsUseTwoQueue is set, both queues must
 * reach MinQueueLength. Static helpers build big-endian integers from bytes.
 */
using System;
using System.Collections.Concurrent;
using System.Xml.Serialization;

namespace com.milefen.dorvatro.record
{
    public class AudioBufferBase
    {
        public int AudioQueue1Length
        {
            get { return this.mAudioQueue1.Count; }
        }

        public int AudioQueue2Length
        {
            get { return mAudioQueue2.Count; }
        }

        public int DataPortIndex
        {
            get; private set;
        }

        /// <summary>
        /// 640 * 2 = 1280 bytes.
        /// </summary>
        public int SEND_FRAME_SIZE = 640 * 2;
        // 协议中 批量音频数据包，前后都带头 每个数据包长 640
        public int PKG_DATA = 0;

        // 声波通讯中包头的长度，阵列音频相关数据长度 
        public int PKG_HEAD = 0;

        // 整包长度，包括头和数据
        public int PKG_LEN = 0;

        // 声波通讯单个包的数据数
        public int FRAMES = 1;

        // 在队列中最多缓存6帧相应的数据，超过阈值舍弃
        public int QUEUE_MAX_SIZE = 6;

        // 一次从队列中取数据的最少数量，如果不足则不取，如果大于等于QUEUE_MAX_SIZE 也不取
        public int MinQueueLength = 1;

        // 是否错开取数据（输出给请求的数据）
        public bool IsUseTwoQueue = false;

        // 上次检查日志的时间
        protected long mLastLog = 0;

        /// <summary>
        /// The receive buffer holds PKG_LEN * FRAMES bytes, e.g. PKG_LEN 1280 and FRAMES 2 give
        /// 2560 bytes; PKG_HEAD and PKG_DATA keep their default of 0.
        /// </summary>
        public AudioBufferBase(int mPKG_LEN, int mFRAMES, int dataPortIndex = 0)
        {
            this.DataPortIndex = dataPortIndex;

            this.PKG_LEN = mPKG_LEN;
            this.FRAMES = mFRAMES;

            // 先设定接收数据的空间。
            mRecvBuff = new byte[this.PKG_LEN * this.FRAMES];

            // 缓存数据，以便取的时候一起出去
            mAudioQueue1 = new ConcurrentQueue<AudioEventArgs>();

            // 第二个缓存数据
            mAudioQueue2 = new ConcurrentQueue<AudioEventArgs>();
        }

        /// <summary>
        /// 设置每次即转后的数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="len"></param>
        public void Append(byte[] data, int len)
        {
            // Set only on the first Append to the current tick count; later calls leave it as it
            // is.
            if (this.mLastLog <= 0) this.mLastLog = DateTime.Now.Ticks;

            this.JoinDataPackage(data, len);
        }

        /// <summary>
        /// 合并到数据块
        /// </summary>
        /// <param name="data"></param>
        /// <param name="len"></param>
        protected virtual void JoinDataPackage(byte[] data, int len)
        {
            // Only the first len bytes are copied, so a larger reused caller buffer is trimmed;
            // len above data.Length makes BlockCopy throw, and the copy passes HandelData only
            // when len equals PKG_LEN.
            recvData = new byte[len];
            Buffer.BlockCopy(data, 0, recvData, 0, len);
            HandelData(recvData);
        }

        #region 接收data

        /// <summary>
        /// 接收的数据
        /// </summary>
        private byte[] mRecvBuff;

        /// <summary>
        /// 队列1
        /// </summary>
        private ConcurrentQueue<AudioEventArgs> mAudioQueue1;

        /// <summary>
        /// 队列2
        /// </summary>
        private ConcurrentQueue<AudioEventArgs> mAudioQueue2;


        /// <summary>
        /// Replaced by a new array on every JoinDataPackage call.
        /// </summary>
        private byte[] recvData;

        /// <summary>
        /// 已经数据的帧数
        /// </summary>
        int mRecvFrames = 0;

        /// <summary>
        /// 整包数据拆分写入缓存播放队列
        /// </summary>
        /// <param name="onePackageData"></param>
        protected bool HandelData(byte[] onePackageData)
        {
            // A package of the wrong size is dropped without advancing mRecvFrames, so the buffer
            // does not fill with partial data.
            if (onePackageData.Length != this.PKG_LEN) return false;

            // Each package lands at mRecvFrames * PKG_LEN; with PKG_LEN 1280 the second package is
            // written at offset 1280.
            Buffer.BlockCopy(
                onePackageData,
                0, 
                mRecvBuff, 
                this.mRecvFrames * onePackageData.Length, 
                onePackageData.Length);

            mRecvFrames++;
            // True only on the call that stores the FRAMES-th package; the counter resets before
            // ProcessRecvBuff, and the same mRecvBuff is reused, so the next package overwrites it
            // from offset 0.
            if (mRecvFrames < this.FRAMES) return false;
            this.mRecvFrames = 0;
            ProcessRecvBuff(mRecvBuff);
            return true;
        }

        /// <summary>
        /// Receives the full buffer of FRAMES packages; the base version does nothing with it.
        /// </summary>
        protected virtual void ProcessRecvBuff(byte[] recvBuff)
        {

        }

        /// <summary>
        /// Does not block: on an empty queue it returns false and result is null.
        /// </summary>
        public bool DequeueAudio1(out AudioEventArgs result)
        {
            return this.mAudioQueue1.TryDequeue(out result);
        }

        public bool DequeueAudio2(out AudioEventArgs result)
        {
            return this.mAudioQueue2.TryDequeue(out result);
        }

        public void EnqueueAudio1(AudioEventArgs mAudioEvent)
        {
            this.mAudioQueue1.Enqueue(mAudioEvent);
        }

        public void EnqueueAudio2(AudioEventArgs mAudioEvent)
        {
            this.mAudioQueue2.Enqueue(mAudioEvent);
        }

        /// <summary>
        /// 获取micids的数据
        /// </summary>
        /// <param name="recvBuff"></param>
        /// <returns></returns>
        protected virtual int[] GetMicIds(byte[] recvBuff)
        {
            // The base class reports no mic ids.
            return new int[0];
        }
        #endregion

        /// <summary>
        /// 队列判空
        /// </summary>
        /// <returns></returns>
        public bool IsEmpty()
        {
            // With MinQueueLength 1, queue 1 holding 3 items and queue 2 holding 0, the result is
            // true in two-queue mode and false in one-queue mode.
            if (this.IsUseTwoQueue)
            {
                if(this.mAudioQueue1.Count >= this.MinQueueLength && this.mAudioQueue2.Count >= this.MinQueueLength)
                {
                    return false;
                }
            }
            else
            {
                if (this.mAudioQueue1.Count >= this.MinQueueLength)
                {
                    return false;
                }
            }
            return true;
        }

        //把 2个字节扩展位int
        public static int byte2int(byte ch0, byte ch1)
        {
            // ch0 is the high byte: byte2int(0x12, 0x34) gives 0x1234.
            return (ch1 & 0xFF) |
                ((ch0 << 8) & 0xFF00); // | 表示安位或  
        }

        //把 4个字节转换位 long
        public static long byte2long(byte ch0, byte ch1, byte ch2, byte ch3)
        {
            // ch0 is the highest byte: (0x01, 0x02, 0x03, 0x04) gives 0x01020304; the uint mask
            // makes the OR run as long, so (0xFF, 0, 0, 0) gives the positive 4278190080.
            return (ch3 & 0xFF) |
                ((ch2 << 8) & 0xFF00) |
                ((ch1 << 16) & 0xFF0000) |
                ((ch0 << 24) & 0xFF000000); // | 表示安位或  
        }

        public virtual void Dispose()
        {

        }
    }
}
