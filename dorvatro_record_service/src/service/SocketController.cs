/*
 * Serves the REST routes over an HttpListener at the given port. The constructor starts listening,
 * and a background thread accepts each request and queues it to the thread pool. onRequest adds
 * the CORS headers first and answers an OPTIONS preflight with an empty 200. Otherwise it reads
 * any body as UTF-8, then dispatches on method plus path to the ActiveHander, writing its results
 * as JSON, or as XML for the log. Unknown routes get 404 and any exception gets 500 with its
 * message; close stops the listener, which ends the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.service
{
    /// <summary>
    /// The HTTP API for browsers of other origins (config support_cross_origin): the routes of
    /// IRestServices over an HttpListener, each answer with CORS headers, and an answer to the
    /// OPTIONS preflight.
    /// </summary>
    public class SocketController
    {
        private HttpListener mListener;
        private ActiveHander mActiveHander;

        public SocketController(RecordController recordController, int port)
        {
            mActiveHander = new ActiveHander(recordController);
            mListener = new HttpListener();
            // The + wildcard matches any host name the request names for this port.
            mListener.Prefixes.Add("http://+:" + port + "/");
            mListener.Start();
            // A background thread, so this accept loop does not keep the process alive on its own.
            new Thread(listen) { IsBackground = true }.Start();
            LogUtil.Debug("SocketController http://+:" + port + " open ok");
        }

        private void listen()
        {
            while (mListener.IsListening)
            {
                try
                {
                    // GetContext blocks until a request arrives; after close it throws, and the
                    // IsListening check below keeps that shutdown exception out of the error log
                    // and lets the loop end.
                    HttpListenerContext context = mListener.GetContext();
                    // Each request runs on a pool thread, so a slow handler does not hold up
                    // accepting the next connection.
                    ThreadPool.QueueUserWorkItem(onRequest, context);
                }
                catch (Exception e)
                {
                    if (mListener.IsListening)
                    {
                        LogUtil.Error("SocketController listen error", e);
                    }
                }
            }
        }

        private void onRequest(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                response.AddHeader("Access-Control-Allow-Origin", "*");
                response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                // Echoes back whatever headers the preflight asked for, and allows Content-Type
                // when it asked for none.
                response.AddHeader("Access-Control-Allow-Headers", request.Headers["Access-Control-Request-Headers"] ?? "Content-Type");
                if (request.HttpMethod == "OPTIONS")
                {
                    // The headers are added before this call because write closes the output
                    // stream, which sends the response.
                    write(response, 200, "text/plain", "");
                    return;
                }
                string body = "";
                if (request.HasEntityBody)
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                }
                // AbsolutePath has no query string, so GET /enable?lang=en still matches "GET
                // /enable" and lang is read from QueryString.
                string route = request.HttpMethod + " " + request.Url.AbsolutePath;
                LogUtil.Debug("SocketController request: " + route);
                switch (route)
                {
                    case "GET /":
                        write(response, 200, "application/json", mActiveHander.onQueryStatus().toJSONString());
                        break;
                    case "GET /enable":
                        write(response, 200, "application/json", mActiveHander.onQueryEnable(request.QueryString["lang"]).toJSONString());
                        break;
                    case "GET /log":
                        // The log text is escaped so that <, > or & in it cannot break the XML
                        // wrapper around it.
                        write(response, 200, "application/xml", "<onGetRecordLogResponse><onGetRecordLogResult>" + SecurityElement.Escape(mActiveHander.onGetRecordLog().ToString()) + "</onGetRecordLogResult></onGetRecordLogResponse>");
                        break;
                    case "POST /api":
                        write(response, 200, "application/json", mActiveHander.onPostAction(body).toJSONString());
                        break;
                    case "GET /devices":
                        write(response, 200, "application/json", mActiveHander.getDevices().toJSONString());
                        break;
                    case "GET /deviceManager/deviceAmount":
                        write(response, 200, "application/json", mActiveHander.GetDeviceManagerCount().toJSONString());
                        break;
                    case "POST /deviceManager/deviceList":
                        write(response, 200, "application/json", mActiveHander.GetDeviceListEntity().toJSONString());
                        break;
                    case "GET /deviceManager/device":
                        write(response, 200, "application/json", mActiveHander.GetDeviceEntity().toJSONString());
                        break;
                    case "POST /deviceManager/start":
                        write(response, 200, "application/json", mActiveHander.StartRecord(body).toJSONString());
                        break;
                    case "POST /deviceManager/stop":
                        write(response, 200, "application/json", mActiveHander.StopRecord().toJSONString());
                        break;
                    default:
                        write(response, 404, "text/plain", "not found: " + route);
                        break;
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("SocketController onRequest error", e);
                try
                {
                    // If the failure came after the response was already written and closed, this
                    // write throws too, and that second error is dropped.
                    write(response, 500, "text/plain", e.Message);
                }
                catch (Exception)
                {
                }
            }
        }

        private void write(HttpListenerResponse response, int code, string contentType, string text)
        {
            // A null text gives an empty body; the length is set before writing, as HttpListener
            // needs.
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            response.StatusCode = code;
            response.ContentType = contentType + "; charset=utf-8";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.OutputStream.Close();
        }

        public void close()
        {
            // Stop makes IsListening false, so listen leaves its loop once GetContext throws.
            mListener.Stop();
            mListener.Close();
        }
    }
}
