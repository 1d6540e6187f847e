extern alias record;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using SpeexCore = record::com.milefen.dorvatro.util.SpeexCore;
using DoubleChannelRecord = record::com.milefen.dorvatro.record.DoubleChannelRecord;
using SimpleRecord = record::com.milefen.dorvatro.record.SimpleRecord;
using InnerRecord = record::com.milefen.dorvatro.record.InnerRecord;
using MultiVideoConference = record::com.milefen.dorvatro.record.MultiVideoConference;
using ISingleRecordControl = record::com.milefen.dorvatro.record.ISingleRecordControl;

namespace Dorvatro.Tests
{
    /// <summary>
    /// The device paths of the capture program that run on the native stand-ins: capture ->
    /// record control -> AudioDataSend -> data receiver, the program run as the service runs it.
    /// </summary>
    public class NativeDevicePathTests
    {
        /// <summary>
        /// One frame is 1280 bytes, which is 640 16-bit samples. At 16000 Hz that is 40 ms.
        /// </summary>
        private const int Frame = 1280;

        private static Dictionary<string, string> Input(string pcm, int asioChannels = 2, string hidLog = null)
        {
            var env = new Dictionary<string, string> { { "DORVATRO_PCM_FILE", pcm }, { "DORVATRO_ASIO_CHANNELS", asioChannels.ToString() } };
            if (hidLog != null) env["DORVATRO_HID_LOG"] = hidLog;
            return env;
        }

        /// <summary>
        /// Saturates instead of wrapping. For example, 20000 + 20000 = 40000 gives 32767, and
        /// -40000 gives -32768.
        /// </summary>
        private static short Clamp(int value)
        {
            return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value));
        }

        /// <summary>the input with every sample passed through f</summary>
        private static byte[] Map(byte[] input, Func<short, short> f)
        {
            // The input is read as 16-bit samples, so its length is taken to be even.
            var output = new byte[input.Length];
            for (int i = 0; i < input.Length; i += 2)
            {
                short value = f(BitConverter.ToInt16(input, i));
                // Writes the low byte first and then the high byte, the order BitConverter reads
                // on a little-endian machine. For example, -2 becomes FE FF.
                output[i] = (byte)value;
                output[i + 1] = (byte)(value >> 8);
            }
            return output;
        }

        /// <summary>
        /// Each whole frame is a piece of the input, leaving out the all-zero frames a path inserts while
        /// a source has nothing yet. Checked per frame: a path with a bounded queue (MultieRecordBase)
        /// drops whole frames while its sender lags (its pool thread starts late on 2 CPUs).
        /// </summary>
        private static void AssertFramesOfInput(byte[] input, byte[] audio)
        {
            // Only whole frames are checked. A trailing partial frame is dropped.
            var frames = Enumerable.Range(0, audio.Length / Frame).Select(i => audio.Skip(i * Frame).Take(Frame).ToArray()).ToList();
            // Without this check, Assert.All over no frames would pass.
            Assert.NotEmpty(frames);
            Assert.All(frames.Where(f => f.Any(b => b != 0)), f => Assert.True(Harness.InLoop(input, f)));
        }

        /// <summary>
        /// Channels 0..n-1 carry the input with mic ids 1..n; channel n carries their mix (mic id 0):
        /// each mix frame is the clamped sum of the last frame of every channel sent before it (the
        /// frames arrive in the order they were sent).
        /// </summary>
        private static void AssertChannelsAndMix(Receiver rx, int n, byte[] input)
        {
            // Waits until every channel and the mix (channels 0..n) has at least 10 frames. f[0]
            // is the channel and f[1] the mic id.
            var frames = rx.WaitFrames(f => Enumerable.Range(0, n + 1).All(c => f.Count(x => x[0] == c.ToString()) >= 10));
            // Sorted as numbers, because string order would put "10" before "2".
            Assert.Equal(Enumerable.Range(0, n + 1).Select(c => c.ToString()), frames.Select(f => f[0]).Distinct().OrderBy(c => int.Parse(c)));
            // Channel c < n carries mic id c + 1, and the mix channel n carries 0.
            Assert.All(frames, f => Assert.Equal(int.Parse(f[0]) == n ? "0" : (int.Parse(f[0]) + 1).ToString(), f[1]));
            byte[][] audio = Enumerable.Range(0, n + 1).Select(rx.Audio).ToArray();
            Assert.All(audio.Take(n), a => AssertFramesOfInput(input, a));
            var count = new int[n + 1];
            var last = new int[n];
            // Replays the frames in arrival order. last[c] is the index of channel c's latest
            // frame, and count[c] is how many frames of c have been seen. For example, with n = 2
            // and arrival order 0, 0, 1, 2: mix frame 0 must be clamp(channel 0 frame 1 + channel
            // 1 frame 0), checked sample by sample.
            foreach (int c in frames.Select(f => int.Parse(f[0])))
            {
                if (c < n)
                {
                    last[c] = count[c]++;
                    continue;
                }
                for (int i = 0; i < Frame; i += 2)
                {
                    int sum = Enumerable.Range(0, n).Sum(ch => (int)BitConverter.ToInt16(audio[ch], last[ch] * Frame + i));
                    Assert.Equal(Clamp(sum), BitConverter.ToInt16(audio[n], count[n] * Frame + i));
                }
                count[n]++;
            }
        }

        private static void Send(int port, string text)
        {
            using (var client = new UdpClient())
            {
                byte[] bytes = Encoding.Default.GetBytes(text);
                client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void DefaultDeviceSendsTheChosenChannelMixOrDenoisedStream(int channelIndex)
        {
            string pcm = Harness.PcmFile();
            byte[] input = File.ReadAllBytes(pcm);
            // both sides of the stand-in carry the input: the mix is their clamped sum, the stand-in denoiser their average
            byte[] expected = channelIndex == 2 ? Map(input, s => Clamp(2 * s)) : input;
            using (var dir = new ProgramDir("default", c => c.cur_device.channel_index = channelIndex))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, env: Input(pcm)))
            {
                var frames = rx.WaitFrames(f => f.Count >= 10);
                // Each header is channel 0, mic id 1, "-", and the frame length of 1280 bytes.
                Assert.All(frames, f => Assert.Equal(new[] { "0", "1", "-", "1280" }, f));
                Assert.True(Harness.InLoop(expected, rx.Audio(0)));
            }
        }

        [Theory]
        [InlineData("inner")]
        [InlineData("multiplex")]
        [InlineData("M1")]
        public void SingleStreamDevicesSendTheInputOnChannel0(string deviceId)
        {
            string pcm = Harness.PcmFile();
            using (var dir = new ProgramDir(deviceId))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: deviceId, env: Input(pcm)))
            {
                var frames = rx.WaitFrames(f => f.Count >= 10);
                Assert.All(frames, f => Assert.Equal(new[] { "0", "1", "-", "1280" }, f));
                Assert.True(Harness.InLoop(File.ReadAllBytes(pcm), rx.Audio(0)));
                // The capture's start report carried code 0.
                Assert.Contains("started:0", capture.Descs());
            }
        }

        [Theory]
        [InlineData("m-audio", 4, "null")]
        [InlineData("default2L", 2, "null")]
        [InlineData("cerno", 2, "null")]
        [InlineData("undefined", 2, "0,1")]
        [InlineData("videoconference", 2, "null")]
        public void MultiChannelDevicesSendEachChannelAndTheirMix(string deviceId, int channels, string indexes)
        {
            string pcm = Harness.PcmFile();
            using (var dir = new ProgramDir(deviceId))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: deviceId, indexes: indexes, env: Input(pcm)))
            {
                // The test data gives "undefined" explicit channel indexes 0,1. The other devices
                // get the literal text "null".
                AssertChannelsAndMix(rx, channels, File.ReadAllBytes(pcm));
            }
        }

        [Theory]
        [InlineData("yuanpan2to2", "multi_no_status", 2)]
        [InlineData("yuanpan", "multi_no_status", 2)]
        [InlineData("yuanpan", "multi_with_status", 8)]
        public void MicArraySendsItsChannelsAndDrivesTheCueLight(string deviceId, string recordType, int channels)
        {
            string pcm = Harness.PcmFile();
            string hidLog = Path.GetTempFileName();
            using (var dir = new ProgramDir(deviceId, c => { c.cur_device.record_type = recordType; c.cur_device.channel_number = channels; }))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: deviceId, env: Input(pcm, channels, hidLog)))
            {
                AssertChannelsAndMix(rx, channels, File.ReadAllBytes(pcm));
                // the report as the code builds it, {0x00, 0x00, on/off}: report id 0, then the data
                Assert.Equal(new[] { "000001" }, File.ReadAllLines(hidLog));
                // closelight goes over the capture's command port. The light-off write happens
                // later, so the test waits for the second line.
                Capture.Command(dir, "closelight");
                Assert.Equal(new[] { "000001", "000000" }, Harness.WaitFor(() => File.ReadAllLines(hidLog), l => l.Length > 1, 10));
            }
            // Deleted only after the capture has ended and stopped writing.
            File.Delete(hidLog);
        }

        [Fact]
        public void ComDeviceTakesMicIdsFromSerialFramesThroughMicCfg()
        {
            string pcm = Harness.PcmFile();
            // frames "19 21 <id> 1 255 255" as the service forwards them (byte values as text); the id is field 2
            using (var dir = new ProgramDir("com", c => c.cur_device.com_port = "/dev/ttyS0,B,255,2:1"))
            using (var rx = new Receiver())
            {
                File.Delete(Path.Combine(dir.Dir, "mic.cfg"));
                // Serial id 3 is mapped to mic 7 (checked at 261). Id 5 has no entry and is sent
                // as 5.
                File.WriteAllText(Path.Combine(dir.Dir, "mic.cfg"), "[CONFIG]\r\n03=7\r\n");
                using (var capture = new Capture(dir, rx.Url, deviceId: "com", env: Input(pcm)))
                {
                    // The capture must already be sending before the serial frames go out,
                    // otherwise they reach no listener.
                    rx.WaitFrames(f => f.Count >= 3);
                    // config port - 2 is where the capture program takes forwarded serial frames.
                    Send(dir.Port - 2, "19 21 3 1 255 255");
                    rx.WaitFrames(f => f.Any(x => x[1] == "7"));
                    Send(dir.Port - 2, "19 21 5 1 255 255");
                    rx.WaitFrames(f => f.Any(x => x[1] == "5"));
                    // an id above MAX_MIC_ID (60) counts as no speaker: the last id stays
                    Send(dir.Port - 2, "19 21 61 1 255 255");
                    Assert.Contains("onUdpReceived id=0", Harness.WaitFor(() => dir.Log("dorvatro_audio_record.log"), l => l.Contains("onUdpReceived id=0"), 10));
                    // Counted after id 0 was logged, so the frames checked below all follow the
                    // out-of-range id.
                    int before = rx.Frames().Count;
                    var frames = rx.WaitFrames(f => f.Count >= before + 5);
                    Assert.All(frames, f => Assert.Equal("0", f[0]));
                    var mics = frames.Select(f => f[1]).Distinct().ToList();
                    // Mic 0 appears only before the first mapped id. After that, 7 and then 5 in
                    // that order.
                    Assert.Equal(new[] { "7", "5" }, mics.Where(m => m != "0"));
                    // The out-of-range id left the last id, 5, in place.
                    Assert.Equal("5", frames.Last()[1]);
                    Assert.True(Harness.InLoop(File.ReadAllBytes(pcm), rx.Audio(0)));
                    // Reading the serial port went through the service's com_read action.
                    Assert.Contains(capture.Reports, r => r == "{\"action\":\"com_read\" }");
                }
            }
        }

        [Fact]
        public void SpeexAueSendsEachBlockEncodedAndDecodesToTheInput()
        {
            // a tone whose pitch steps up every 1/8 s: Speex (quality 1) keeps its waveform, a decoded second
            // correlates about 0.92 with its place in the input (unrelated audio: about 0)
            var input = new byte[32000];
            for (int i = 0; i < 16000; i++)
            {
                // Integer division steps the pitch every 2000 samples, which is 1/8 s at 16000 Hz.
                // It goes from 200 Hz up to 200 + 37.5 × 7 = 462.5 Hz, with amplitude 8000, over
                // 16000 samples (1 s, 32000 bytes).
                short value = (short)(8000 * Math.Sin(2 * Math.PI * (200 + 37.5 * (i / 2000)) * i / 16000));
                input[2 * i] = (byte)value;
                input[2 * i + 1] = (byte)(value >> 8);
            }
            string pcm = Path.GetTempFileName();
            File.WriteAllBytes(pcm, input);
            using (var dir = new ProgramDir("default", c => c.cur_device.channel_index = 0))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, aue: "speex-16000", env: Input(pcm)))
            {
                // Every header carries the encoded block length FRAME_LEN[1] in place of 1280.
                var frames = rx.WaitFrames(f => f.Count >= 75);
                Assert.All(frames, f => Assert.Equal(new[] { "0", "1", "-", SpeexCore.FRAME_LEN[1].ToString() }, f));
                Assert.Contains("Aue=speex-16000", rx.Lines("headers.log").Single());
                // Audio that arrived after the counted frames is cut off, so the stream divides
                // into whole blocks.
                byte[] encoded = rx.Audio(0).Take(frames.Count * SpeexCore.FRAME_LEN[1]).ToArray();
                int handle = SpeexCore.decodeInit(0);
                // Each block decodes to 640 bytes (320 samples, 20 ms). The check at 303 requires
                // every block to decode to full length.
                var decoded = new byte[frames.Count * 640];
                Assert.Equal(decoded.Length, SpeexCore.decode(handle, encoded, encoded.Length, decoded, decoded.Length));
                // Releases the decoder handle taken at 301.
                SpeexCore.decodeFini(handle);
                // Skips the first 20 decoded blocks (12800 bytes) and compares one second (32000
                // bytes). This needs at least 70 blocks, and waiting for 75 leaves room: 75 × 640
                // = 48000 ≥ 44800.
                Assert.True(BestCorrelation(input, decoded.Skip(640 * 20).Take(32000).ToArray()) > 0.8);
            }
            File.Delete(pcm);
        }

        /// <summary>the highest normalised correlation of part with any piece of the looped input</summary>
        private static double BestCorrelation(byte[] input, byte[] part)
        {
            int n = input.Length / 2;
            // The input is repeated twice, so a window starting anywhere in the first copy can run
            // past its end. part must be no longer than the input.
            double[] x = Enumerable.Range(0, 2 * n).Select(i => (double)BitConverter.ToInt16(input, 2 * (i % n))).ToArray();
            double[] y = Enumerable.Range(0, part.Length / 2).Select(i => (double)BitConverter.ToInt16(part, 2 * i)).ToArray();
            // best starts at 0, so a negative correlation counts as 0. An all-zero part gives 0/0
            // = NaN, which fails a "> 0.8" check.
            double yy = y.Sum(v => v * v), best = 0;
            // Costs n × length of part multiply-adds, which is 16000 × 16000 for the one-second
            // case.
            for (int start = 0; start < n; start++)
            {
                double xy = 0, xx = 0;
                for (int i = 0; i < y.Length; i++)
                {
                    xy += x[start + i] * y[i];
                    xx += x[start + i] * x[start + i];
                }
                best = Math.Max(best, xy / Math.Sqrt(xx * yy));
            }
            return best;
        }

        [Fact]
        public void DefaultCaptureReportsRecordingAndDisposeEndsIt()
        {
            var simple = new SimpleRecord(Harness.InProcess("default"));
            Assert.Equal(0, simple.start(16000, 0));
            // Read before stop, and asserted after it, so a failed check does not leave the
            // capture running.
            bool recording = simple.isRecording();
            Assert.Equal(0, simple.stop());
            Assert.True(recording);
            Assert.False(simple.isRecording());

            var capture = new DoubleChannelRecord(0);
            int frames = 0;
            // Frames arrive on the capture's thread, hence the interlocked counter.
            capture.AudioBuffReceived += (s, e) => Interlocked.Increment(ref frames);
            Assert.Equal(0, capture.start(16000, 0));
            try
            {
                Assert.True(capture.isRecording());
                Assert.True(Harness.WaitFor(() => frames, n => n > 0, 5) > 0);
                // disposed without stop: the native capture ends
                capture.Dispose();
                int after = frames;
                Thread.Sleep(300);
                // No frame may arrive in the 300 ms after Dispose.
                Assert.Equal(after, frames);
            }
            finally
            {
                // Runs however the try ends, including after Dispose.
                capture.stop();
            }
        }

        [Fact]
        public void FailedEngineStartIsReportedAndLeavesNothingCapturing()
        {
            // the multiplex engine runs once: a second start fails
            Type multiplex = typeof(SimpleRecord).Assembly.GetType("com.milefen.dorvatro.record.MultiplexRecord");
            var first = (ISingleRecordControl)Activator.CreateInstance(multiplex, Harness.InProcess("multiplex"));
            var second = (ISingleRecordControl)Activator.CreateInstance(multiplex, Harness.InProcess("multiplex"));
            Assert.Equal(0, first.start(16000, 0));
            // The second engine start must fail while the first one runs.
            Assert.NotEqual(0, second.start(16000, 0));
            Assert.False(second.isRecording());
            first.stop();

            // the video conference's left (AComeAPI) capture fails after its right one started
            var conference = new MultiVideoConference(Harness.InProcess("videoconference"));
            int frames = 0;
            conference.AudioBuffReceived += (s, e) => Interlocked.Increment(ref frames);
            Environment.SetEnvironmentVariable("DORVATRO_ACOME_START_FAIL", "1");
            try
            {
                Assert.NotEqual(0, conference.start(2, ""));
                int after = frames;
                Thread.Sleep(300);
                // After the failed start, the right-hand capture that had started must send
                // nothing more.
                Assert.Equal(after, frames);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DORVATRO_ACOME_START_FAIL", null);
                conference.stop();
            }
        }

        [Fact]
        public void InnerCapturesKeepTheirCallbacksAndCutEveryFrame()
        {
            var first = new InnerRecord(Harness.InProcess("inner"));
            int frames = 0;
            first.AudioBuffReceived += (s, e) => Interlocked.Increment(ref frames);
            Assert.Equal(0, first.start());
            try
            {
                // a second instance (another channel) while the first captures
                var second = new InnerRecord(Harness.InProcess("inner"), 1, 2);
                // A full collection with finalizers run between two passes. Frames must keep
                // coming after it, so the callbacks handed to native capture must stay referenced.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                int before = frames;
                Thread.Sleep(500);
                Assert.True(frames > before);

                // native chunks longer than a frame (3 x 4000 bytes): every whole frame is sent at once
                var sent = new List<byte>();
                second.AudioBuffReceived += (s, e) => sent.AddRange(e.mData);
                byte[] input = File.ReadAllBytes(Harness.PcmFile(6000));
                // Pinned so the addresses passed to recordMsg stay valid until Free.
                var handle = System.Runtime.InteropServices.GCHandle.Alloc(input, System.Runtime.InteropServices.GCHandleType.Pinned);
                var recordMsg = typeof(InnerRecord).GetMethod("recordMsg", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                for (int i = 0; i < 3; i++)
                {
                    // recordMsg is private, so it is called by reflection as the native side would
                    // call it: chunk i starts 4000 × i bytes into the input.
                    recordMsg.Invoke(second, new object[] { IntPtr.Zero, 0, handle.AddrOfPinnedObject() + 4000 * i, 4000 });
                }
                handle.Free();
                // 3 × 4000 = 12000 bytes give 9 whole frames (11520 bytes) in input order. The
                // remaining 480 bytes are not sent yet.
                Assert.Equal(input.Take(9 * Frame), sent);
            }
            finally
            {
                first.stop();
            }
        }

        [Fact]
        public void InnerCaptureFillsSilenceOnceAndRestartsOnceOnEachDeviceChange()
        {
            var settings = Harness.InProcess("inner");
            // No data for 200 ms starts the silence filler.
            settings.mConfig.inner_no_data_timeout = 200;
            // the source plays 0.2 s once per capture start, then sends nothing
            Environment.SetEnvironmentVariable("DORVATRO_PCM_FILE", Harness.PcmFile(3200));
            Environment.SetEnvironmentVariable("DORVATRO_PCM_ONCE", "1");
            var inner = new InnerRecord(settings);
            try
            {
                Assert.Equal(0, inner.start());
                // no handler yet while the silence timeout passes; the silence filler goes on
                Thread.Sleep(700);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                var silent = new System.Collections.Concurrent.ConcurrentQueue<long>();
                // Only all-zero frames are timestamped. Frames carrying the input do not count as
                // silence.
                inner.AudioBuffReceived += (s, e) => { if (e.mData.All(b => b == 0)) silent.Enqueue(watch.ElapsedMilliseconds); };
                Assert.NotEmpty(Harness.WaitFor(() => silent, q => q.Count > 0, 1));
                // Thread count from Linux /proc, taken as the baseline before the device changes.
                int threads = Directory.GetDirectories("/proc/self/task").Length;
                for (int i = 1; i <= 3; i++)
                {
                    // a new default device, polled once a second: the capture restarts
                    Environment.SetEnvironmentVariable("DORVATRO_ACOME_DEVICE_ID", "{stand-in-device-" + i + "}");
                    // Each change outlasts the once-a-second poll. The last wait is longer so the
                    // final restart has settled before counting.
                    Thread.Sleep(i < 3 ? 1100 : 2200);
                }
                long from = watch.ElapsedMilliseconds;
                Thread.Sleep(1000);
                // one silence filler (a silent frame per 40 ms) and one device monitor, as before the changes
                Assert.InRange(silent.Count(t => t >= from && t < from + 1000), 15, 26);
                // Restarts must not leave extra threads behind.
                Assert.InRange(Directory.GetDirectories("/proc/self/task").Length, 0, threads);
            }
            finally
            {
                inner.stop();
                // These variables are process-wide and would otherwise reach later tests.
                foreach (string name in new[] { "DORVATRO_PCM_FILE", "DORVATRO_PCM_ONCE", "DORVATRO_ACOME_DEVICE_ID" })
                {
                    Environment.SetEnvironmentVariable(name, null);
                }
            }
        }

        [Fact]
        public void OpenWctSendsTheSeparatedStreamOnChannel0WithTheTalkingMic()
        {
            string pcm = Harness.PcmFile();
            byte[] input = File.ReadAllBytes(pcm);
            using (var dir = new ProgramDir("m-audio", c => c.open_wct = true))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: "m-audio", env: Input(pcm)))
            {
                var frames = rx.WaitFrames(f => f.Count >= 5);
                Assert.All(frames, f => Assert.Equal("0", f[0]));
                // With the separated stream, the talking mic is one of the four m-audio channels.
                Assert.All(frames, f => Assert.Contains(f[1], new[] { "1", "2", "3", "4" }));
                AssertFramesOfInput(input, rx.Audio(0));
            }
        }
    }
}
