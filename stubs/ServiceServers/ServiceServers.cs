// Stand-in for the two servers the recording service calls over HTTP, in one small HttpListener program:
//   the licence server   GET  {url}/api/recordServiceAuth?timestamp=..&signature=..
//                        always refuses: {"code":"100015","status":"FAIL",...} (no licence can be had here),
//                        so RecordController.authentication answers 100015.
//   the device-management server (config server_url)
//                        POST {url}/register  -> {"action":"register","code":0,"desc":"registered"}
//                        POST {url}/report    -> {"action":"report","code":0,"desc":"received"}
// Every request is written as one line "METHOD path?query body" to stdout and, with --log FILE, appended to FILE.
// Usage: dorvatro_service_servers.exe [--port 8020] [--log FILE]; prints "listening" when ready.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace com.milefen.dorvatro.stubs
{
    public static class ServiceServers
    {
        public static void Main(string[] args)
        {
            int port = 8020;
            string log = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--log") log = args[i + 1];
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening");
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                string line = request.HttpMethod + " " + request.Url.PathAndQuery + " " + body;
                Console.WriteLine(line);
                if (log != null)
                    File.AppendAllText(log, line + Environment.NewLine);

                int status = 200;
                string answer;
                string path = request.Url.AbsolutePath.TrimEnd('/');
                if (path.EndsWith("/api/recordServiceAuth"))
                    answer = "{\"code\":\"100015\",\"status\":\"FAIL\",\"message\":\"licence refused: no licence is issued by this stand-in\",\"content\":\"\"}";
                else if (path.EndsWith("/register") && request.HttpMethod == "POST")
                    answer = "{\"action\":\"register\",\"code\":0,\"desc\":\"registered\"}";
                else if (path.EndsWith("/report") && request.HttpMethod == "POST")
                    answer = "{\"action\":\"report\",\"code\":0,\"desc\":\"received\"}";
                else
                {
                    status = 404;
                    answer = "not found";
                }
                byte[] data = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.OutputStream.Close();
            }
        }
    }
}
