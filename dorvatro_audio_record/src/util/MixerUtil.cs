/*
 * Mixes several equal-length buffers of 16-bit little-endian PCM into one buffer. Samples at the
 * same position are added, and each sum is clamped to the short range. The two-argument overload
 * fills a buffer the caller supplies and returns the number of bytes it filled. The one-argument
 * overload sizes a new buffer from the first input, calls the two-argument overload and logs any
 * exception instead of throwing it.
 */
using System;

namespace com.milefen.dorvatro.util
{
    public class MixerUtil
    {
        /// <summary>
        /// 混合之后的值，可能大于32767或小于-32768，所以在返回的时候，需要对赋值后的outBuffer进行检查。
        /// </summary>
        /// <param name="buffers"></param>
        /// <param name="outBuffer"></param>
        /// https://www.codeproject.com/Questions/355143/Sound-mixing-with-WASAPI-in-Csharp / C++ sample
        public static int mixPcmData(byte[][] buffers, byte[] outBuffer)
        {
            // Returning 0 here leaves outBuffer untouched, so callers must check the result before
            // trusting the buffer.
            if (buffers == null || buffers.Length == 0 || outBuffer == null)
            {
                return 0;
            }

            for (int i = 0; i < buffers.Length; i++)
            {
                //每个buf的长度必须与outbuffer的长度一致。
                if (buffers[i].Length != outBuffer.Length)
                {
                    // One length mismatch rejects the whole mix before anything is written.
                    return 0;
                }
            }

            int  buffercount = buffers.Length;
            // Integer division means an odd byte count leaves the last byte of outBuffer
            // unchanged, because only whole byte pairs are read and written.
            int shortcount = outBuffer.Length / 2;
            //将buffers每相邻的两个byte转换为一个short
            short[][] shortbuffers = new short[buffercount][];
            for (int i = 0; i < buffercount; i++)
            {
                shortbuffers[i] = new short[shortcount];
            }
            for (int i = 0; i < buffercount; i++)
            {
                for (int j = 0; j < shortcount; j++)
                {
                    // The low byte comes first: bytes 0x34, 0x12 give 0x1234, and bytes 0xFF, 0xFF
                    // give -1 after the cast to short.
                    shortbuffers[i][j] = (short)(((buffers[i][j * 2]) & 0xff) | (((buffers[i][j * 2 + 1]) & 0xff) << 8));
                }
            }

            //混合shortbuffers到outbuffer
            short[] resbuffer = new short[shortcount];
            for (int i = 0; i < shortcount; i++)
            {
                // The sum is kept in an int, so totals beyond the short range survive until they
                // are clamped.
                int summary = 0;
                for (int j = 0; j < buffercount; j++)
                {
                    summary = summary + shortbuffers[j][i];
                }

                // Example: samples 30000 and 10000 sum to 40000 and are stored as 32767, while
                // -20000 and -20000 are stored as -32768.
                resbuffer[i] = (short)Math.Max(Int16.MinValue, Math.Min(summary, Int16.MaxValue));
            }

            //转换为byte
            for (int i = 0; i < shortcount; i++)
            {
                outBuffer[i * 2] = (byte)(resbuffer[i] & 0xff);
                // For a sample of -1 the masked int is 0xFF00, so the high byte written is 0xFF
                // and the pair round-trips to the same sample.
                outBuffer[i * 2 + 1] = (byte)((resbuffer[i] & 0xff00) >> 8);
            }

            return outBuffer.Length;
        }

        public static byte[] mixPcmData(byte[][] buffers)
        {
            if (buffers.Length == 0) return new byte[0];
            // The output length follows buffers[0]. If any other input has a different length, the
            // inner call returns 0 and this zero-filled array is returned. A null element throws
            // during the length check, before any write, so the logged case also returns zeros.
            byte[] resBuffers = new byte[buffers[0].Length];
            try
            {
                mixPcmData(buffers, resBuffers);
            }catch(Exception ee)
            {
                LogUtil.Error("mixPcmData",ee);
            }
            return resBuffers;
        }
    }
}
