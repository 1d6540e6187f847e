extern alias record;
using System;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;
using HttpUtitl = record::com.milefen.dorvatro.util.HttpUtitl;

namespace Dorvatro.Tests
{
    /// <summary>The capture program's HTTP helpers, called directly against a small HttpListener on 127.0.0.1.</summary>
    public class HttpUtilTests
    {
        /// <summary>Answers every request with 200 and the given body, until disposed.</summary>
        private sealed class Server : IDisposable
        {
            public readonly string Url;
            private readonly HttpListener listener = new HttpListener();

            /// <summary>
            /// Takes a free port on 127.0.0.1. The serving thread is a background thread, so it
            /// never keeps the test process alive.
            /// </summary>
            public Server(string body)
            {
                Url = "http://127.0.0.1:" + ProgramDir.FreePorts(1) + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var context = listener.GetContext();
                            byte[] bytes = Encoding.UTF8.GetBytes(body);
                            // The length has to be set before the first write, because headers
                            // cannot change once output has started.
                            context.Response.ContentLength64 = bytes.Length;
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // stopped
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                // Closing the listener makes the pending GetContext throw, and the catch then ends
                // the serving thread.
                listener.Close();
            }
        }

        [Fact]
        public void GetAndPostSucceedOnEveryRepeatedRequest()
        {
            using (var server = new Server("ok"))
            {
                // Three rounds, so a helper that only works on its first call fails here.
                for (int i = 0; i < 3; i++)
                {
                    Assert.True(HttpUtitl.get(server.Url + "get"), "get " + i);
                    Assert.True(HttpUtitl.post(server.Url + "post", "{}"), "post " + i);
                }
            }
        }
    }
}
