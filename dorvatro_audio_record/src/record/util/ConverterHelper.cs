using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.record.util
{
    /// <summary>
    /// Hex text conversions for the device protocols; most hand on to StringHepler.
    /// </summary>
    public class ConverterHelper
    {
        /// <summary>
        /// "0A1F" (spaces allowed) gives {0x0A, 0x1F}.
        /// </summary>
        public static byte[] hexStrToByte(string hex)
        {
            return StringHepler.String16ToByte(hex);
        }

        /// <summary>
        /// Upper-case hex, no separators: {0x0A, 0x1F} gives "0A1F".
        /// </summary>
        public static string byteToHexStr(byte[] data)
        {
            return StringHepler.ByteToString16(data);
        }

        /// <summary>
        /// Hex text to its value, 0 when it is not hex.
        /// </summary>
        public static int To10(string hex)
        {
            return StringHepler.To10(hex);
        }

        /// <summary>
        /// Two bytes as 4 hex chars, byte 0 first. Kept to local variables: it is called from one
        /// receive thread per channel, and StringHepler shares its buffers between calls.
        /// </summary>
        public static string Bytes2ToString(byte[] data)
        {
            return data[0].ToString("X2") + data[1].ToString("X2");
        }
    }
}
