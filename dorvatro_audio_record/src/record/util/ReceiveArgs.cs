using System;

namespace com.milefen.dorvatro.record.util
{
    /// <summary>
    /// One audio frame received from a multicast group, with its channel and mic id.
    /// </summary>
    public class ReceiveArgs : EventArgs
    {
        public ReceiveArgs(int channelId, int micId, string host, byte[] data, long id)
        {
            this.mChannelId = channelId;
            this.mMicId = micId;
            this.mHost = host;
            this.mData = data;
            this.id = id;
        }

        public int mChannelId { get; set; }

        public int mMicId { get; set; }

        // the multicast group address
        public string mHost { get; set; }

        public byte[] mData { get; set; }

        public long id { get; set; }
    }
}
