/*
 * Calls the capture program's buffer, socket and string helpers in-process through the extern
 * alias record and checks their results, callbacks and thread use. Types not imported by name are
 * looked up in the capture assembly by full name and driven through reflection. Whether a
 * background receive loop has ended is judged from thread-pool occupancy: BusyPoolThreads takes a
 * baseline before a receiver starts and LoopEnds waits for the count to fall back to it, so other
 * pool work running at that moment would keep the count up.
 */
extern alias record;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;
using BufferManager = record::com.milefen.dorvatro.record.util.buffer.BufferManager;
using MultiCastReceiverNew = record::com.milefen.dorvatro.record.util.MultiCastReceiverNew;
using QueueBufferHandler = record::com.milefen.dorvatro.record.util.buffer.QueueBufferHandler;
using StringHepler = record::com.milefen.dorvatro.util.StringHepler;
using TcpReceiveDataArgs = record::com.milefen.dorvatro.record.util.net.TCP.ReceiveDataArgs;
using TcpSender = record::com.milefen.dorvatro.util.TcpSender;
using UdpReceiver = record::com.milefen.dorvatro.util.UdpReceiver;

namespace Dorvatro.Tests
{
    /// <summary>The capture program's buffer, socket and string helpers, called directly.</summary>
    public class CaptureUtilTests
    {
        /// <summary>
        /// Any imported type leads to the capture assembly, which is searched by name for the types
        /// not imported.
        /// </summary>
        private static readonly Assembly CaptureAssembly = typeof(BufferManager).Assembly;

        private static int BusyPoolThreads()
        {
            // Worker threads in use are the pool maximum minus those still available; the I/O
            // completion counts land in io and are ignored.
            int max, available, io;
            ThreadPool.GetMaxThreads(out max, out io);
            ThreadPool.GetAvailableThreads(out available, out io);
            return max - available;
        }

        /// <summary>True when the pool threads in use drop back to busy (a receive loop ended).</summary>
        private static bool LoopEnds(int busy)
        {
            // Polls for up to 3 s until the busy count is at or below the baseline, then compares
            // the returned count again, so the result is false when the drop was never seen.
            return Harness.WaitFor(BusyPoolThreads, n => n <= busy, 3) <= busy;
        }

        [Fact]
        public void BufferManagerReadsOnlyValidData()
        {
            var buffer = new BufferManager(200000);
            // Only ten bytes are in the buffer, so a read of 4 at offset 8 would need bytes up to
            // 12 and must give null rather than a short array.
            buffer.WriteBuffer(new byte[10]);
            Assert.Null(buffer.readBuffer(8, 4));

            // Topping up to 102500 bytes makes a 50-byte read at 102400 fit (102450 ≤ 102500); the
            // count expected afterwards, 100, equals 102500 − 102400.
            buffer.WriteBuffer(Enumerable.Range(0, 102500 - 10).Select(i => (byte)i).ToArray());
            Assert.Equal(50, buffer.readBuffer(102400, 50).Length);
            Assert.Equal(100, buffer.GetDataCount());
        }

        [Fact]
        public void StringHeplerBadHexGivesNull()
        {
            // Hex pairs separated by a space parse; one non-hex pair anywhere makes the whole
            // result null.
            Assert.Equal(new byte[] { 0x0A, 0x1F }, StringHepler.String16ToByte("0A 1F"));
            Assert.Null(StringHepler.String16ToByte("0AZZ1F"));
        }

        [Fact]
        public void WavStreamBareFileName()
        {
            // A bare file name has no directory part and resolves against the current directory,
            // which the test points at a fresh temp folder and restores and deletes in finally.
            string cwd = Environment.CurrentDirectory;
            string dir = Path.Combine(Path.GetTempPath(), "dorvatro-wav-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            try
            {
                Environment.CurrentDirectory = dir;
                // WavStream is built by reflection with a file name and false; disposing it at
                // once must still leave the file created.
                var stream = (IDisposable)Activator.CreateInstance(CaptureAssembly.GetType("com.milefen.dorvatro.util.WavStream"), "bare.pcm", false);
                stream.Dispose();
                Assert.True(File.Exists(Path.Combine(dir, "bare.pcm")));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void QueueBufferHandlerIdleWithoutBusyCore()
        {
            var handler = new QueueBufferHandler(100);
            var got = new ConcurrentQueue<int>();
            // The callback runs off the test thread, so mid values go into a concurrent queue.
            handler.QueueCallBack += (s, e) => got.Enqueue(e.AudioBuffer.Mid);
            try
            {
                // One 4-byte append with mid 7 must reach the callback exactly once within 3 s.
                handler.AppendData(7, new byte[4]);
                Assert.Equal(new[] { 7 }, Harness.WaitFor(() => got.ToArray(), a => a.Length > 0, 3));

                var process = Process.GetCurrentProcess();
                // CPU time of the whole test process is sampled around one idle second; a thread
                // spinning on an empty queue would use close to all 1000 ms, far above the 150 ms
                // allowed.
                TimeSpan before = process.TotalProcessorTime;
                Thread.Sleep(1000);
                process.Refresh();
                double busy = (process.TotalProcessorTime - before).TotalMilliseconds;
                Assert.True(busy < 150, "an idle handler keeps a core busy: " + busy + " ms");
            }
            finally
            {
                handler.Dispose();
            }
        }

        [Fact]
        public void UdpReceiverSendReachesServer()
        {
            // Port 0 lets the OS pick a free loopback port for the server.
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var receiver = new UdpReceiver("127.0.0.1", ((IPEndPoint)server.Client.LocalEndPoint).Port, 0);
                receiver.start();
                try
                {
                    // send is retried until it reports 3 bytes sent; the server then has 2 s to
                    // receive exactly those three bytes.
                    Assert.Equal(3, Harness.WaitFor(() => receiver.send(new byte[] { 1, 2, 3 }), n => n == 3, 3));
                    server.Client.ReceiveTimeout = 2000;
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.Equal(new byte[] { 1, 2, 3 }, server.Receive(ref from));
                }
                finally
                {
                    receiver.stop();
                }
            }
        }

        [Fact]
        public void MultiCastReceiverNewCloseEndsLoop()
        {
            // The baseline is taken before the receiver exists, so a receive loop it runs counts
            // above it.
            int busy = BusyPoolThreads();
            int port = ProgramDir.FreePorts(1);
            // The same free port is passed twice; the receiver must report open within 3 s before
            // Close is tried.
            var receiver = new MultiCastReceiverNew(0, 0, "224.1.1.11", port, port);
            Assert.True(Harness.WaitFor(() => receiver.IsOpen(), open => open, 3));
            receiver.Close();
            Assert.True(LoopEnds(busy), "the receive loop goes on after Close");
        }

        [Fact]
        public void TcpSenderEachClientGetsItsOwnBytesOnce()
        {
            int port = ProgramDir.FreePorts(1);
            // TcpSender listens on the port; clients connect to it, and each callback pairs the
            // bytes with the sending client's endpoint in mIp.
            var sender = new TcpSender("127.0.0.1", port);
            var got = new ConcurrentQueue<string>();
            sender.ClientCallBack += (s, e) => got.Enqueue(e.mIp + "=" + Encoding.UTF8.GetString(e.mData));
            sender.connect();
            var a = new TcpClient();
            // Connecting is retried for up to 3 s, since the listener may not accept yet right
            // after connect().
            Harness.WaitFor(() => { try { a.Connect(IPAddress.Loopback, port); } catch (SocketException) { } return a.Connected; }, c => c, 3);
            Assert.True(Harness.WaitFor(sender.isConnected, c => c, 3));
            var b = new TcpClient();
            b.Connect(IPAddress.Loopback, port);
            Thread.Sleep(300);

            foreach (string text in new[] { "ab", "cd" })
            {
                a.GetStream().Write(Encoding.UTF8.GetBytes("a" + text), 0, 3);
                b.GetStream().Write(Encoding.UTF8.GetBytes("b" + text), 0, 3);
                // b's accept waits for a pool thread, so both reads are awaited before the next write
                Harness.WaitFor(() => got.Count(x => x.EndsWith(text)), n => n >= 2, 5);
            }
            // Each client's local endpoint is how the sender sees it; each endpoint must be paired
            // with its own two 3-byte writes, each exactly once, and sorting both sides ignores
            // arrival order between clients.
            string[] expected = { a.Client.LocalEndPoint + "=aab", a.Client.LocalEndPoint + "=acd", b.Client.LocalEndPoint + "=bab", b.Client.LocalEndPoint + "=bcd" };
            a.Close();
            b.Close();
            // The 500 ms after closing lets any duplicate or stray callback arrive before the
            // comparison.
            Thread.Sleep(500);
            Assert.Equal(expected.OrderBy(x => x), got.OrderBy(x => x));

            sender.Dispose();
        }

        [Fact]
        public void TcpReceiverPassesReceivedBytesAndEndsWhenClosed()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Type type = CaptureAssembly.GetType("com.milefen.dorvatro.record.util.net.TCP.TcpReceiver");
            var got = new ConcurrentQueue<byte[]>();
            try
            {
                // the server closes the connection
                int busy = BusyPoolThreads();
                // The receiver is built through its public instance constructor with host, port
                // and 1024; its event and methods are reached by name.
                object receiver = Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.Instance, null, new object[] { "127.0.0.1", port, 1024 }, null);
                type.GetEvent("ReceiverCallBack").AddEventHandler(receiver, new EventHandler<TcpReceiveDataArgs>((s, e) => got.Enqueue(e.mData)));
                // Connect must return true before the listener accepts, and AcceptTcpClient then
                // takes that connection.
                Assert.True((bool)type.GetMethod("Connect").Invoke(receiver, null));
                using (TcpClient server = listener.AcceptTcpClient())
                {
                    server.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
                    // The three bytes the server writes must arrive as one callback array.
                    Assert.Equal(new[] { new byte[] { 1, 2, 3 } }, Harness.WaitFor(() => got.ToArray(), g => g.Length > 0, 3));
                }
                // Leaving the using block closed the server end; the receiver's loop must end on
                // its own.
                Assert.True(LoopEnds(busy), "the receive loop goes on after the server closed");

                // Stop closes the socket
                receiver = Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.Instance, null, new object[] { "127.0.0.1", port, 1024 }, null);
                // A second receiver connects while the server end stays open, so only Stop, called
                // after 200 ms, can end its loop.
                Assert.True((bool)type.GetMethod("Connect").Invoke(receiver, null));
                using (TcpClient server = listener.AcceptTcpClient())
                {
                    Thread.Sleep(200);
                    type.GetMethod("Stop").Invoke(receiver, null);
                    Assert.True(LoopEnds(busy), "the receive loop goes on after Stop");
                }
            }
            finally
            {
                // Stopping the listener in finally frees its port even when an assertion fails.
                listener.Stop();
            }
        }
    }
}
