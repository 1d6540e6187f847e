// Stand-in for the data receiver: the WebSocket server at the capture program's data URL. It takes the
// audio frames (int16 channelId LE, int16 micId LE, [uint32 sn BE when the connection's send-sn header is
// True, or always with --sn], audio) and writes what it got under --out DIR:
//   headers.log  one line per connection: the handshake headers Client-Tag, send-sn, Aue, audio-Tag (tab separated)
//   ch<channelId>.pcm  the audio of that channel, appended frame by frame
//   frames.log   one line per frame: "channelId micId sn length" (sn "-" when the frame carries none)
//   text.log     each text message, one a line
// Usage: dorvatro_data_receiver.exe --port N [--path /rec] --out DIR [--sn]; prints "listening" when ready.
using System;
using System.IO;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace com.milefen.dorvatro.stubs
{
    public class DataReceiver : WebSocketBehavior
    {
        private static readonly object fileLock = new object();
        private static string outDir;
        private static bool forceSn;
        private static readonly string[] headerNames = { "Client-Tag", "send-sn", "Aue", "audio-Tag" };
        private bool withSn;

        public static void Main(string[] args)
        {
            int port = 0;
            string path = "/rec";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--path") path = args[++i];
                else if (args[i] == "--out") outDir = args[++i];
                else if (args[i] == "--sn") forceSn = true;
            }
            if (port == 0 || outDir == null)
            {
                Console.Error.WriteLine("usage: dorvatro_data_receiver.exe --port N [--path /rec] --out DIR [--sn]");
                Environment.Exit(2);
            }
            Directory.CreateDirectory(outDir);
            var server = new WebSocketServer(port);
            server.AddWebSocketService<DataReceiver>(path);
            server.Start();
            Console.WriteLine("listening");
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
        }

        protected override void OnOpen()
        {
            var line = "";
            foreach (var name in headerNames)
                line += (line.Length > 0 ? "\t" : "") + name + "=" + Context.Headers[name];
            bool sn;
            withSn = forceSn || (bool.TryParse(Context.Headers["send-sn"], out sn) && sn);
            Append("headers.log", line);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (!e.IsBinary)
            {
                Append("text.log", e.Data);
                return;
            }
            var data = e.RawData;
            int head = withSn ? 8 : 4;
            if (data.Length < head)
                return;
            short channelId = (short)(data[0] | data[1] << 8);
            short micId = (short)(data[2] | data[3] << 8);
            string sn = withSn ? ((uint)(data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7])).ToString() : "-";
            lock (fileLock)
            {
                using (var f = new FileStream(Path.Combine(outDir, "ch" + channelId + ".pcm"), FileMode.Append))
                    f.Write(data, head, data.Length - head);
                Append("frames.log", channelId + " " + micId + " " + sn + " " + (data.Length - head));
            }
        }

        private static void Append(string file, string line)
        {
            lock (fileLock)
                File.AppendAllText(Path.Combine(outDir, file), line + Environment.NewLine);
        }
    }
}
