using System;
using System.Collections.Generic;

namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// Speex-wb encoding over SpeexCore: one encoder per sample rate, kept for the life of the process.
    /// A 640-byte block (320 samples, one frame) encodes to SpeexCore.FRAME_LEN[quality] bytes.
    /// </summary>
    public class SpeexTool
    {
        private static Dictionary<int, int> mEncoders = new Dictionary<int, int>();

        /// <summary>
        /// Returns the encoded bytes, or null when nothing could be encoded.
        /// </summary>
        public static byte[] encode(byte[] data, int sampleRate, int quality)
        {
            lock (mEncoders)
            {
                int handle;
                if (!mEncoders.TryGetValue(sampleRate, out handle))
                {
                    handle = SpeexCore.encodeInit(0);
                    if (handle == 0)
                    {
                        return null;
                    }
                    mEncoders[sampleRate] = handle;
                }
                byte[] buffer = new byte[SpeexCore.FRAME_LEN[quality]];
                int len = SpeexCore.encode(handle, data, data.Length, buffer.Length, (short)quality, buffer);
                if (len <= 0)
                {
                    return null;
                }
                byte[] result = new byte[len];
                Array.Copy(buffer, result, len);
                return result;
            }
        }
    }
}
