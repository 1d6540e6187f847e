using NAudio.Wave;
using System;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// NAudio 1.10 has no GetAsInterleavedShortSamples: this one takes NAudio's own interleaved
    /// float samples of all input buffers and scales them back to 16 bits.
    /// </summary>
    public static class AsioAudioAvailableEventArgsExtensions
    {
        public static short[] GetAsInterleavedShortSamples(this AsioAudioAvailableEventArgs e)
        {
            float[] samples = new float[e.InputBuffers.Length * e.SamplesPerBuffer];
            e.GetAsInterleavedSamples(samples);
            short[] shorts = new short[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                shorts[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(samples[i] * short.MaxValue)));
            }
            return shorts;
        }
    }
}
