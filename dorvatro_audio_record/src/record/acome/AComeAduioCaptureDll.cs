using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.record.acome
{
    public enum AComeBitFormatType
    {
        AComeBitFormatUnknown = -1,
        AComeBitFormatInt = 0,   //整型格式，一般 8bit为 uint8_t, 16bit ~ 24bit 为 int16_t, 32bit 为 int
        AComeBitFormatFloat = 1, //float格式，数值范围 [-1, 1]
        AComeBitFormatNUM = 2,
    }

    /// <summary>
    /// The layout must match the native struct byte for byte. Pack 4 sets the padding after the
    /// final ushort field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct AComePcmFormat
    {
        public AComeBitFormatType eSampleType; //采样值格式
        public ushort nChannels; //声道数量
        public ushort wBits; //表示采样值的bit数
        public uint sampleRate; //采样率
        public uint dwChannelMask; //声道信息
        public ushort wValidBitsPerSample; //采样值实际使用的有效bit数
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct tagAComeDeviceList
    {
        /// <summary>
        /// A managed string array inside a sequential struct cannot be marshalled as an inline
        /// field, so this struct has to be handled by hand.
        /// </summary>
        private string[] dev_list_desc;

        private int count;
    }
}
