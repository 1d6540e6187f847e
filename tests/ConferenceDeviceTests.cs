/*
 * Runs the capture program against separate device processes that speak each conference device's
 * protocol, and checks what reaches the Receiver: the mic id on every channel, the settled tail of
 * each channel's audio, and the commands the device process printed as received. Device starts
 * that process, collects its output on a background thread and blocks until it prints ready;
 * helpers write per-test data files into the program folder, make test tones, sum up the last mic
 * id per channel and cut a channel's last second. Most tests go through ProgramDir and Capture as
 * the service would, with device and program started in the order each case needs; a few build
 * recorders in-process from Harness.InProcess so start, stop and Dispose can be called directly.
 */
extern alias record;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using MultieRecordBoschCCS1000D = record::com.milefen.dorvatro.record.MultieRecordBoschCCS1000D;
using MultieRecordTaidenDante = record::com.milefen.dorvatro.record.MultieRecordTaidenDante;

namespace Dorvatro.Tests
{
    /// <summary>The conference-device paths of the capture program, run as the service runs it, against stubs/Devices.</summary>
    public class ConferenceDeviceTests
    {
        /// <summary>The device stand-in as a process; Lines is what it printed (what it received and answered).</summary>
        private sealed class Device : IDisposable
        {
            private readonly Process process;
            /// <summary>
            /// Filled by the reader thread while tests read it, hence a concurrent queue.
            /// </summary>
            private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

            public Device(string args)
            {
                // The device program is run under mono from the build output with the per-device
                // arguments.
                process = ProgramDir.Run("mono", Path.Combine(ProgramDir.Bin, "dorvatro_device_standin.exe") + " " + args);
                // The background thread drains the output until it closes and does not keep the
                // test process alive.
                new Thread(() =>
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null) lines.Enqueue(line);
                }) { IsBackground = true }.Start();
                // Construction blocks until the device prints ready, so a test can talk to it as
                // soon as the constructor returns.
                Assert.Contains("ready", Wait("ready"));
            }

            /// <summary>
            /// A snapshot copy, so it can be searched while the reader keeps adding lines.
            /// </summary>
            public List<string> Lines { get { return lines.ToList(); } }

            public List<string> Wait(string line, int seconds = 15)
            {
                // Polls for up to the given seconds until one printed line equals the text
                // exactly, and returns the lines seen.
                return Harness.WaitFor(() => Lines, l => l.Contains(line), seconds);
            }

            public void Dispose()
            {
                // Kill throws InvalidOperationException when the process has already ended; that
                // case is ignored.
                try { process.Kill(); } catch (InvalidOperationException) { }
                process.WaitForExit(2000);
            }
        }

        private static Dictionary<string, string> Input(string pcm)
        {
            // Only the PCM file is set, without the once flag.
            return new Dictionary<string, string> { { "DORVATRO_PCM_FILE", pcm } };
        }

        /// <summary>Replaces a data file of the program folder (a link to bin/) with the test's own.</summary>
        private static void Write(ProgramDir dir, string name, string text)
        {
            // Deleting first removes the link, so the write makes a new file in the program folder
            // instead of changing the shared file in bin/.
            File.Delete(Path.Combine(dir.Dir, name));
            File.WriteAllText(Path.Combine(dir.Dir, name), text);
        }

        private static string Tone(int rate, int hz, double level)
        {
            // A unique temp name per call keeps the tones of different tests apart.
            string path = Path.Combine(Path.GetTempPath(), "dorvatro-tone-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".pcm");
            // One second of tone: rate samples, each a 16-bit sine value of the given peak level;
            // at 16000 Hz that is 32000 bytes, or 25 frames of 1280.
            File.WriteAllBytes(path, Enumerable.Range(0, rate).SelectMany(i => BitConverter.GetBytes((short)(level * Math.Sin(2 * Math.PI * hz * i / rate)))).ToArray());
            return path;
        }

        /// <summary>Each channel's last mic id, "channel:mic" in channel order.</summary>
        private static string MicIds(List<string[]> frames)
        {
            // Groups frames by channel and takes the mic id of each channel's latest frame;
            // channel 0 frames with mics 0,3,3 and channel 1 with 5 give "0:3 1:5".
            return string.Join(" ", frames.GroupBy(f => int.Parse(f[0])).OrderBy(g => g.Key).Select(g => g.Key + ":" + g.Last()[1]));
        }

        /// <summary>
        /// The last second of a channel's audio (25 frames of 1280 bytes, the last frame left out in case it is still being
        /// written): the start can hold silent frames the program pads with before the device's data arrives, and frames it
        /// drops while its threads start up.
        /// </summary>
        private static byte[] Tail(byte[] audio)
        {
            // Rounds down to whole frames and drops the last one: 100000 bytes give 78 × 1280 =
            // 99840, minus 1280 is 98560, so bytes 66560 to 98560 are taken; fewer than 26 whole
            // frames give an empty array.
            int end = audio.Length / 1280 * 1280 - 1280;
            return end < 25 * 1280 ? new byte[0] : audio.Skip(end - 25 * 1280).Take(25 * 1280).ToArray();
        }

        [Fact]
        public void TendzoneHostsBecomeTwoChannelsEachWithTheirMicIds()
        {
            string left = Harness.PcmFile(), right = Tone(16000, 500, 5000);
            int port = ProgramDir.FreePorts(2);
            // The reserved port goes into com_port and to the device; four channels plus the mix
            // on channel 4, with each of the two hosts carrying two of the listed mic ids.
            using (var dir = new ProgramDir("tendzone", c => { c.cur_device.com_port = port.ToString(); c.cur_device.channel_number = 4; }))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: "tendzone"))
            using (var device = new Device("tendzone --port " + port + " --hosts 2 --pcm " + left + "," + right + " --mics 3,5,3,0"))
            {
                // Thirty frames on the mix channel leave time for every channel to carry its mic
                // ids.
                var frames = rx.WaitFrames(f => f.Count(x => x[0] == "4") >= 30);
                // the second host's mic ids are 12 up, a 0 stays 0; channel 4 is the mix
                Assert.Equal("0:3 1:5 2:15 3:0 4:0", MicIds(frames));
                // The first input is expected on channel 2 and the 500 Hz tone on channel 1,
                // compared only over each channel's settled last second.
                Assert.True(Harness.InLoop(File.ReadAllBytes(left), Tail(rx.Audio(2))));
                Assert.True(Harness.InLoop(File.ReadAllBytes(right), Tail(rx.Audio(1))));
            }
        }

        [Fact]
        public void CreatorNewOpensTheDeviceAndResamplesItsMulticastAudioTo16k()
        {
            // The device process starts before the program here, with a 1 kHz tone of peak 10000
            // sampled at 48 kHz as its input.
            using (var device = new Device("creatorNew --channels 4 --mics 7,8,9,10 --pcm " + Tone(48000, 1000, 10000)))
            using (var dir = new ProgramDir("creatorNew"))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: "creatorNew"))
            {
                Assert.Contains("started:0", capture.WaitReport("started"));
                // After started:0 the device must have printed both commands it received over TCP,
                // each waited for on its own.
                Assert.Contains("tcp 000600000300FCFC", device.Wait("tcp 000600000300FCFC"));
                Assert.Contains("tcp 0006001C0032FCFC", device.Wait("tcp 0006001C0032FCFC"));
                // Only full 1280-byte frames on the mix channel 4 are counted.
                var frames = rx.WaitFrames(f => f.Count(x => x[0] == "4" && x[3] == "1280") >= 30);
                Assert.Equal("0:7 1:8 2:9 3:10 4:0", MicIds(frames));
                byte[] sound = Tail(rx.Audio(3));
                // The tail is read back as 16-bit samples in the same byte order BitConverter used
                // when Tone wrote them.
                short[] samples = Enumerable.Range(0, sound.Length / 2).Select(i => BitConverter.ToInt16(sound, 2 * i)).ToArray();
                // A 1 kHz sine changes sign twice per cycle, so one second of 16000 samples holds
                // about 2000 changes; 48 kHz data left unconverted would play at a third of the
                // pitch, about 667 changes.
                int crossings = Enumerable.Range(1, samples.Length - 1).Count(i => (samples[i - 1] < 0) != (samples[i] < 0));
                Assert.InRange(crossings * 16000.0 / samples.Length, 1900, 2100); // 1 kHz at 16 kHz: 2 sign changes a ms
                // The peak must stay near the tone's level of 10000.
                Assert.InRange(samples.Max(), 9000, 11000);
            }
        }

        [Fact]
        public void CreatorNewWithoutItsDeviceReportsAFailedStart()
        {
            using (var dir = new ProgramDir("creatorNew"))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: "creatorNew"))
            {
                // No device process runs, so the start report must carry -1001.
                Assert.Contains("started:-1001", capture.WaitReport("started"));
            }
        }

        [Fact]
        public void Qituo2StartsTheConnectedDeviceStreamsFourChannelsAndStopsIt()
        {
            string pcm = Harness.PcmFile();
            int port = ProgramDir.FreePorts(1);
            using (var dir = new ProgramDir("qituo2", c => c.cur_device.com_port = port.ToString()))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: "qituo2"))
            using (var device = new Device("qituo2 --port " + port + " --pcm " + pcm + " --mics 21,22,23,24"))
            {
                // The device must print this command as received over TCP before the audio is
                // checked.
                Assert.Contains("tcp *#04SA11", device.Wait("tcp *#04SA11"));
                // Waits for 30 frames on channel 3 carrying mic 24, the last of the four listed
                // mics.
                var frames = rx.WaitFrames(f => f.Count(x => x[0] == "3" && x[1] == "24") >= 30);
                Assert.Equal("0:21 1:22 2:23 3:24 4:0", MicIds(frames));
                Assert.True(Harness.InLoop(File.ReadAllBytes(pcm), Tail(rx.Audio(0))));
                Assert.True(Harness.InLoop(File.ReadAllBytes(pcm), Tail(rx.Audio(3))));

                Capture.Command(dir, "{\"action\":\"stop\"}");
                // After the stop command the device must print a second, different command.
                Assert.Contains("tcp *#04SP12", device.Wait("tcp *#04SP12"));
            }
        }

        [Fact]
        public void Qituo2DeviceHangingUpLeavesTheProgramIdle()
        {
            int port = ProgramDir.FreePorts(1);
            using (var dir = new ProgramDir("qituo2", c => c.cur_device.com_port = port.ToString()))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: "qituo2"))
            {
                using (var device = new Device("qituo2 --port " + port + " --mics 21,22,23,24"))
                {
                    // Only ten frames are awaited; leaving the block kills the device process
                    // while recording runs.
                    rx.WaitFrames(f => f.Count(x => x[0] == "3" && x[1] == "24") >= 10);
                } // the device's process ends: its connection closes while recording is on
                // its CPU seconds (utime + stime, in ticks of 1/100 s), as Mono gives none for another process
                Func<double> cpu = () =>
                {
                    // The text after the command name's closing parenthesis is split on spaces;
                    // its element 0 is empty and element 1 is field 3 of stat, so elements 12 and
                    // 13 are fields 14 and 15, the user and system ticks.
                    string[] stat = File.ReadAllText("/proc/" + capture.Process.Id + "/stat").Split(')')[1].Split(' ');
                    return (double.Parse(stat[12]) + double.Parse(stat[13])) / 100;
                };
                // Half a second lets the hang-up be handled; over the next 3 s the program may use
                // at most 1 CPU second, where a thread spinning on the closed connection would use
                // about 3.
                Thread.Sleep(500);
                double before = cpu();
                Thread.Sleep(3000);
                Assert.InRange(cpu() - before, 0, 1.0);
            }
        }

        [Fact]
        public void Qituo2WithItsPortTakenKeepsRunning()
        {
            int port = ProgramDir.FreePorts(1);
            // A listener on every interface holds the port set as com_port before the program
            // starts.
            var taken = new TcpListener(IPAddress.Any, port);
            taken.Start();
            try
            {
                using (var dir = new ProgramDir("qituo2", c => c.cur_device.com_port = port.ToString()))
                using (var rx = new Receiver())
                using (var capture = new Capture(dir, rx.Url, deviceId: "qituo2"))
                {
                    Assert.Contains("started:0", capture.WaitReport("started"));
                    // WaitForExit giving false after 3 s means the process is still running.
                    Assert.False(capture.Process.WaitForExit(3000));
                }
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void MilefenGivesTwelveChannelsAndItsGainPortReachesTheDeviceApi()
        {
            string even = Harness.PcmFile(), odd = Tone(16000, 500, 5000);
            int port = ProgramDir.FreePorts(1), http = ProgramDir.FreePorts(1), gainPort;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The probe's OS-picked UDP port is released when the probe is disposed, then
                // written into the config as the gain listen port.
                gainPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port; // an ephemeral port, above 32767
            }
            using (var dir = new ProgramDir("milefen", c => c.cur_device.com_port = port.ToString()))
            using (var device = new Device("milefen --port " + port + " --http-port " + http + " --pcm " + even + "," + odd))
            using (var rx = new Receiver())
            {
                // Written after the device starts and before Capture, so the program reads it at
                // start; recordPort points at the device's HTTP port.
                Write(dir, "milefenCfg.json", "{\"address\":\"127.0.0.1\",\"recordPort\":\"" + http + "\",\"udpListenPort\":\"" + gainPort + "\"}");
                using (var capture = new Capture(dir, rx.Url, deviceId: "milefen"))
                using (var gain = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    // Waits for 30 frames on the mix channel 12; channels 0 to 11 must carry mic
                    // ids 1 to 12.
                    var frames = rx.WaitFrames(f => f.Count(x => x[0] == "12") >= 30);
                    Assert.Equal(string.Join(" ", Enumerable.Range(0, 12).Select(i => i + ":" + (i + 1))) + " 12:0", MicIds(frames));
                    // The even-numbered channel 10 carries the first input and the odd channel 11
                    // the tone.
                    Assert.True(Harness.InLoop(File.ReadAllBytes(even), Tail(rx.Audio(10))));
                    Assert.True(Harness.InLoop(File.ReadAllBytes(odd), Tail(rx.Audio(11))));

                    gain.Client.ReceiveTimeout = 5000;
                    // Sends the text to the program's gain port and returns its one reply; with
                    // none within 5 s, Receive throws.
                    Func<string, string> ask = text =>
                    {
                        gain.Send(Encoding.Default.GetBytes(text), text.Length, new IPEndPoint(IPAddress.Loopback, gainPort));
                        IPEndPoint from = null;
                        return Encoding.Default.GetString(gain.Receive(ref from));
                    };
                    string fives = string.Join(",", Enumerable.Repeat("5", 12));
                    // The first query must answer twelve 30s; sending twelve 5s is echoed back,
                    // the next query returns them, and the device must log the HTTP setGain call
                    // carrying the same list.
                    Assert.Equal(string.Join(",", Enumerable.Repeat("30", 12)), ask("getGain"));
                    Assert.Equal(fives, ask(fives));
                    Assert.Equal(fives, ask("getGain"));
                    Assert.Contains("http GET /api/setGain?gain=" + fives, device.Lines);
                }
            }
        }

        [Fact]
        public void TaidenQueriesEverySecondAndMapsTheRepliedSeatsThroughMicCfg()
        {
            string pcm = Harness.PcmFile();
            int replyPort = ProgramDir.FreePorts(1);
            // The device replies to replyPort, which is also set as com_port, and reports seats 17
            // and 5.
            using (var device = new Device("taiden --reply-port " + replyPort + " --mics 17,5 --hold 1000"))
            using (var dir = new ProgramDir("taiden", c => c.cur_device.com_port = replyPort.ToString()))
            using (var rx = new Receiver())
            {
                // Seat 17 is 0x11, so the key 0011 matches it.
                Write(dir, "mic.cfg", "[CONFIG]\n0011=2\n");
                // The configured device ids are passed on as channel indexes.
                using (var capture = new Capture(dir, rx.Url, deviceId: "taiden", indexes: dir.Config.cur_device.device_ids, env: Input(pcm)))
                {
                    // seat 0x11 is mapped to mic 2, seat 5 has no entry and keeps its own number
                    var frames = rx.WaitFrames(f => f.Count(x => x[0] == "1" && x[1] == "5") >= 30);
                    // Seven channels are expected: the first two carry the mapped and unmapped
                    // seat, the rest 0.
                    Assert.Equal("0:2 1:5 2:0 3:0 4:0 5:0 6:0", MicIds(frames));
                    Assert.True(Harness.InLoop(File.ReadAllBytes(pcm), Tail(rx.Audio(0))));
                    // Query lines are counted over 2.5 s; two or three new ones fit one query a
                    // second.
                    int queries = device.Lines.Count(l => l == "udp EAE80201ED");
                    Thread.Sleep(2500);
                    Assert.InRange(device.Lines.Count(l => l == "udp EAE80201ED") - queries, 2, 3);
                }
            }
        }

        /// <summary>
        /// The four commands the device must receive first, in this order, before the keepalive.
        /// </summary>
        private static readonly string[] BoschCommands =
        {
            "tcp 031210431200000000000000000000001210", "tcp 030710431200000000000000000000000710",
            "tcp 03010343130000000000000000000000010301", "tcp 031E00431200000000000000000000001E00",
        };

        private static void AssertCommandsAndKeepalive(Device device)
        {
            // Waits up to 12 s for the keepalive line, then requires the first five TCP lines to
            // be the four commands followed by it.
            var lines = device.Wait("tcp 27704400100000000000000000000000", 12);
            Assert.Equal(BoschCommands.Concat(new[] { "tcp 27704400100000000000000000000000" }), lines.Where(l => l.StartsWith("tcp ")).Take(5));
        }

        [Fact]
        public void BoschDcnGetsItsCommandsAndKeepaliveAndMapsSpeakersThroughMicCfg()
        {
            string pcm = Harness.PcmFile();
            using (var device = new Device("boschdcn --mics 12,5 --hold 3"))
            using (var dir = new ProgramDir("boschdcn"))
            using (var rx = new Receiver())
            {
                // Key 0C is code 12, so code 12 maps to mic 2.
                Write(dir, "mic.cfg", "[CONFIG]\n0C=2\n");
                using (var capture = new Capture(dir, rx.Url, deviceId: "boschdcn", env: Input(pcm)))
                {
                    AssertCommandsAndKeepalive(device);
                    // code 0x0C is mapped to mic 2, code 5 has no entry and keeps its own number
                    var frames = rx.WaitFrames(f => f.Any(x => x[1] == "2") && f.Any(x => x[1] == "5"));
                    // Everything stays on channel 0, and no mic id but 0, 2 and 5 may show.
                    Assert.Equal(new[] { "0" }, frames.Select(f => f[0]).Distinct());
                    Assert.Empty(frames.Select(f => f[1]).Distinct().Except(new[] { "0", "2", "5" }));
                    Assert.True(Harness.InLoop(File.ReadAllBytes(pcm), Tail(rx.Audio(0))));
                }
            }
        }

        [Fact]
        public void BoschDcnCcub2OverTcpMapsSpeakersThroughMic797AndIgnoresUnlistedCodes()
        {
            using (var device = new Device("boschdcn_ccub2 --mics 3,9 --hold 2"))
            using (var dir = new ProgramDir("boschdcn_ccub2"))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: "boschdcn_ccub2"))
            {
                AssertCommandsAndKeepalive(device);
                // the shipped mic_797.cfg lists 000003 (mic 3), not 000009
                Harness.WaitFor(() => device.Lines, l => l.Contains("speaker 3") && l.Contains("speaker 9"), 10);
                Thread.Sleep(1000);
                var mics = rx.Frames().Select(f => f[1]).Distinct().ToList();
                Assert.Contains("3", mics);
                Assert.Empty(mics.Except(new[] { "0", "3" }));
            }
        }

        [Fact]
        public void BoschCcs1000DLogsInPollsTheSpeakersAndLogsOutOnExit()
        {
            int port = ProgramDir.FreePorts(1);
            using (var device = new Device("boschCCS1000D --port " + port + " --mics 7,3 --hold 1000"))
            using (var dir = new ProgramDir("boschCCS1000D", c => { c.cur_device.conference_host_ip = "127.0.0.1:" + port; c.ws_connect_fail_max_count = 1; c.ws_connect_delay = 100; }))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: "boschCCS1000D"))
            {
                // The first speaker poll is awaited, and the login must already have been
                // accepted.
                Assert.Contains("http GET /api/speakers 7,3", device.Wait("http GET /api/speakers 7,3"));
                Assert.Contains("http POST /api/login admin ok", device.Lines);
                Assert.NotEmpty(rx.WaitFrames(f => f.Any(x => x[1] == "7")));

                rx.Dispose(); // the data URL goes away: the program ends, and logs out
                Assert.True(capture.Process.WaitForExit(40000));
                Assert.Contains("http POST /api/logout ok", device.Wait("http POST /api/logout ok", 5));
            }
        }

        [Fact]
        public void BoschCcs1000DReachedOnlyAfterTheStartStillGetsItsSpeakers()
        {
            int port = ProgramDir.FreePorts(1);
            using (var dir = new ProgramDir("boschCCS1000D", c => c.cur_device.conference_host_ip = "127.0.0.1:" + port))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: "boschCCS1000D"))
            {
                // The device process does not exist until the program has reported a successful
                // start; mic 7 must still arrive once it does.
                Assert.Contains("started:0", capture.WaitReport("started"));
                using (var device = new Device("boschCCS1000D --port " + port + " --mics 7"))
                {
                    Assert.Contains(rx.WaitFrames(f => f.Any(x => x[1] == "7")), x => x[1] == "7");
                }
            }
        }

        [Fact]
        public void BoschCcs1000DDisposedStopsPolling()
        {
            int port = ProgramDir.FreePorts(1);
            using (var device = new Device("boschCCS1000D --port " + port + " --mics 7"))
            {
                // The recorder is built in-process so Dispose can be timed against the polls.
                var settings = Harness.InProcess("boschCCS1000D");
                settings.mConfig.cur_device.conference_host_ip = "127.0.0.1:" + port;
                var recorder = new MultieRecordBoschCCS1000D(settings);
                Func<List<string>, int> polls = lines => lines.Count(l => l.StartsWith("http GET /api/speakers"));
                // Waits for the first poll and then one more, so Dispose lands right after a poll.
                int seen = polls(device.Wait("http GET /api/speakers"));
                Harness.WaitFor(() => device.Lines, l => polls(l) > seen, 5);
                recorder.Dispose(); // just after a poll, the next tick is a second away
                Assert.Contains("http POST /api/logout ok", device.Wait("http POST /api/logout ok", 5));
                // 2.5 s spans two more one-second ticks; the last printed line must still be the
                // logout.
                Thread.Sleep(2500);
                Assert.Equal("http POST /api/logout ok", device.Lines.Last());
            }
        }

        [Fact]
        public void BoschCcs1000DRefusingTheLoginLeavesTheMicIdAtZero()
        {
            int port = ProgramDir.FreePorts(1);
            // The device expects a different password, so each login is refused.
            using (var device = new Device("boschCCS1000D --port " + port + " --mics 7 --password other"))
            using (var dir = new ProgramDir("boschCCS1000D", c => c.cur_device.conference_host_ip = "127.0.0.1:" + port))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: "boschCCS1000D"))
            {
                // Over 50 frames every mic id stays 0, and apart from its first line the device
                // printed only refused logins and no speaker polls.
                var frames = rx.WaitFrames(f => f.Count >= 50);
                Assert.Equal(new[] { "0" }, frames.Select(f => f[1]).Distinct());
                Assert.Equal(new[] { "http POST /api/login admin refused" }, device.Lines.Skip(1).Distinct());
            }
        }

        [Fact]
        public void MilefenWithoutItsConfigFileStillRecords()
        {
            string pcm = Harness.PcmFile();
            int port = ProgramDir.FreePorts(1);
            using (var dir = new ProgramDir("milefen", c => c.cur_device.com_port = port.ToString()))
            using (var device = new Device("milefen --port " + port + " --http-port " + ProgramDir.FreePorts(1) + " --pcm " + pcm))
            using (var rx = new Receiver())
            {
                // Removed after the folder is built and before the program starts.
                File.Delete(Path.Combine(dir.Dir, "milefenCfg.json"));
                using (var capture = new Capture(dir, rx.Url, deviceId: "milefen"))
                {
                    Assert.Contains("started:0", capture.WaitReport("started"));
                    // Channel 11 must still carry the input audio.
                    rx.WaitFrames(f => f.Count(x => x[0] == "11") >= 30);
                    Assert.True(Harness.InLoop(File.ReadAllBytes(pcm), Tail(rx.Audio(11))));
                }
            }
        }

        [Fact]
        public void TaidenWithTwoChannelsBindsTheRepliedSeatsAndPollsAgainAfterARestart()
        {
            int replyPort = ProgramDir.FreePorts(1);
            using (var device = new Device("taiden --reply-port " + replyPort + " --mics 5,7 --hold 1000"))
            {
                // stop then start on the same instance: nothing in the program does it, so the recorder is driven directly
                var settings = Harness.InProcess("taiden");
                // Two channels bound to device indexes 0 and 1, with replies sent to replyPort.
                settings.mConfig.cur_device.channel_number = 2;
                settings.mConfig.cur_device.com_port = replyPort.ToString();
                settings.mDeviceIndexs = new[] { 0, 1 };
                var mics = new ConcurrentQueue<string>();
                var taiden = new MultieRecordTaidenDante(settings);
                // Records a channel:mic pair for each audio event.
                taiden.AudioBuffReceived += (sender, e) => mics.Enqueue(e.mChannelId + ":" + e.mMicId);
                try
                {
                    // start returns 0 on success; each seat must show up bound to its own channel
                    // within 10 s.
                    Assert.Equal(0, taiden.start(2, ""));
                    var seen = Harness.WaitFor(() => mics.ToList(), m => m.Contains("0:5") && m.Contains("1:7"), 10);
                    Assert.Contains("0:5", seen);
                    Assert.Contains("1:7", seen);
                    taiden.stop();
                    Thread.Sleep(500);
                    Func<int> queries = () => device.Lines.Count(l => l == "udp EAE80201ED");
                    // After stop and a pause, queries are counted from a fresh baseline; the
                    // second start on the same instance must bring two to four new ones within 5
                    // s.
                    int before = queries();
                    Assert.Equal(0, taiden.start(2, ""));
                    Assert.InRange(Harness.WaitFor(queries, n => n >= before + 2, 5), before + 2, before + 4);
                }
                finally
                {
                    // Disposed in finally so a failed assertion leaves no recorder running against
                    // the device.
                    taiden.Dispose();
                }
            }
        }

        [Fact]
        public void MultiDeviceWithAnUnmatchedSubSettingReportsAFailedStart()
        {
            using (var dir = new ProgramDir("yuanpan", c => { c.cur_device.record_type = "multi_no_status"; c.cur_device.channel_number = 4; }))
            using (var rx = new Receiver())
            using (var capture = new Capture(dir, rx.Url, deviceId: "yuanpan"))
            {
                // The multi_no_status record type with four channels has no matching sub-setting,
                // so the start report must carry 100001.
                Assert.Contains("started:100001", capture.WaitReport("started"));
            }
        }
    }
}
