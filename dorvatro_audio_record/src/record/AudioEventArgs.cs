using System;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// One block of 16-bit PCM from a capture source, with the channel and microphone it belongs to.
    /// </summary>
    public class AudioEventArgs : EventArgs
    {
        public byte[] mData;
        public int mChannelId;
        public int mMicId;
        //已填充的数据长度
        public int mDataLength;
        public long id;
        //设备序号
        public int mDeviceId;

        public AudioEventArgs()
        {
        }

        public AudioEventArgs(byte[] data, int channelId, int micId)
        {
            this.mData = data;
            this.mChannelId = channelId;
            this.mMicId = micId;
        }
    }
}
