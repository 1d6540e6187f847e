/*
 * Collects engine output per channel and cuts it into 1280-byte frames. Each frame is queued as an
 * AudioEventArgs on that channel's concurrent queue, and a consumer takes frames with
 * getAudioEventArgs. Each channel keeps a byte array of leftover data and its count; appendData
 * adds the new bytes, queues every whole frame and keeps the remainder. Channel ids index the
 * arrays directly, so they must lie between 0 and channelNum - 1.
 */
using com.milefen.dorvatro.util;
using System;
using System.Collections.Concurrent;

namespace com.milefen.dorvatro.record.util.wct
{
    public class WctResultDataManager
    {
        ConcurrentQueue<AudioEventArgs>[] mAudioEventQueues;
        int[] DataCounts;
        int SEND_FRAME_SIZE = 1280;

        byte[][] Buffers = null;
        int mChannelNum = 0;
        public WctResultDataManager(int channelNum)
        {
            mChannelNum = channelNum;
            mAudioEventQueues = new ConcurrentQueue<AudioEventArgs>[mChannelNum];

            Buffers = new byte[mChannelNum][];
            DataCounts = new int[mChannelNum];
            for (var i = 0; i < mChannelNum; i++)
            {
                mAudioEventQueues[i] = new ConcurrentQueue<AudioEventArgs>();
                Buffers[i] = new byte[0];//这里没加，会报空引用错误，获取不了遗留数量
            }
        }

        public int GetReserveCount(int channelid)
        {
            return Buffers[channelid].Length - DataCounts[channelid];
        }
        public void appendData(int channelid, byte[] buffer, int Len)
        {
            try
            {
                // After every append, each buffer's length equals its count. The reserve is
                // therefore 0, and any non-empty append takes this branch and reallocates to count
                // + Len.
                if (GetReserveCount(channelid) < Len)
                {
                    var LengthNew = Buffers[channelid].Length + Len - GetReserveCount(channelid);
                    byte[] newBuffer = new byte[LengthNew];
                    //从源数组的某个索引开始复制元素到目标数组的指定索引：
                    Array.Copy(Buffers[channelid], 0, newBuffer, 0, DataCounts[channelid]);
                    Array.Copy(buffer, 0, newBuffer, DataCounts[channelid], Len);
                    DataCounts[channelid] += Len;
                    Buffers[channelid] = newBuffer;//数据更新
                }
                else
                {
                    //从源数组的某个索引开始复制元素到目标数组的指定索引：
                    Array.Copy(buffer, 0, Buffers[channelid], DataCounts[channelid], Len);
                    DataCounts[channelid] += Len;
                }
                // For example, appending 1000 bytes and then 1000 more gives 2000 bytes. One frame
                // is queued from bytes 0-1279, and the 720-byte remainder becomes the new buffer
                // and count.
                int nReadTimes = DataCounts[channelid] / SEND_FRAME_SIZE;
                if (nReadTimes > 0)
                {
                    for (int i = 0; i < nReadTimes; i++)
                    {
                        // Each queued frame gets its own args object and array.
                        var audioEvent = new AudioEventArgs(new byte[SEND_FRAME_SIZE], channelid, channelid + 1);
                        Array.Copy(Buffers[channelid], i * SEND_FRAME_SIZE, audioEvent.mData, 0, SEND_FRAME_SIZE);
                        Enqueue(channelid, audioEvent);
                    }
                    var lenNew = Buffers[channelid].Length - nReadTimes * SEND_FRAME_SIZE;
                    byte[] newData = new byte[lenNew];
                    Array.Copy(Buffers[channelid], nReadTimes * SEND_FRAME_SIZE, newData, 0, lenNew);
                    DataCounts[channelid] = lenNew;
                    Buffers[channelid] = newData;
                }
            }
            catch(Exception ex)
            {
                // An error, such as an out-of-range channel id, is logged and the appended bytes
                // are lost.
                LogUtil.log.Error("", ex);
            }
        }

        private void Enqueue(int channelid, AudioEventArgs audioEvent)
        {
            mAudioEventQueues[channelid].Enqueue(audioEvent);
        }

        public int getAudioEventQueueCount(int channelid)
        {
            return mAudioEventQueues[channelid].Count;
        }

        /// <summary>
        /// Returns false with a null result when the channel's queue is empty.
        /// </summary>
        public bool getAudioEventArgs(int channelid, out AudioEventArgs result)
        {
            return mAudioEventQueues[channelid].TryDequeue(out result);
        }
    }
}
