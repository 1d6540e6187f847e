/*
 * Rebuilds fixed-length packages from a byte stream and turns each block of them into four per-mic
 * audio items. JoinDataPackage keeps a partial package in buffer and bufLen between calls and
 * resynchronises on the start marker 0x2a 0x23. It hands each complete PKG_LEN-byte package to
 * HandelData and drops and logs fragments that do not fit. ProcessRecvBuff reads four mic ids and
 * a 4-byte sequence number, gathers the four 640-byte audio sections of each package, splits them
 * into four buffers and queues them together unless queue 1 is over 8 items.
 */
using System;
using System.Collections.Concurrent;

namespace com.milefen.dorvatro.@record
{
    /// <summary>
    /// 同时四声道
    /// </summary>
    public class AudioBufferQituoV2 : AudioBufferBase
    {
        /// <summary>
        /// Stride of one mic section in a package: a 2-byte mic id followed by 640 audio bytes.
        /// </summary>
        private int PKG_SINDLECHA_DATA = 642;
        private int mSubFrames = 0;
        private long mSubLost = 0;
        private long mSubLastSeq = -1;
        private int mSendLost = 0;

        //临时的内存
        int bufLen = 0;
        /// <summary>
        /// Holds the start of a package that was split across calls; bufLen is how many of its
        /// bytes are filled, and 0 means nothing is pending.
        /// </summary>
        byte[] buffer = new byte[2570 + 16];

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="hostIndex">机器序列号，从0开始</param>
        public AudioBufferQituoV2(int hostIndex = 0)
            : base(2570 + 16, 2, hostIndex)
        {
            PKG_HEAD = 16;
            PKG_DATA = 2570;

            // Each block queues four items at once, so a limit of 8 lets queue 1 reach at most 12.
            QUEUE_MAX_SIZE = 8;
            MinQueueLength = 4;
            IsUseTwoQueue = false;
        }

        protected override void JoinDataPackage(byte[] data, int len)
        {
            // An empty read changes nothing, so any pending bytes stay buffered.
            if (len == 0) return;
            bool foundMarker = false;
            // The scan checks each adjacent byte pair within this call, so the marker is found
            // only when both of its bytes arrive in the same call.
            for (int i = 1; i < len; i++)
            {
                //查找查字头
                if ((0x2a == data[i - 1]) && (0x23 == data[i]))
                {
                    foundMarker = true;
                    //buffer里有数据，说明收到半包，（1）组成一个完整的包再解析（2）丢弃buffer数据
                    if (bufLen > 0)
                    {
                        // A marker at the very start, or at least a package's worth of bytes
                        // before it, means the pending part cannot be completed, so it is dropped.
                        if (i == 1 || i - 1 >= PKG_LEN)
                        {
                            bufLen = 0;
                            Array.Clear(buffer, 0, PKG_LEN);
                        }
                        else if (bufLen + i - 1 == PKG_LEN)
                        {
                            // The i - 1 bytes before the marker exactly finish the pending
                            // package, so it is completed and handled before the new one starts.
                            Array.Copy(data, 0, buffer, bufLen, i - 1);
                            bufLen = 0;
                            HandelData(buffer);
                        }
                        else
                        {
                            // Any other count means bytes went missing in between; the partial
                            // package is dropped and the i - 1 stray bytes are reported.
                            bufLen = 0;
                            Array.Clear(buffer, 0, PKG_LEN);
                            com.milefen.dorvatro.util.LogUtil.Info("ReceiveLost:" + (i - 1) + "字节");
                            Console.WriteLine("ReceiveLost:" + (i - 1) + "字节");
                        }
                    }
                    //确保可以读取一整包完整的数据
                    if (len - (i - 1) >= PKG_LEN)
                    {
                        // A whole package fits from the marker on, so it is copied out and
                        // handled. i is moved so that, after the loop's increment, the next pair
                        // checked is the first two bytes after this package.
                        bufLen = 0;
                        Array.Clear(buffer, 0, PKG_LEN);
                        Array.Copy(data, i - 1, buffer, 0, PKG_LEN);
                        HandelData(buffer);
                        i = i - 1 + PKG_LEN;
                    }
                    //长度不够，存储到下一个循环
                    else
                    {
                        // Too few bytes remain, so the tail from the marker is stored, and setting
                        // i to len ends the scan.
                        Array.Clear(buffer, 0, PKG_LEN);
                        Array.Copy(data, i - 1, buffer, 0, len - (i - 1));
                        bufLen = len - (i - 1);
                        i = len;
                    }
                }
            }
            if (foundMarker == false)
            {
                // With no marker in the call, all of its bytes continue the pending package.
                if (bufLen + len == PKG_LEN) //有一个包完整了
                {
                    Array.Copy(data, 0, buffer, bufLen, len);
                    bufLen = 0;
                    HandelData(buffer);
                }
                else if (bufLen + len < PKG_LEN) //多余就存放，不足一个包
                {
                    Array.Copy(data, 0, buffer, bufLen, len);
                    bufLen = bufLen + len;
                }
                else if (bufLen + len == PKG_LEN + 1 && data[len - 1] == 0x2a)
                {
                    // One byte over and ending in 0x2a: the first len - 1 bytes finish the
                    // package, and the last byte is kept with bufLen 1 as the possible first half
                    // of the next marker.
                    Array.Copy(data, 0, buffer, bufLen, len - 1);
                    bufLen = 0;
                    HandelData(buffer);
                    Array.Copy(data, len - 1, buffer, bufLen, 1);
                    bufLen = bufLen + 1;
                }
                else
                {
                    // More than a package's worth with no marker: the pending bytes and this
                    // call's bytes are dropped and logged.
                    bufLen = 0;
                    Array.Clear(buffer, 0, PKG_LEN);
                    com.milefen.dorvatro.util.LogUtil.Info("ReceiveLost:" + len + "字节");
                    Console.WriteLine("ReceiveLost:" + len + "字节");
                }
            }
        }

        protected override void ProcessRecvBuff(byte[] recvBuff)
        {
            int[] micIds = GetMicIds(recvBuff);

            // Room for FRAMES packages of four 640-byte sections each, 2560 bytes per package.
            byte[] audioBuff = new byte[FRAMES * 640 * 4];

            byte[] buff1 = new byte[SEND_FRAME_SIZE];
            byte[] buff2 = new byte[SEND_FRAME_SIZE];
            byte[] buff3 = new byte[SEND_FRAME_SIZE];
            byte[] buff4 = new byte[SEND_FRAME_SIZE];

            for (int i = 0; i < FRAMES; i++)
            {
                // The sequence number is header bytes 4 to 7, passed to byte2long highest index
                // first.
                long seqIdx = byte2long(recvBuff[PKG_LEN * i + 4 + 3], recvBuff[PKG_LEN * i + 4 + 2], recvBuff[PKG_LEN * i + 4 + 1], recvBuff[PKG_LEN * i + 4]);
                if (mSubLastSeq < 0)
                {
                    mSubLastSeq = seqIdx;
                }
                // After UInt32.MaxValue the last value is reset to 0, so the wrap is not counted
                // as loss; a forward gap adds its size, e.g. 5 then 8 adds 2.
                if (mSubLastSeq == UInt32.MaxValue)
                {
                    mSubLastSeq = 0;
                }
                if (seqIdx - mSubLastSeq > 1)
                {
                    mSubLost = mSubLost + (seqIdx - mSubLastSeq - 1);
                }
                mSubLastSeq = seqIdx;
                mSubFrames++;

                for (int m = 0; m < 4; m++)
                {
                    // Section m of package i starts at PKG_HEAD + 642 * m; its 2-byte mic id is
                    // skipped, and its 640 audio bytes go to 2560 * i + 640 * m.
                    Buffer.BlockCopy(recvBuff, PKG_LEN * i + PKG_HEAD + PKG_SINDLECHA_DATA * m + 2, audioBuff, 2560 * i + 640 * m, 640);
                }
            }

            splitData(audioBuff, buff1, buff2, buff3, buff4);

            long useTime = (System.DateTime.Now.Ticks - mLastLog) / 10000;
            if (useTime > 4000)
            {
                string msg = "hostIndex:" + DataPortIndex + ",time:" + useTime + " frames:" + mSubFrames + " rtpLost:" + mSubLost + " id1:" + micIds[0] + ",id2:" + micIds[1] + ",id3:" + micIds[2] + ",id4:" + micIds[3]
                    + " sendLost:" + mSendLost
                    + ",queueSize:" + AudioQueue1Length;
                mLastLog = System.DateTime.Now.Ticks;

                mSubFrames = 0;
                mSubLost = 0;
                mSendLost = 0;

                com.milefen.dorvatro.util.LogUtil.Info(msg);
                Console.WriteLine(msg);
            }

            // Channel ids run four per host index, e.g. host 2 gives 8 to 11, and each is paired
            // with the mic id read from its section.
            var audioTemp = new AudioEventArgs(buff1, DataPortIndex * 4, micIds[0]);
            var audioTemp2 = new AudioEventArgs(buff2, DataPortIndex * 4 + 1, micIds[1]);
            var audioTemp3 = new AudioEventArgs(buff3, DataPortIndex * 4 + 2, micIds[2]);
            var audioTemp4 = new AudioEventArgs(buff4, DataPortIndex * 4 + 3, micIds[3]);

            // The four items are dropped or queued together, based only on queue 1's length.
            if (AudioQueue1Length > QUEUE_MAX_SIZE)
            {
                mSendLost++;
            }
            else
            {
                EnqueueAudio1(audioTemp);
                EnqueueAudio1(audioTemp2);
                EnqueueAudio1(audioTemp3);
                EnqueueAudio1(audioTemp4);
            }
        }

        private void splitData(byte[] dataA, byte[] buff1, byte[] buff2, byte[] buff3, byte[] buff4)
        {
            // Only the first two packages are read: mic m takes 640 bytes from package 0 at 640 *
            // m, then 640 from package 1 at 2560 + 640 * m, giving 1280 bytes per buffer.
            for (int i = 0; i < 640; i++)
            {
                buff1[i] = dataA[i];
                buff1[i + 640] = dataA[i + 2560];

                buff2[i] = dataA[i + 640];
                buff2[i + 640] = dataA[i + 3200];

                buff3[i] = dataA[i + 640 * 2];
                buff3[i + 640] = dataA[i + 640 * 2 + 2560];

                buff4[i] = dataA[i + 640 * 3];
                buff4[i + 640] = dataA[i + 640 * 3 + 2560];
            }
        }

        protected override int[] GetMicIds(byte[] recvBuff)
        {
            //麦克风位置id标识
            int x0 = PKG_HEAD;
            int x1 = PKG_HEAD + PKG_SINDLECHA_DATA;
            int x2 = PKG_HEAD + PKG_SINDLECHA_DATA * 2;
            int x3 = PKG_HEAD + PKG_SINDLECHA_DATA * 3;

            // Mic ids come from the first package only: the first 2 bytes of each section, passed
            // to byte2int second byte first.
            int micId0 = byte2int(recvBuff[x0 + 1], recvBuff[x0]);
            int micId1 = byte2int(recvBuff[x1 + 1], recvBuff[x1]);
            int micId2 = byte2int(recvBuff[x2 + 1], recvBuff[x2]);
            int micId3 = byte2int(recvBuff[x3 + 1], recvBuff[x3]);

            return new int[] { micId0, micId1, micId2, micId3 };
        }
    }
}
