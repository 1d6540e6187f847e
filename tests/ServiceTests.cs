/*
 * Integration tests start the recording service from a prepared program folder and drive it the
 * way a client would. HTTP uses the folder's port, WebSocket the next port up and UDP the same
 * port, while the capture program's command listener sits one port below. Service wraps either a
 * real mono-service process or, for the licence-gated start paths, a ServiceControler hosted in a
 * separate AppDomain behind the InProcessService proxy; both are judged only by sockets, the
 * service log and /proc. ServiceFixture prepares one shared unauthorised service, with a helper
 * server, aged recording files and a gain configuration all set up before it starts. Tests needing
 * other settings or the licence gate build their own ProgramDir and Service; disposing them stops
 * the service, kills leftover captures and restores the environment.
 */
extern alias record;
extern alias service;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
using ServiceSettings = service::com.milefen.dorvatro.util.Settings;
using ServiceControler = service::com.milefen.dorvatro.service.ServiceControler;

namespace Dorvatro.Tests
{
    /// <summary>
    /// The recording service of a ProgramDir, either run for real (mono-service, stopped with kill -TERM) or,
    /// for the start path behind the licence gate, its ServiceControler run in an AppDomain of this process
    /// whose base is the ProgramDir, with Settings.isAuth set by the test. Both are driven over HTTP /
    /// WebSocket / UDP like any client.
    /// </summary>
    public sealed class Service : IDisposable
    {
        /// <summary>
        /// The prepared program folder: Port is the HTTP and UDP port, Port + 1 the WebSocket port
        /// and Port - 1 the capture program's command port.
        /// </summary>
        public readonly ProgramDir Dir;
        /// <summary>
        /// Set only in the mono-service case and null when the service runs in-process; Stop and
        /// Dispose choose their path on this.
        /// </summary>
        public readonly Process Process;
        /// <summary>
        /// Remoting proxy to the InProcessService living in the other AppDomain; it is non-null
        /// exactly when the constructor got authorised true.
        /// </summary>
        private readonly InProcessService inProcess;
        /// <summary>
        /// Environment values as they were before the constructor overwrote them, with null for a
        /// variable that was unset; Dispose writes them back.
        /// </summary>
        private readonly Dictionary<string, string> savedEnv = new Dictionary<string, string>();
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Both branches end the same way: GET / is polled until it answers, and the test fails if
        /// the service is not up within the wait given to Harness.WaitFor.
        /// </summary>
        public Service(ProgramDir dir, IDictionary<string, string> env = null, bool authorised = false)
        {
            Dir = dir;
            // The in-process path is the only one where the test can set Settings.isAuth. The
            // environment it changes is process-wide, so it must be restored in Dispose.
            if (authorised)
            {
                // children (the capture program) inherit this process's environment
                env = new Dictionary<string, string>(env ?? new Dictionary<string, string>()) { { "MONO_IOMAP", "all" } };
                // The previous value is captured before each overwrite, so Dispose can bring back
                // the exact earlier state, including removing variables that did not exist before.
                foreach (var pair in env)
                {
                    savedEnv[pair.Key] = Environment.GetEnvironmentVariable(pair.Key);
                    Environment.SetEnvironmentVariable(pair.Key, pair.Value);
                }
                // The domain's application base and config file are the ProgramDir's, so assembly
                // loading, log4net configuration and the service's Settings all resolve against
                // that folder; the port in the name only tells domains apart.
                var domain = AppDomain.CreateDomain("service-" + dir.Port, null, new AppDomainSetup
                {
                    ApplicationBase = dir.Dir,
                    ConfigurationFile = Path.Combine(dir.Dir, "dorvatro_record_service.exe.config"),
                });
                // CreateInstanceAndUnwrap builds the object inside the new domain and returns a
                // proxy, because InProcessService derives from MarshalByRefObject; the Start call
                // below therefore runs in that domain.
                inProcess = (InProcessService)domain.CreateInstanceAndUnwrap(typeof(InProcessService).Assembly.FullName, typeof(InProcessService).FullName);
                inProcess.Start();
            }
            else
            {
                // mono-service gets the folder as working directory (-d:) and a lock file in it
                // (-l:). --no-daemon keeps it in the foreground as the child Process that Stop
                // signals and waits for.
                Process = ProgramDir.Run("mono-service", "-d:" + dir.Dir + " -l:" + Path.Combine(dir.Dir, "service.lock") + " --no-daemon "
                    + Path.Combine(dir.Dir, "dorvatro_record_service.exe"), dir.Dir, env);
                // Reading both streams asynchronously keeps the redirected pipes drained, so a
                // chatty service never blocks on a full pipe.
                Process.BeginOutputReadLine();
                Process.BeginErrorReadLine();
            }
            Assert.True(Harness.WaitFor(() => Answers(), up => up, 20), "service did not answer");
        }

        /// <summary>
        /// Any successful HTTP answer counts as up. A refused connection, a timeout or an error
        /// status surfaces as WebException and means not up yet; other exceptions propagate.
        /// </summary>
        private bool Answers()
        {
            try { Get("/"); return true; } catch (WebException) { return false; }
        }

        public string Log
        {
            get
            {
                // Opened with ReadWrite and Delete sharing so the log can be read while the
                // running service still holds it open for writing.
                using (var stream = new FileStream(Path.Combine(Dir.Dir, "dorvatro_record_service.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        public string Get(string path)
        {
            return Request("GET", path, null);
        }

        public string Post(string path, string body)
        {
            return Request("POST", path, body);
        }

        private string Request(string method, string path, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Dir.Port + path);
            request.Method = method;
            // 30 seconds, so a hung action fails the test instead of stalling it.
            request.Timeout = 30000;
            if (body != null)
            {
                request.ContentType = "text/plain";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>POST /api with an action; the ActionResult as a dictionary.</summary>
        public Dictionary<string, object> Api(string action, string content = null, string extra = "")
        {
            var item = new Dictionary<string, object> { { "action", action }, { "content", content } };
            // The dictionary is serialized, its closing brace trimmed, extra appended and the
            // brace put back. With extra ,"lang":"fr" the body becomes
            // {"action":"queryEnable","content":null,"lang":"fr"}, so extra must be empty or begin
            // with a comma.
            return Parse(Post("/api", Json.Serialize(item).TrimEnd('}') + extra + "}"));
        }

        public string Status()
        {
            // Reads the status field of the GET / state answer, such as idle, recording or
            // start_fail in the tests below.
            return (string)Parse(Get("/"))["status"];
        }

        /// <summary>
        /// Opens a fresh connection to Port + 1 for each call, sends the message as one text frame
        /// and returns exactly one complete reply.
        /// </summary>
        public string WebSocket(string message)
        {
            using (var ws = new ClientWebSocket())
            {
                // Connect and send are each waited on for at most 5 seconds; only the receive
                // below asserts on its own 10-second wait.
                ws.ConnectAsync(new Uri("ws://127.0.0.1:" + (Dir.Port + 1) + "/"), CancellationToken.None).Wait(5000);
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
                var answer = new MemoryStream();
                var buffer = new byte[8192];
                WebSocketReceiveResult result;
                // A reply may come in several fragments. Each is appended to answer until
                // EndOfMessage, so replies larger than the 8192-byte buffer still come back whole.
                do
                {
                    var task = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    Assert.True(task.Wait(10000), "no WebSocket answer");
                    result = task.Result;
                    answer.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                return Encoding.UTF8.GetString(answer.ToArray());
            }
        }

        /// <summary>
        /// Each message becomes its own datagram, sent in the order given from one client socket to
        /// the service's UDP port on loopback; nothing is read back.
        /// </summary>
        public void Udp(params string[] messages)
        {
            using (var client = new UdpClient())
            {
                foreach (string message in messages)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, Dir.Port));
                }
            }
        }

        /// <summary>Waits until the capture program listens for commands (config.port - 1): it binds a little after its start report.</summary>
        public void WaitCaptureListening()
        {
            // Polls the UDP tables under /proc/net for a socket bound to Port - 1 and fails if
            // none appears within the wait.
            Assert.True(Harness.WaitFor(() => Bound("udp", Dir.Port - 1), b => b, 10));
        }

        /// <summary>Sends a report_proc of the capture program to the service's UDP port.</summary>
        public void Report(string desc, int code)
        {
            Udp(ReportMessage(desc, code));
        }

        /// <summary>A report_proc of the capture program, as it sends it.</summary>
        public static string ReportMessage(string desc, int code)
        {
            // The content is serialized on its own and embedded as a JSON string, so the message
            // is JSON inside JSON. For desc started and code 0, content is the string
            // {"desc":"started","code":0,"micids":""}.
            return Json.Serialize(new { action = "report_proc", content = Json.Serialize(new { desc, code, micids = "" }) });
        }

        /// <summary>True when a socket of this machine is bound to the port (TCP: listening), from /proc/net.</summary>
        public static bool Bound(string proto, int port)
        {
            // /proc/net tables write the port as four uppercase hex digits after the colon of
            // local_address. Port 8080 becomes :1F90, so the match is on that suffix.
            string local = ":" + port.ToString("X4");
            // Both the IPv4 and IPv6 tables are searched when present, and each header line is
            // skipped. Field 1 is local_address and field 3 the state; 0A is the listening state,
            // so TCP sockets count only while listening and UDP sockets whenever bound.
            return new[] { "/proc/net/" + proto, "/proc/net/" + proto + "6" }.Where(File.Exists)
                .SelectMany(f => File.ReadAllLines(f).Skip(1))
                .Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Any(f => f[1].EndsWith(local) && (proto == "udp" || f[3] == "0A"));
        }

        public static Dictionary<string, object> Parse(string json)
        {
            // JavaScriptSerializer gives nested objects as Dictionary<string, object>, arrays as
            // ArrayList and small whole numbers as int. The casts and equality checks in the tests
            // rely on these types.
            return Json.Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>Ids of the capture programs running from this ProgramDir.</summary>
        public List<int> Captures()
        {
            // Scans every /proc entry's cmdline for the full path of this folder's capture
            // executable, so captures started from other ProgramDirs at the same time are not
            // counted.
            var ids = new List<int>();
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // Entries that are not processes, processes that exit mid-scan and unreadable
                    // cmdlines throw and are skipped by the empty catch. For a match, the
                    // directory name is the process id.
                    if (File.ReadAllText(proc + "/cmdline").Contains(Path.Combine(Dir.Dir, "dorvatro_audio_record.exe")))
                        ids.Add(int.Parse(Path.GetFileName(proc)));
                }
                catch (Exception) { }
            }
            return ids;
        }

        public void Stop()
        {
            if (inProcess != null)
            {
                inProcess.Stop(); // the domain stays loaded: unloading it aborts Mono
                return;
            }
            // A service that already exited needs no signal.
            if (Process.HasExited) return;
            // SIGTERM lets mono-service run the service's stop handler, which the first test finds
            // in the log. Waiting on kill only ensures the signal went out; the service then gets
            // up to 20 seconds to exit.
            ProgramDir.Run("kill", "-TERM " + Process.Id).WaitForExit();
            Process.WaitForExit(20000);
        }

        public void Dispose()
        {
            // The order is: stop gracefully, force-kill a mono-service that outlived the wait,
            // kill captures still running from this folder, then restore the environment.
            // Restoring a saved null removes the variable.
            Stop();
            if (Process != null && !Process.HasExited) Process.Kill();
            foreach (int id in Captures())
            {
                // A capture may exit between the scan and the kill, so that exception is ignored.
                try { System.Diagnostics.Process.GetProcessById(id).Kill(); } catch (Exception) { }
            }
            foreach (var pair in savedEnv) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        }

        /// <summary>Runs the licence re-check of RecordController's 30-minute timer now (in-process service only).</summary>
        public void RecheckLicence()
        {
            // Valid only for a Service built with authorised true, since inProcess is null
            // otherwise.
            inProcess.RecheckLicence();
        }
    }

    /// <summary>ServiceControler in an AppDomain based at a ProgramDir (Settings and the capture it starts read that folder).</summary>
    public class InProcessService : MarshalByRefObject
    {
        /// <summary>
        /// Created by Start and cleared by Stop; RecheckLicence reads its private record
        /// controller.
        /// </summary>
        private ServiceControler controler;

        public void Start()
        {
            // Configures log4net from this domain's configuration file, which is the service's
            // config in the ProgramDir, so logging follows that folder's settings.
            log4net.Config.XmlConfigurator.Configure();
            ServiceSettings settings = ServiceSettings.getInstance();
            // Settings is a singleton within this AppDomain; the config is read here only when
            // getInstance did not already load one.
            if (settings.mConfig == null)
            {
                // without MONO_IOMAP in this process the code's "\\config.json" is no path
                settings.configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                settings.ReadConfig();
            }
            settings.isAuth = true; // the test stands behind the licence gate
            // Settings must be prepared before the controller is created and started, so that the
            // start sees the folder's config and the licence flag.
            controler = new ServiceControler();
            controler.onServiceStart();
        }

        public void Stop()
        {
            // A second Stop does nothing because controler is cleared after the first.
            // Service.Dispose relies on this after tests that already stopped the service.
            if (controler != null) controler.onServiceStop();
            controler = null;
        }

        public void RecheckLicence()
        {
            // Fetches the private mRecordController field and invokes its private timer handler
            // directly with null sender and arguments, so the check runs at once instead of on the
            // timer. It must follow Start, since controler is null before then.
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            object recordController = typeof(ServiceControler).GetField("mRecordController", flags).GetValue(controler);
            recordController.GetType().GetMethod("CheckAuthTimer_Elapsed", flags).Invoke(recordController, new object[] { null, null });
        }

        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting proxy never expires, so a Service held through a
            // long test keeps a working link into the other domain.
            return null;
        }
    }

    /// <summary>One recording service (mono-service) for the tests of its read-only routes and actions.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        public readonly ProgramDir Dir;
        public readonly Service Service;
        /// <summary>
        /// Helper HTTP server answering licence and device-management requests; it logs each
        /// request as a line in ServersLog.
        /// </summary>
        public readonly Process Servers;
        public readonly string ServersUrl, ServersLog, WindowLog, OldFile, NewFile;
        /// <summary>
        /// Port written into milefenCfg.json as udpListenPort; the volume test starts a device
        /// process that receives gain on it.
        /// </summary>
        public readonly int GainPort;

        public ServiceFixture()
        {
            // Two ports are reserved separately: one for the helper server and one for gain.
            int serversPort = ProgramDir.FreePorts(1);
            GainPort = ProgramDir.FreePorts(1);
            ServersUrl = "http://127.0.0.1:" + serversPort;
            // Folder config: server selection pointed at ServersUrl, and auto-clear on with
            // saveDate 7, which the auto-clear test checks against files aged 8 and 6 days.
            Dir = new ProgramDir("default", c =>
            {
                c.is_select_server = true;
                c.server_url = ServersUrl;
                c.isAutoClear = true;
                c.saveDate = 7;
            });
            ServersLog = Path.Combine(Dir.Dir, "servers.log");
            WindowLog = Path.Combine(Dir.Dir, "setWindowPos.log");
            // Started before the service, so the service's registration and report requests reach
            // it and land in ServersLog.
            Servers = StartServers(serversPort, ServersLog);

            // Both files are written and aged before the service starts, so clearing judges them
            // by these ages: 8 days is past saveDate 7 and 6 days is within it. The old one sits
            // in a subfolder.
            Directory.CreateDirectory(Path.Combine(Dir.Config.savePath, "old"));
            OldFile = Path.Combine(Dir.Config.savePath, "old", "a.pcm");
            NewFile = Path.Combine(Dir.Config.savePath, "b.pcm");
            File.WriteAllText(OldFile, "old");
            File.SetLastWriteTime(OldFile, DateTime.Now.AddDays(-8));
            File.WriteAllText(NewFile, "new");
            File.SetLastWriteTime(NewFile, DateTime.Now.AddDays(-6));

            // Any existing milefenCfg.json is replaced with one giving loopback as the address and
            // GainPort, quoted as a string, as udpListenPort.
            string cfg = Path.Combine(Dir.Dir, "milefenCfg.json");
            File.Delete(cfg);
            File.WriteAllText(cfg, "{\"address\":\"127.0.0.1\",\"udpListenPort\":\"" + GainPort + "\"}");

            // These variables go only to the mono-service child. The tests expect hid_status
            // connected 0102 and the device list that follows the first entry of
            // DORVATRO_CAPTURE_DEVICES.
            Service = new Service(Dir, new Dictionary<string, string>
            {
                { "DORVATRO_SETWINDOWPOS_LOG", WindowLog },
                { "DORVATRO_HID_INPUT", "0102" },
                { "DORVATRO_CAPTURE_DEVICES", "Primary Sound Capture Driver;Mic A (test);Line B (test)" },
            });
        }

        /// <summary>The licence server / device-management server stand-in on a port, logging requests to a file.</summary>
        public static Process StartServers(int port, string log)
        {
            // The first stdout line must be listening before the port is used. After that a
            // background thread reads stdout to its end, so the child never blocks on a full pipe
            // and the thread does not keep the test run alive.
            var servers = ProgramDir.Run("mono", Path.Combine(ProgramDir.Bin, "dorvatro_service_servers.exe") + " --port " + port + " --log " + log);
            Assert.Equal("listening", servers.StandardOutput.ReadLine());
            new Thread(() => servers.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            return servers;
        }

        public void Dispose()
        {
            // The service goes first, while the helper server still answers. Then the helper
            // server is killed, where Kill throws InvalidOperationException if it already exited,
            // and finally the folder is disposed.
            Service.Dispose();
            try { Servers.Kill(); } catch (InvalidOperationException) { }
            Dir.Dispose();
        }
    }

    /// <summary>The recording service: its start and stop, its HTTP/WebSocket/UDP APIs and the capture it runs.</summary>
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// One ServiceFixture is shared by every test in the class and these tests never stop it.
        /// Tests needing another config or the licence gate make their own ProgramDir and Service.
        /// </summary>
        private readonly ServiceFixture fx;
        private Service Svc { get { return fx.Service; } }

        public ServiceTests(ServiceFixture fixture)
        {
            fx = fixture;
        }

        /// <summary>
        /// An ActionResult's content is itself a JSON string, so it is parsed a second time.
        /// </summary>
        private static Dictionary<string, object> Content(Dictionary<string, object> result)
        {
            return Service.Parse((string)result["content"]);
        }

        private static List<string> Names(object list, string key)
        {
            // Reads one string field from each object of a deserialized JSON array, keeping the
            // array's order.
            return ((System.Collections.ArrayList)list).Cast<Dictionary<string, object>>().Select(d => (string)d[key]).ToList();
        }

        private static string StartContent(string url, string deviceId = "default")
        {
            // param is a JSON string inside the JSON body and carries device_id; aue is always pcm
            // and clientTag always tag1.
            return new JavaScriptSerializer().Serialize(new { url, aue = "pcm", clientTag = "tag1", param = "{\"device_id\":\"" + deviceId + "\"}" });
        }

        [Fact]
        public void StartOpensHttpUdpAndWebSocketAndTermClosesThem()
        {
            using (var dir = new ProgramDir())
            using (var svc = new Service(dir))
            {
                // Port carries both UDP and the HTTP listener over TCP, and Port + 1 carries the
                // WebSocket listener.
                Assert.True(Service.Bound("udp", dir.Port) && Service.Bound("tcp", dir.Port) && Service.Bound("tcp", dir.Port + 1));
                Assert.Contains("\"code\":0", svc.WebSocket("{\"action\":\"queryState\"}"));
                // The test expects the firewall-port step for the HTTP port to be logged as
                // skipped.
                Assert.Contains("NetFwAddPorts " + dir.Port + " tcp " + dir.Port + " TCP skipped", svc.Log);

                // After SIGTERM all three sockets must be released and the stop handler's line
                // must be in the log.
                svc.Stop();
                Assert.True(svc.Process.HasExited);
                Assert.False(Service.Bound("udp", dir.Port) || Service.Bound("tcp", dir.Port) || Service.Bound("tcp", dir.Port + 1));
                Assert.Contains("ServiceControler onServiceStop", svc.Log);
            }
        }

        // HID status from the HidLibrary stand-in's device
        [Fact]
        public void QueryStateGivesStatusConfigAddressVersionsAndDeviceStatus()
        {
            // GET / returns the same state as the queryState action below, whose content is
            // checked for the same hid_status.
            var state = Service.Parse(Svc.Get("/"));
            Assert.Equal(new object[] { "idle", "idle" }, new[] { state["status"], state["record_status"] });
            var config = (Dictionary<string, object>)state["config"];
            Assert.Equal(fx.Dir.Port, config["port"]);
            Assert.Null(config["all_devices"]);
            // The expected ip is the host's first IPv4 address. The expected mac is that address's
            // interface hardware address in BitConverter's hyphenated form, or the fallback text
            // when no interface holds it.
            IPAddress ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);
            Assert.Equal(ip.ToString(), config["ip"]);
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(ip)));
            string mac = nic == null ? "by ip:" + ip + " not find mac" : BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes());
            Assert.Equal(mac, config["mac"]);
            Assert.Equal("1.0.0.0", state["server_version"]);
            Assert.Equal(FileVersionInfo.GetVersionInfo(Path.Combine(ProgramDir.Bin, "dorvatro_audio_record.exe")).FileVersion, state["recordProc_version"]);
            Assert.Equal(false, Service.Parse((string)state["com_status"])["is_init"]);
            Assert.Equal("connected 0102", state["hid_status"]);

            var action = Svc.Api("queryState");
            Assert.Equal(0, action["code"]);
            Assert.Equal("connected 0102", Content(action)["hid_status"]);
        }

        [Fact]
        public void EnableTranslatesDeviceNamesOnlyForALanguageOfTheFile()
        {
            // With lang fr the names come back exactly as configured. With zh, indexes 0 and 4 are
            // replaced by translations and the rest stay as configured.
            var fr = Content(Svc.Api("queryEnable", null, ",\"lang\":\"fr\""))["Configs"];
            Assert.Equal(fx.Dir.Config.all_devices.Select(d => d.device_name), Names(fr, "device_name"));
            var zh = Service.Parse(Svc.Get("/enable?lang=zh"))["Configs"];
            var expected = fx.Dir.Config.all_devices.Select(d => d.device_name).ToList();
            expected[0] = "默认麦克风";
            expected[4] = "腾智会议系统";
            Assert.Equal(expected, Names(zh, "device_name"));
            // the answer is a copy: a language asked for once does not stay in the configuration
            Assert.Equal(fx.Dir.Config.all_devices.Select(d => d.device_name), Names(Service.Parse(Svc.Get("/enable"))["Configs"], "device_name"));
        }

        [Fact]
        public void DevicesListTheWaveInCardsAndGetDevicesSkipsThePrimaryDriver()
        {
            // /devices and getDevices both list the cards from DORVATRO_CAPTURE_DEVICES without
            // its first entry, the primary driver, indexed from 0.
            var waveIn = Service.Parse(Svc.Get("/devices"))["devices"];
            Assert.Equal(new[] { "Mic A (test)", "Line B (test)" }, Names(waveIn, "device_name"));
            var directSound = Content(Svc.Api("getDevices"))["devices"];
            Assert.Equal(new[] { "Mic A (test)", "Line B (test)" }, Names(directSound, "device_name"));
            Assert.Equal(new object[] { 0, 1 }, ((System.Collections.ArrayList)directSound).Cast<Dictionary<string, object>>().Select(d => d["device_index"]));
        }

        [Fact]
        public void LogReturnsTheServiceLog()
        {
            // /log returns the log text itself, including the start line and the REST listener
            // line for this port.
            string log = Svc.Get("/log");
            Assert.Contains("启动录音服务 version=", log);
            Assert.Contains("RestController http://localhost:" + fx.Dir.Port + " open ok", log);
        }

        // also closelight leaving for the capture program's port
        [Fact]
        public void PostWebSocketAndUdpAllDispatchActions()
        {
            // A raw POST, a WebSocket message and a UDP datagram all reach the same actions, and
            // the POST and WebSocket answers must match exactly.
            var viaPost = Service.Parse(Svc.Post("/api", "{\"action\":\"getDevices\"}"));
            Assert.Equal(0, viaPost["code"]);
            Assert.Equal(viaPost, Service.Parse(Svc.WebSocket("{\"action\":\"getDevices\"}")));
            // Binding Port - 1 takes the capture program's place, so the closelight the service
            // forwards arrives here. The 5-second receive timeout makes Receive throw instead of
            // hanging.
            using (var capturePort = new UdpClient(new IPEndPoint(IPAddress.Loopback, fx.Dir.Port - 1)))
            {
                capturePort.Client.ReceiveTimeout = 5000;
                Svc.Udp("{\"action\":\"closelight\"}");
                IPEndPoint from = null;
                Assert.Equal("closelight", Encoding.UTF8.GetString(capturePort.Receive(ref from)));
            }
        }

        // what cannot be read
        [Fact]
        public void UnreadableActionsAreRefused()
        {
            // Expected codes: an empty body gives 100007, non-JSON gives -1 with the parser's
            // message, start without content gives 100006, and start with only a url gives 100007.
            Assert.Equal(100007, Service.Parse(Svc.Post("/api", ""))["code"]);
            var notJson = Service.Parse(Svc.Post("/api", "not json"));
            Assert.Equal(-1, notJson["code"]);
            Assert.StartsWith("onAction error! Invalid JSON", (string)notJson["desc"]);
            Assert.Equal(100006, Svc.Api("start")["code"]);
            Assert.Equal(100007, Svc.Api("start", "{\"url\":\"ws://127.0.0.1:1/rec\"}")["code"]);
        }

        // the licence gate
        [Fact]
        public void StartWithoutALicenceIsRefused()
        {
            // Both the startSyn action and the device-manager start route answer -9999 even for a
            // URL another test refuses with 100010, and no capture is launched.
            var viaApi = Svc.Api("startSyn", StartContent("ws://127.0.0.1:1/rec"));
            Assert.Equal(-9999, viaApi["code"]);
            var viaDeviceManager = Service.Parse(Svc.Post("/deviceManager/start", StartContent("ws://other.example/rec")));
            Assert.Equal(-9999, viaDeviceManager["code"]);
            Assert.Empty(Svc.Captures());
            Assert.Equal("idle", Svc.Status());
        }

        [Fact]
        public void AuthIsRefusedByTheLicenceServer()
        {
            // A reachable licence server that refuses gives 100015, and its GET shows in the log.
            // A port with nothing listening gives 100014. Neither opens the gate for start.
            Assert.Equal(100015, Svc.Api("auth", fx.ServersUrl)["code"]);
            Assert.Contains("GET /api/recordServiceAuth?timestamp=", File.ReadAllText(fx.ServersLog));
            Assert.Equal(100014, Svc.Api("auth", "http://127.0.0.1:" + ProgramDir.FreePorts(1))["code"]);
            Assert.Equal(-9999, Svc.Api("start", StartContent("ws://127.0.0.1:1/rec"))["code"]);
        }

        // the milefen device stand-in answers the gain port as the capture program's milefen listener does
        [Fact]
        public void VolumeOfDevice13GoesToTheMilefenGainPort()
        {
            // nothing on the gain port: the service answers its volume error
            Assert.Equal(100013, Svc.Api("getVolume", "{\"device_index\":13}")["code"]);
            Assert.Equal(100013, Svc.Api("setVolume", "{\"device_index\":13,\"device_volume\":60}")["code"]);
            // The device process receives gain on GainPort, the port in milefenCfg.json; its own
            // --port and --http-port get fresh free ports.
            string log = Path.Combine(fx.Dir.Dir, "milefen.log");
            var device = ProgramDir.Run("mono", Path.Combine(ProgramDir.Bin, "dorvatro_device_standin.exe") + " milefen --port " + ProgramDir.FreePorts(1)
                + " --http-port " + ProgramDir.FreePorts(1) + " --gain 30 --gain-udp " + fx.GainPort + " --log " + log);
            try
            {
                // ready on stdout means it is listening. getVolume then returns the gain as its
                // code, 30 at first; after setVolume 60 the test expects 51, and the device log
                // shows 51 repeated 12 times.
                Assert.Equal("ready", device.StandardOutput.ReadLine());
                Assert.Equal(30, Svc.Api("getVolume", "{\"device_index\":13}")["code"]);
                Assert.Equal(0, Svc.Api("setVolume", "{\"device_index\":13,\"device_volume\":60}")["code"]);
                Assert.Equal(51, Svc.Api("getVolume", "{\"device_index\":13}")["code"]);
                Assert.Contains("gain-udp " + string.Join(",", Enumerable.Repeat("51", 12)), File.ReadAllLines(log));
            }
            finally
            {
                // Killed in finally so a failed assertion does not leave it holding GainPort for
                // other tests.
                device.Kill();
            }
        }

        [Fact]
        public void WindowActionsRunSetWindowPosWithTheActionAndItsContent()
        {
            // Each action writes its name and content as a line of WindowLog. The three may finish
            // in any order, so the lines are sorted before comparing.
            foreach (string action in new[] { "setWindowTop", "setWindowTopMost", "setWindowNoTopMost" })
                Assert.Equal(0, Svc.Api(action, "dorvatro_audio_record")["code"]);
            var lines = Harness.WaitFor(() => File.Exists(fx.WindowLog) ? File.ReadAllLines(fx.WindowLog) : new string[0], l => l.Length >= 3, 10);
            Assert.Equal(new[] { "setWindowNoTopMost dorvatro_audio_record", "setWindowTop dorvatro_audio_record", "setWindowTopMost dorvatro_audio_record" }, lines.OrderBy(l => l));
        }

        [Fact]
        public void DeviceManagerRoutesGiveThisRecordersDevices()
        {
            // This recorder counts as one device in total with result 0. deviceList holds a single
            // entry whose devices carry the configured device ids, and /device repeats that
            // entry's mac.
            var amount = Service.Parse(Svc.Get("/deviceManager/deviceAmount"));
            Assert.Equal(new object[] { 0, 1 }, new[] { amount["result"], amount["total"] });
            var list = Service.Parse(Svc.Post("/deviceManager/deviceList", ""));
            var recorder = (Dictionary<string, object>)((System.Collections.ArrayList)list["deviceInfoList"]).Cast<object>().Single();
            Assert.Equal(fx.Dir.Config.all_devices.Select(d => d.device_id), Names(recorder["deviceList"], "deviceId"));
            var device = (Dictionary<string, object>)Service.Parse(Svc.Get("/deviceManager/device"))["device"];
            Assert.Equal(new object[] { "default", "room-1", recorder["mac"] }, new[] { device["deviceId"], device["meetingRoom"], device["mac"] });
        }

        [Fact]
        public void RegistersWithTheDeviceManagementServerThenReportsItsStatus()
        {
            // GET lines are licence checks and are filtered out. The first other request must be
            // the registration carrying the meeting room, and the second the idle status report.
            var lines = Harness.WaitFor(() => File.Exists(fx.ServersLog) ? File.ReadAllLines(fx.ServersLog).Where(l => !l.StartsWith("GET")).ToList() : new List<string>(), l => l.Count >= 2, 10);
            Assert.StartsWith("POST /register {", lines[0]);
            Assert.Contains("\"meetingRoom\":\"room-1\"", lines[0]);
            Assert.Equal("POST /report {\"status\":\"idle\"}", lines[1]);
            Assert.Contains("注册成功", Svc.Log);
        }

        [Fact]
        public void AutoClearDeletesOnlyFilesOlderThanSaveDate()
        {
            // The 8-day file is gone and the 6-day file kept, given saveDate 7.
            Assert.False(File.Exists(fx.OldFile));
            Assert.True(File.Exists(fx.NewFile));
        }

        // the serial actions without a configured port
        [Fact]
        public void ComActionsWithoutAPortAnswerNotInitialised()
        {
            // Both write and read answer 50001 when no serial port is configured.
            Assert.Equal(50001, Svc.Api("com_write", "1,2,3")["code"]);
            Assert.Equal(50001, Svc.Api("com_read")["code"]);
        }

        [Fact]
        public void CrossOriginServesTheRoutesWithCorsHeadersAndAnswersOptions()
        {
            using (var dir = new ProgramDir("default", c => c.support_cross_origin = true))
            using (var svc = new Service(dir))
            {
                var options = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + dir.Port + "/api");
                options.Method = "OPTIONS";
                // A preflight must answer 200 with a wildcard origin and echo the requested
                // headers back as the allowed headers.
                options.Headers["Access-Control-Request-Headers"] = "content-type";
                using (var response = (HttpWebResponse)options.GetResponse())
                {
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
                    Assert.Equal("content-type", response.Headers["Access-Control-Allow-Headers"]);
                }
                using (var client = new WebClient())
                {
                    Assert.Equal("idle", Service.Parse(client.DownloadString("http://127.0.0.1:" + dir.Port + "/"))["status"]);
                    Assert.Equal("*", client.ResponseHeaders["Access-Control-Allow-Origin"]);
                }
                // Cross-origin support changes neither the licence gate nor the other routes.
                Assert.Equal(-9999, svc.Api("start", StartContent("ws://127.0.0.1:1/rec"))["code"]);
                Assert.Contains("onGetRecordLogResult", svc.Get("/log"));
            }
        }

        [Fact]
        public void StartBehindTheGateChecksTheUrlStartsTheCaptureAndStopEndsIt()
        {
            // Its own folder with multi-recording on, two receivers and the in-process service
            // behind the gate.
            using (var dir = new ProgramDir("default", c => c.open_multi_recording = true))
            using (var rx = new Receiver())
            using (var rx2 = new Receiver())
            using (var svc = new Service(dir, authorised: true))
            {
                Assert.Equal(100010, svc.Api("start", StartContent("ws://other.example/rec"))["code"]);
                // the host is what follows the user information
                Assert.Equal(100010, svc.Api("start", StartContent("ws://127.0.0.1:pw@other.example/rec"))["code"]);
                // no clientTag and no aue: the capture gets null and pcm in their places
                string noTag = new JavaScriptSerializer().Serialize(new { url = rx.Url, param = "{\"device_id\":\"default\"}" });
                // Started through the device-manager route without clientTag or aue; the capture's
                // logged command line shows null for the tag and pcm for the format.
                Assert.Equal(0, Service.Parse(svc.Post("/deviceManager/start", noTag))["code"]);
                Assert.Equal("recording", svc.Status());
                Assert.Contains("dorvatro_audio_record.exe normal false websocket " + rx.Url + " default null pcm null master 0 0 0 240", dir.Log("dorvatro_audio_record.log"));
                Assert.True(rx.WaitFrames(f => f.Count >= 10).Count >= 10);

                // A second client can join only once the capture listens on Port - 1. With
                // multi-recording on, it is added to the running capture and both receivers get
                // frames.
                svc.WaitCaptureListening();
                var join = svc.Api("start", StartContent(rx2.Url));
                Assert.Equal(new object[] { 0, "加入成功" }, new[] { join["code"], join["desc"] });
                Assert.True(rx2.WaitFrames(f => f.Count >= 10).Count >= 10);

                // One capture serves both clients; stop must end it within 5 seconds and bring the
                // status back to idle.
                var capture = Process.GetProcessById(svc.Captures().Single());
                Assert.Equal(0, Service.Parse(svc.Post("/deviceManager/stop", ""))["code"]);
                Assert.True(capture.WaitForExit(5000));
                Assert.Equal("idle", svc.Status());
                // the stop left no client behind: the first URL starts a new recording
                var again = svc.Api("start", StartContent(rx.Url));
                // The answer is started rather than the join text, and there is again a single
                // capture.
                Assert.Equal(new object[] { 0, "started" }, new[] { again["code"], again["desc"] });
                Assert.Single(svc.Captures());
            }
        }

        // the watchdog
        [Fact]
        public void WatchdogRestartsOnlyACaptureThatDiedWhileRecording()
        {
            using (var rx = new Receiver())
            using (var dir = new ProgramDir())
            using (var svc = new Service(dir, authorised: true))
            {
                // Killing the capture while recording makes the watchdog start one with a new pid.
                // After a stop, 4 seconds without any capture show that no restart follows a
                // requested end.
                Assert.Equal(0, svc.Api("start", StartContent(rx.Url))["code"]);
                int first = svc.Captures().Single();
                Process.GetProcessById(first).Kill();
                var restarted = Harness.WaitFor(svc.Captures, c => c.Count == 1 && c[0] != first, 10);
                Assert.NotEqual(first, restarted.Single());
                Assert.Equal(0, Service.Parse(svc.Post("/deviceManager/stop", ""))["code"]);
                Thread.Sleep(4000);
                Assert.Empty(svc.Captures());
                Assert.Equal("idle", svc.Status());
            }
        }

        [Fact]
        public void CaptureReportsMoveTheStatus()
        {
            using (var rx = new Receiver())
            using (var dir = new ProgramDir("default", c => c.open_timeout_restart = true))
            using (var svc = new Service(dir, authorised: true))
            {
                Assert.Equal(0, svc.Api("start", StartContent(rx.Url))["code"]);
                // Each tuple is a report's desc and code and the status it must lead to: started
                // with code 7 gives start_fail, and with 0 gives recording.
                foreach (var step in new[] { Tuple.Create("disconnect", 0, "disconnect"), Tuple.Create("created", 0, "starting"),
                    Tuple.Create("started", 7, "start_fail"), Tuple.Create("started", 0, "recording") })
                {
                    svc.Report(step.Item1, step.Item2);
                    Assert.Equal(step.Item3, Harness.WaitFor(svc.Status, s => s == step.Item3, 5));
                }
                // created and started sent back to back are handled in that order
                for (int i = 0; i < 20; i++)
                {
                    // Twenty pairs sent back to back from one socket must each end in recording,
                    // which holds only if created is handled before started.
                    svc.Udp(Service.ReportMessage("created", 0), Service.ReportMessage("started", 0));
                    Thread.Sleep(200);
                    Assert.Equal("recording", svc.Status());
                }
                int first = svc.Captures().Single();
                // With open_timeout_restart set, a timeout report with code 16 replaces the
                // capture, and the status returns to recording.
                svc.Report("timeout", 16);
                Assert.NotEqual(first, Harness.WaitFor(svc.Captures, c => c.Count == 1 && c[0] != first, 10).Single());
                Assert.Equal("recording", Harness.WaitFor(svc.Status, s => s == "recording", 10));

                // A stoped report ends the capture and returns the status to idle.
                svc.Report("stoped", 0);
                Assert.Empty(Harness.WaitFor(svc.Captures, c => c.Count == 0, 5));
                Assert.Equal("idle", svc.Status());
            }
        }

        // a capture that reports a failed start ends the wait with its code
        [Fact]
        public void AFailedCaptureStartEndsTheWaitWithItsCode()
        {
            using (var rx = new Receiver())
            using (var dir = new ProgramDir())
            using (var svc = new Service(dir, authorised: true))
            {
                // With device telephone the capture reports a failed start: the answer is -1 with
                // desc started, and the status is start_fail.
                var answer = svc.Api("start", StartContent(rx.Url, "telephone"));
                Assert.Equal(new object[] { -1, "started" }, new[] { answer["code"], answer["desc"] });
                Assert.Equal("start_fail", svc.Status());
            }
            // a capture program that can't be started ends the wait too
            using (var rx = new Receiver())
            using (var dir = new ProgramDir())
            using (var svc = new Service(dir, authorised: true))
            {
                // Without the capture executable the start answers -1 and the status stays idle.
                File.Delete(Path.Combine(dir.Dir, "dorvatro_audio_record.exe"));
                Assert.Equal(-1, svc.Api("start", StartContent(rx.Url))["code"]);
                Assert.Equal("idle", svc.Status());
            }
        }

        // closelight reaches the capture program (the cue light of the microphone array)
        [Fact]
        public void CloselightTurnsOffTheCueLightOfTheCapture()
        {
            using (var rx = new Receiver())
            using (var dir = new ProgramDir())
            {
                string hidLog = Path.Combine(dir.Dir, "hid.log");
                using (var svc = new Service(dir, new Dictionary<string, string> { { "DORVATRO_HID_LOG", hidLog } }, authorised: true))
                {
                    // Starting with device yuanpan2to2 writes 000001 to the HID log. Once the
                    // capture listens, closelight must add 000000.
                    Assert.Equal(0, svc.Api("start", StartContent(rx.Url, "yuanpan2to2"))["code"]);
                    Assert.Equal(new[] { "000001" }, File.ReadAllLines(hidLog));
                    svc.WaitCaptureListening();
                    Assert.Equal(0, svc.Api("closelight")["code"]);
                    Assert.Equal(new[] { "000001", "000000" }, Harness.WaitFor(() => File.ReadAllLines(hidLog), l => l.Length >= 2, 5));
                }
            }
        }

        // the 30-minute re-check asks the host of the last answered auth
        [Fact]
        public void LicenceRecheckUsesTheStoredHost()
        {
            // The port is reserved before the service starts; the helper server is started on it
            // afterwards and logs into this folder.
            int port = ProgramDir.FreePorts(1);
            using (var dir = new ProgramDir())
            using (var svc = new Service(dir, authorised: true))
            {
                string log = Path.Combine(dir.Dir, "servers.log");
                var servers = ServiceFixture.StartServers(port, log);
                try
                {
                    // Before any auth has been answered, the recheck asks no host and the log file
                    // is never created. After the auth to this port is refused with 100015, the
                    // recheck sends a second GET to that host.
                    svc.RecheckLicence();
                    Assert.False(File.Exists(log));
                    Assert.Equal(100015, svc.Api("auth", "http://127.0.0.1:" + port)["code"]);
                    svc.RecheckLicence();
                    Assert.Equal(2, File.ReadAllLines(log).Count(l => l.StartsWith("GET /api/recordServiceAuth?timestamp=")));
                }
                finally
                {
                    servers.Kill();
                }
            }
        }
    }
}
