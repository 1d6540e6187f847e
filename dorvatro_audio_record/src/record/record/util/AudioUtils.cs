using System;

namespace com.milefen.dorvatro.record.record.util
{
    /// <summary>
    /// 16-bit little-endian PCM helpers.
    /// </summary>
    public class AudioUtils
    {
        /// <summary>
        /// De-interleaves stereo: first gets samples 0, 2, 4 ..., second gets 1, 3, 5 ...
        /// </summary>
        public static void splitData(byte[] data, byte[] first, byte[] second)
        {
            for (int i = 0, idx = 0; i + 3 < data.Length; i += 4, idx += 2)
            {
                first[idx] = data[i];
                first[idx + 1] = data[i + 1];
                second[idx] = data[i + 2];
                second[idx + 1] = data[i + 3];
            }
        }

        /// <summary>
        /// Multiplies every sample by factor in place, clamped to the 16-bit range.
        /// </summary>
        public static void IncreaseVolume(byte[] data, int factor)
        {
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                int sample = BitConverter.ToInt16(data, i) * factor;
                sample = Math.Max(short.MinValue, Math.Min(short.MaxValue, sample));
                data[i] = (byte)sample;
                data[i + 1] = (byte)(sample >> 8);
            }
        }

        /// <summary>
        /// Takes one channel out of interleaved samples as little-endian bytes, samplesPerChannel
        /// samples long.
        /// </summary>
        public static byte[] splitInterleavedByteSamples(short[] samples, uint samplesPerChannel, uint channel, uint channelCount)
        {
            byte[] data = new byte[samplesPerChannel * 2];
            for (uint i = 0; i < samplesPerChannel; i++)
            {
                short sample = samples[i * channelCount + channel];
                data[i * 2] = (byte)sample;
                data[i * 2 + 1] = (byte)(sample >> 8);
            }
            return data;
        }
    }
}
