/*
 * Runs the capture executable as its own process through ProgramDir and Capture, with a Receiver
 * as the data URL, and checks what the program reports, what the Receiver logs and which files it
 * leaves. Each test builds a program folder from a config tweaked by a lambda, starts the program
 * against the Receiver and then reads the report descriptions, frames, header lines, saved files
 * and the program's own log. Input points the program at a PCM file through environment variables,
 * so the received audio can be matched against that file. The using blocks dispose in reverse
 * order, so the capture process ends before its receiver and folder go away.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Dorvatro.Tests
{
    /// <summary>The capture program's start, stream, save, commands and end, run as the service runs it.</summary>
    public class CaptureProgramTests
    {
        /// <summary>
        /// Builds the environment for one run: DORVATRO_PCM_FILE names the PCM file to feed in, and
        /// DORVATRO_PCM_ONCE=1 is added only when once is true, so with once false the key is
        /// absent rather than set to another value.
        /// </summary>
        private static Dictionary<string, string> Input(string pcm, bool once = false)
        {
            var env = new Dictionary<string, string> { { "DORVATRO_PCM_FILE", pcm } };
            if (once) env["DORVATRO_PCM_ONCE"] = "1";
            return env;
        }

        [Fact]
        public void StartReportsAndStreamsTheInputWithItsHeaders()
        {
            string pcm = Harness.PcmFile();
            using (var dir = new ProgramDir("default", c => c.cur_device.channel_index = 0))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, env: Input(pcm)))
            {
                // WaitReport returns the descriptions seen so far once one starting with micids
                // shows up; the first three must come in exactly this order.
                var descs = capture.WaitReport("micids");
                Assert.Equal(new[] { "created:0", "started:0", "micids:0" }, descs.Take(3));
                var frames = rx.WaitFrames(f => f.Count >= 20);
                // Each frame is a string array of channel, mic id, sequence field and byte count;
                // with send_sn off the sequence field must be "-", and every one of the first 20
                // frames must carry 1280 bytes.
                Assert.All(frames, f => Assert.Equal(new[] { "0", "1", "-", "1280" }, f));
                Assert.True(Harness.InLoop(File.ReadAllBytes(pcm), rx.Audio(0)));
                // The Receiver writes one tab-separated header line per connection, so Single()
                // also fails if the program connected more than once.
                Assert.Equal("Client-Tag=tag1\tsend-sn=False\tAue=pcm\taudio-Tag=master", rx.Lines("headers.log").Single());
                // The last report is JSON carried inside a string, hence the escaped quotes around
                // micids and its value.
                Assert.Contains("\\\"micids\\\":\\\"1\\\"", capture.Reports.Last());
            }
        }

        [Fact]
        public void SendSnPutsABigEndianSequenceNumberBeforeTheAudio()
        {
            using (var dir = new ProgramDir("default", c => { c.send_sn = true; c.cur_device.channel_index = 0; }))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url))
            {
                var frames = rx.WaitFrames(f => f.Count >= 5);
                // With send_sn on, the third field holds the number the Receiver read ahead of the
                // audio, counting 1 to 5 with no gap over the first five frames.
                Assert.Equal(new[] { "1", "2", "3", "4", "5" }, frames.Take(5).Select(f => f[2]));
                Assert.Contains("send-sn=True", rx.Lines("headers.log").Single());
            }
        }

        [Fact]
        public void TooFewArgumentsEndWithoutCapturing()
        {
            using (var dir = new ProgramDir())
            {
                // Only five arguments follow the executable, so the argument check must reject
                // them, the process must end on its own within 20 s, and no start of recording may
                // be logged.
                var process = ProgramDir.Run("mono", Path.Combine(dir.Dir, "dorvatro_audio_record.exe") + " normal false websocket ws://127.0.0.1:1/rec default", dir.Dir);
                Assert.True(process.WaitForExit(20000));
                Assert.Contains("checkArgs error", dir.Log("dorvatro_audio_record.log"));
                Assert.DoesNotContain("start record", dir.Log("dorvatro_audio_record.log"));
            }
        }

        [Fact]
        public void SaveWritesTheClientTagFileAndAppendKeepsTheFirstRun()
        {
            string pcm = Harness.PcmFile();
            using (var dir = new ProgramDir("default", c => { c.save_pcm = true; c.cur_device.channel_index = 0; }))
            using (var rx = new Receiver())
            {
                // The saved file is named after the client tag and placed in the configured
                // savePath.
                string saved = Path.Combine(dir.Config.savePath, "rec1.pcm");
                using (var capture = new Capture(dir, rx.Url, clientTag: "rec1", isSave: "1", env: Input(pcm)))
                {
                    // 12800 bytes are ten 1280-byte frames; leaving the using block right after
                    // ends the first run.
                    Harness.WaitFor(() => File.Exists(saved) ? new FileInfo(saved).Length : 0, n => n >= 12800, 20);
                }
                byte[] first = File.ReadAllBytes(saved);
                Assert.True(Harness.InLoop(File.ReadAllBytes(pcm), first));
                // Beside the tagged file, exactly one record_0_*.pcm file must be in the log
                // folder after the first run.
                Assert.Single(Directory.GetFiles(Path.Combine(dir.Dir, "log"), "record_0_*.pcm"));

                // A second run with the same tag and isAppend 1 must grow the file by at least
                // another 12800 bytes while its first bytes stay as the first run wrote them.
                using (var capture = new Capture(dir, rx.Url, clientTag: "rec1", isSave: "1", isAppend: "1", env: Input(pcm)))
                {
                    Harness.WaitFor(() => new FileInfo(saved).Length, n => n >= first.Length + 12800, 20);
                }
                Assert.Equal(first, File.ReadAllBytes(saved).Take(first.Length));
            }
        }

        [Fact]
        public void UdpCommandsAddAndRemoveAReceiverAndStop()
        {
            using (var dir = new ProgramDir())
            using (var rx = new Receiver())
            using (var rx2 = new Receiver())
            using (var capture = new Capture(dir, rx.Url, clientTag: "first"))
            {
                // The first stream is awaited so the program is already sending when the add
                // command arrives.
                rx.WaitFrames(f => f.Count > 0);
                // The startEvent gives the added receiver its own client tag, which must then
                // appear in that receiver's single header line.
                Capture.Command(dir, "{\"action\":\"addNewclient\",\"url\":\"" + rx2.Url + "\",\"startEvent\":{\"url\":\"" + rx2.Url + "\",\"clientTag\":\"second\",\"aue\":\"pcm\",\"audioTag\":\"master\"}}");
                Assert.NotEmpty(rx2.WaitFrames(f => f.Count >= 10));
                Assert.Contains("Client-Tag=second", rx2.Lines("headers.log").Single());

                Capture.Command(dir, "{\"action\":\"removeNewclient\",\"url\":\"" + rx2.Url + "\"}");
                // Counts are taken one second apart: after removeNewclient the second receiver's
                // count must stay fixed while the first keeps growing, so only the named URL is
                // dropped.
                System.Threading.Thread.Sleep(1000);
                int removed = rx2.Frames().Count;
                int kept = rx.Frames().Count;
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(removed, rx2.Frames().Count);
                Assert.True(rx.Frames().Count > kept);

                // After stop the first receiver's count must freeze across a second as well, and
                // the program must log that its websocket closed.
                Capture.Command(dir, "{\"action\":\"stop\"}");
                System.Threading.Thread.Sleep(1000);
                int stopped = rx.Frames().Count;
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(stopped, rx.Frames().Count);
                Assert.Contains("websocket close ok", dir.Log("dorvatro_audio_record.log"));
            }
        }

        [Fact]
        public void DataThatStopsIsReportedAsTimeoutOnce()
        {
            // With the once flag set, the PcmFile(8000) input ends after one pass, and
            // receive_data_max_timeout is 1, so the stalled input has to be reported as a timeout.
            using (var dir = new ProgramDir("default", c => c.receive_data_max_timeout = 1))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, env: Input(Harness.PcmFile(8000), once: true)))
            {
                capture.WaitReport("timeout");
                // The extra two seconds leave room for a repeated timeout to appear; the assert
                // then requires exactly one timeout description.
                System.Threading.Thread.Sleep(2000);
                Assert.Equal(new[] { "timeout:16" }, capture.Descs().Where(d => d.StartsWith("timeout")));
            }
        }

        [Fact]
        public void ARefusingDataUrlEndsTheProgramWithDisconnect()
        {
            // FreePorts(1) gives a port with no listener, so every connect is refused; a fail
            // count of 1 and a 100 ms delay make the program give up soon.
            using (var dir = new ProgramDir("default", c => { c.ws_connect_fail_max_count = 1; c.ws_connect_delay = 100; }))
            using (var capture = new Capture(dir, "ws://127.0.0.1:" + ProgramDir.FreePorts(1) + "/rec"))
            {
                // The program must exit on its own within 40 s and report disconnect:0 and a
                // description starting with stoped:.
                Assert.True(capture.Process.WaitForExit(40000));
                var descs = capture.Descs();
                Assert.Contains("disconnect:0", descs);
                Assert.Contains(descs, d => d.StartsWith("stoped:"));
            }
        }

        [Fact]
        public void ARefusingDataUrlKeepsSavingUntilSaveMaxDuration()
        {
            // Same refused URL, but with saving on and saveMaxDuration 0 the program must still
            // exit, log the keep-saving line and leave kept.pcm in savePath.
            using (var dir = new ProgramDir("default", c => { c.ws_connect_fail_max_count = 1; c.ws_connect_delay = 100; }))
            using (var capture = new Capture(dir, "ws://127.0.0.1:" + ProgramDir.FreePorts(1) + "/rec", clientTag: "kept", isSave: "1", saveMaxDuration: "0"))
            {
                Assert.True(capture.Process.WaitForExit(40000));
                Assert.Contains("disconnect:0", capture.Descs());
                Assert.Contains("继续录音，只保存音频", dir.Log("dorvatro_audio_record.log"));
                Assert.True(File.Exists(Path.Combine(dir.Config.savePath, "kept.pcm")));
            }
        }
    }
}
