// Stand-in for the conference devices the capture program (dorvatro_audio_record.exe) talks to over the
// network: one mode per device, each playing that device's packets to 127.0.0.1 from the input the run gives
// it (--pcm FILE[,FILE..]: 16-bit mono PCM, channel k plays file k % count, looping; else DORVATRO_PCM_FILE;
// else a 440 Hz tone; --mics a,b,..: decimal mic ids / seat codes), and writing every line it receives or
// answers to stdout and, with --log FILE, to FILE. Prints "ready" once it listens. Port defaults are those of
// the shipped config.json.
//   tendzone      [--port 9300] [--hosts 1]   UDP to port+h: 294-byte packets (seq BE at 2, mic ids at 36/37, 64 stereo samples LE at 38)
//   creatorNew    [--port 10166] [--channels 4]   TCP server for the hex commands (logged "tcp <hex>"); after the open command,
//                 multicast 224.1.1.11:1000+i (sent on the loopback interface) 324-byte packets: mic id BE, 2 unused, 160 samples BE at 48 kHz
//   qituo2        [--port 9400]   TCP client of the capture program; "*#04SA11" starts, "*#04SP12" stops 2586-byte packets
//                 (2A 23, seq LE at 4, 4 x (mic id LE + 320 samples LE), 2 spare)
//   milefen       [--port 9500] [--hosts 1] [--http-port 9998] [--gain 30] [--gain-udp U]   UDP to port+h: 1538-byte packets
//                 (seq LE, 12 x 64 samples); HTTP GET /api/getGain and /api/setGain?gain=g1,..,g12 answer the 12 gains; --gain-udp
//                 answers that UDP port itself as the capture program's milefen listener does ("getGain" -> gains, "g1,..,g12" -> sets them)
//   taiden        [--port 8300] [--reply-port 9600]   answers the seat query EA E8 02 01 ED with EA E8 0F 41 n, 6 seat codes BE, ED
//   boschdcn      [--port 9451]   TCP server: logs commands and keepalives, sends 20-byte speaker packets 05 0E 00 43 .. code at byte 18
//   boschdcn_ccub2 [--port 9451]  the same with a 3-byte code at bytes 17-19
//   boschCCS1000D [--port 9700] [--user admin] [--password admin]   HTTP /api/login, /api/speakers (needs the sid), /api/logout
// Speaker modes (taiden, boschdcn*, boschCCS1000D) rotate the --mics list every --hold seconds (default 2): the first is the speaker.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace com.milefen.dorvatro.stubs
{
    public static class DeviceStandin
    {
        private static readonly Dictionary<string, string> opts = new Dictionary<string, string>();
        private static readonly object logLock = new object();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly IPAddress Local = IPAddress.Loopback;
        private static short[][] pcm;
        private static int[] mics;
        private static int rate = 16000;

        public static void Main(string[] args)
        {
            for (int i = 1; i + 1 < args.Length; i += 2) opts[args[i].TrimStart('-')] = args[i + 1];
            string files = Opt("pcm", Environment.GetEnvironmentVariable("DORVATRO_PCM_FILE") ?? "");
            pcm = files.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(ReadPcm).ToArray();
            mics = Opt("mics", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            switch (args.Length > 0 ? args[0] : "")
            {
                case "tendzone": Tendzone(); break;
                case "creatorNew": CreatorNew(); break;
                case "qituo2": Qituo2(); break;
                case "milefen": Milefen(); break;
                case "taiden": Taiden(); break;
                case "boschdcn": BoschDcn(18, 1); break;
                case "boschdcn_ccub2": BoschDcn(17, 3); break;
                case "boschCCS1000D": BoschCcs1000D(); break;
                default:
                    Console.Error.WriteLine("usage: dorvatro_device_standin.exe tendzone|creatorNew|qituo2|milefen|taiden|boschdcn|boschdcn_ccub2|boschCCS1000D [--option value]..");
                    Environment.Exit(2);
                    break;
            }
        }

        // ---- shared helpers ----

        private static string Opt(string name, string def)
        {
            string value;
            return opts.TryGetValue(name, out value) ? value : def;
        }

        private static int IntOpt(string name, int def)
        {
            return int.Parse(Opt(name, def.ToString()));
        }

        private static void Log(string line)
        {
            lock (logLock)
            {
                Console.WriteLine(line);
                Console.Out.Flush();
                string file = Opt("log", null);
                if (file != null) File.AppendAllText(file, line + "\n");
            }
        }

        private static short[] ReadPcm(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            int skip = bytes.Length >= 44 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" ? 44 : 0;
            var samples = new short[(bytes.Length - skip) / 2];
            Buffer.BlockCopy(bytes, skip, samples, 0, samples.Length * 2);
            return samples;
        }

        /// <summary>Sample n of channel k: its PCM file looping, else a 440 Hz tone at the device's rate.</summary>
        private static short Sample(int channel, long n)
        {
            if (pcm.Length == 0) return (short)(8000 * Math.Sin(2 * Math.PI * 440 * n / rate));
            short[] file = pcm[channel % pcm.Length];
            return file[n % file.Length];
        }

        private static int Mic(int channel)
        {
            return channel < mics.Length ? mics[channel] : 0;
        }

        /// <summary>The --mics list rotated every --hold seconds; the first is the current speaker.</summary>
        private static int[] Speakers()
        {
            if (mics.Length == 0) return mics;
            int turn = (int)(clock.Elapsed.TotalSeconds / double.Parse(Opt("hold", "2"))) % mics.Length;
            return mics.Skip(turn).Concat(mics.Take(turn)).ToArray();
        }

        private static void PutLE(byte[] buff, int at, int value)
        {
            buff[at] = (byte)value;
            buff[at + 1] = (byte)(value >> 8);
        }

        private static void PutBE(byte[] buff, int at, int value)
        {
            buff[at] = (byte)(value >> 8);
            buff[at + 1] = (byte)value;
        }

        private static string Hex(byte[] data, int offset, int count)
        {
            return BitConverter.ToString(data, offset, count).Replace("-", "");
        }

        /// <summary>Calls send(n) for packet n when it is due (one every periodMs) while active(); restarts the count when not.</summary>
        private static void Pace(double periodMs, Func<bool> active, Action<long> send)
        {
            var watch = Stopwatch.StartNew();
            long sent = 0;
            while (true)
            {
                if (!active())
                {
                    watch.Restart();
                    sent = 0;
                }
                else
                {
                    while (sent <= watch.Elapsed.TotalMilliseconds / periodMs) send(sent++);
                }
                Thread.Sleep(2);
            }
        }

        private static void Background(ThreadStart run)
        {
            new Thread(run) { IsBackground = true }.Start();
        }

        private static HttpListener Http(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = body.StartsWith("{") || body.StartsWith("[") ? "application/json" : "text/plain";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is IOException)
            {
                Log("answer failed: " + ex.Message);
            }
        }

        // ---- devices ----

        private static void Tendzone()
        {
            int port = IntOpt("port", 9300), hosts = IntOpt("hosts", 1);
            var udp = new UdpClient(new IPEndPoint(Local, 0));
            Log("ready");
            Pace(4, () => true, n =>
            {
                for (int h = 0; h < hosts; h++)
                {
                    var packet = new byte[294];
                    PutBE(packet, 2, (int)n);
                    packet[36] = (byte)Mic(2 * h);
                    packet[37] = (byte)Mic(2 * h + 1);
                    for (int s = 0; s < 64; s++)
                    {
                        PutLE(packet, 38 + 4 * s, Sample(2 * h, n * 64 + s));
                        PutLE(packet, 40 + 4 * s, Sample(2 * h + 1, n * 64 + s));
                    }
                    udp.Send(packet, packet.Length, new IPEndPoint(Local, port + h));
                }
            });
        }

        private static void CreatorNew()
        {
            rate = 48000;
            int channels = IntOpt("channels", 4);
            bool open = false;
            var listener = new TcpListener(Local, IntOpt("port", 10166));
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    var stream = listener.AcceptTcpClient().GetStream();
                    var buff = new byte[1024];
                    var command = new List<byte>();
                    int len;
                    while ((len = stream.Read(buff, 0, buff.Length)) > 0)
                    {
                        foreach (byte b in buff.Take(len))
                        {
                            command.Add(b);
                            if (command.Count < 2 || command[command.Count - 2] != 0xFC || b != 0xFC) continue;
                            string hex = Hex(command.ToArray(), 0, command.Count);
                            Log("tcp " + hex);
                            if (hex == "000600000300FCFC") open = true;
                            command.Clear();
                        }
                    }
                    Log("closed");
                }
            });
            var udp = new UdpClient(new IPEndPoint(Local, 0));
            var group = IPAddress.Parse("224.1.1.11");
            udp.JoinMulticastGroup(group, Local);
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, Local.GetAddressBytes());
            Log("ready");
            Pace(160 * 1000.0 / rate, () => open, n =>
            {
                for (int i = 0; i < channels; i++)
                {
                    var packet = new byte[324];
                    PutBE(packet, 0, Mic(i));
                    for (int s = 0; s < 160; s++) PutBE(packet, 4 + 2 * s, Sample(i, n * 160 + s));
                    udp.Send(packet, packet.Length, new IPEndPoint(group, 1000 + i));
                }
            });
        }

        private static void Qituo2()
        {
            int port = IntOpt("port", 9400);
            NetworkStream stream = null;
            bool streaming = false;
            Background(() =>
            {
                while (true)
                {
                    try
                    {
                        var client = new TcpClient();
                        client.Connect(Local, port);
                        Log("connected");
                        stream = client.GetStream();
                        var buff = new byte[1024];
                        string text = "";
                        int len;
                        while ((len = stream.Read(buff, 0, buff.Length)) > 0)
                        {
                            text += Encoding.ASCII.GetString(buff, 0, len);
                            int end;
                            while ((end = text.IndexOf("\r\n")) >= 0)
                            {
                                string command = text.Substring(0, end);
                                text = text.Substring(end + 2);
                                Log("tcp " + command);
                                if (command == "*#04SA11") streaming = true;
                                if (command == "*#04SP12") streaming = false;
                            }
                        }
                        Log("closed");
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(200);
                    }
                    streaming = false;
                }
            });
            Log("ready");
            Pace(20, () => streaming, n =>
            {
                var packet = new byte[2586];
                packet[0] = 0x2A;
                packet[1] = 0x23;
                BitConverter.GetBytes((uint)n).CopyTo(packet, 4);
                for (int m = 0; m < 4; m++)
                {
                    int at = 16 + 642 * m;
                    PutLE(packet, at, Mic(m));
                    for (int s = 0; s < 320; s++) PutLE(packet, at + 2 + 2 * s, Sample(m, n * 320 + s));
                }
                try
                {
                    stream.Write(packet, 0, packet.Length);
                }
                catch (Exception)
                {
                    streaming = false;
                }
            });
        }

        private static void Milefen()
        {
            int port = IntOpt("port", 9500), hosts = IntOpt("hosts", 1);
            int[] gains = Enumerable.Repeat(IntOpt("gain", 30), 12).ToArray();
            Func<string, string> setGains = text =>
            {
                int[] values;
                try { values = text.Split(',').Select(int.Parse).ToArray(); } catch (FormatException) { values = null; }
                if (values == null || values.Length != 12) return null;
                gains = values;
                return string.Join(",", gains);
            };
            var http = Http(IntOpt("http-port", 9998));
            Background(() =>
            {
                while (true)
                {
                    var context = http.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    Log("http " + context.Request.HttpMethod + " " + Uri.UnescapeDataString(context.Request.Url.PathAndQuery));
                    string result = path == "/api/getGain" ? string.Join(",", gains)
                        : path == "/api/setGain" ? setGains(context.Request.QueryString["gain"] ?? "") : null;
                    Answer(context, result == null ? 400 : 200, result ?? "bad request");
                }
            });
            if (opts.ContainsKey("gain-udp"))
            {
                var gainUdp = new UdpClient(new IPEndPoint(Local, IntOpt("gain-udp", 11111)));
                Background(() =>
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        string text = Encoding.Default.GetString(gainUdp.Receive(ref from));
                        Log("gain-udp " + text);
                        byte[] reply = Encoding.Default.GetBytes(text == "getGain" ? string.Join(",", gains) : setGains(text) ?? "");
                        gainUdp.Send(reply, reply.Length, from);
                    }
                });
            }
            var udp = new UdpClient(new IPEndPoint(Local, 0));
            Log("ready");
            Pace(4, () => true, n =>
            {
                for (int h = 0; h < hosts; h++)
                {
                    var packet = new byte[1538];
                    PutLE(packet, 0, (int)n);
                    for (int mc = 0; mc < 12; mc++)
                    {
                        for (int s = 0; s < 64; s++) PutLE(packet, 2 + 128 * mc + 2 * s, Sample(12 * h + mc, n * 64 + s));
                    }
                    udp.Send(packet, packet.Length, new IPEndPoint(Local, port + h));
                }
            });
        }

        private static void Taiden()
        {
            int replyPort = IntOpt("reply-port", 9600);
            var udp = new UdpClient(new IPEndPoint(Local, IntOpt("port", 8300)));
            Log("ready");
            while (true)
            {
                IPEndPoint from = null;
                byte[] query = udp.Receive(ref from);
                string hex = Hex(query, 0, query.Length);
                Log("udp " + hex);
                if (hex != "EAE80201ED") continue;
                int[] seats = Speakers();
                var reply = new byte[18];
                new byte[] { 0xEA, 0xE8, 0x0F, 0x41, (byte)Math.Min(6, seats.Length) }.CopyTo(reply, 0);
                for (int i = 0; i < 6 && i < seats.Length; i++) PutBE(reply, 5 + 2 * i, seats[i]);
                reply[17] = 0xED;
                udp.Send(reply, reply.Length, new IPEndPoint(from.Address, replyPort));
            }
        }

        private static void BoschDcn(int at, int width)
        {
            var listener = new TcpListener(Local, IntOpt("port", 9451));
            listener.Start();
            Log("ready");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                var stream = client.GetStream();
                Log("connected");
                Background(() =>
                {
                    var buff = new byte[1024];
                    int len;
                    try
                    {
                        while ((len = stream.Read(buff, 0, buff.Length)) > 0) Log("tcp " + Hex(buff, 0, len));
                    }
                    catch (IOException)
                    {
                    }
                    Log("closed");
                });
                int speaker = -1;
                try
                {
                    while (client.Connected)
                    {
                        int[] seats = Speakers();
                        if (seats.Length > 0 && seats[0] != speaker)
                        {
                            speaker = seats[0];
                            var packet = new byte[20];
                            new byte[] { 0x05, 0x0E, 0x00, 0x43 }.CopyTo(packet, 0);
                            for (int i = 0; i < width; i++) packet[at + i] = (byte)(speaker >> (8 * (width - 1 - i)));
                            stream.Write(packet, 0, packet.Length);
                            Log("speaker " + speaker);
                        }
                        Thread.Sleep(100);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static void BoschCcs1000D()
        {
            string user = Opt("user", "admin"), password = Opt("password", "admin");
            var sids = new HashSet<string>();
            var json = new JavaScriptSerializer();
            var http = Http(IntOpt("port", 9700));
            Log("ready");
            while (true)
            {
                var context = http.GetContext();
                var request = context.Request;
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                string sid = request.Headers["sid"] ?? (request.Cookies["sid"] == null ? null : request.Cookies["sid"].Value);
                bool known = sid != null && sids.Contains(sid);
                string line = "http " + request.HttpMethod + " " + request.Url.AbsolutePath;
                if (request.Url.AbsolutePath == "/api/login")
                {
                    Dictionary<string, object> login = null;
                    object name = null, given = null;
                    try { login = json.Deserialize<Dictionary<string, object>>(body); } catch (ArgumentException) { }
                    bool ok = login != null && login.TryGetValue("username", out name) && login.TryGetValue("password", out given)
                        && user.Equals(name) && password.Equals(given);
                    string newSid = Guid.NewGuid().ToString("N");
                    if (ok) sids.Add(newSid);
                    Log(line + " " + name + (ok ? " ok" : " refused"));
                    Answer(context, ok ? 200 : 401, ok ? json.Serialize(new { id = 1, sid = newSid }) : "{\"error\":\"wrong username or password\"}");
                }
                else if (!known)
                {
                    Log(line + " refused: no session");
                    Answer(context, 401, "{\"error\":\"not logged in\"}");
                }
                else if (request.Url.AbsolutePath == "/api/speakers")
                {
                    int[] seats = Speakers();
                    Log(line + " " + string.Join(",", seats));
                    Answer(context, 200, json.Serialize(seats.Select((seat, i) => new { name = "Seat " + seat, prio = false, seatName = seat.ToString(), micOn = true, id = i + 1, participantId = i + 1 })));
                }
                else if (request.Url.AbsolutePath == "/api/logout")
                {
                    sids.Remove(sid);
                    Log(line + " ok");
                    Answer(context, 200, "{}");
                }
                else
                {
                    Log(line + " not found");
                    Answer(context, 404, "{\"error\":\"not found\"}");
                }
            }
        }
    }
}
