/*
 * Wraps a WebSocketSharp connection to one URL and re-raises its open, message, error and close
 * events with this wrapper as the sender. The constructor creates the socket and wires the
 * handlers. connect applies any extra header items and opens the connection, and send and close
 * act on the same socket. Failures in these steps are logged rather than thrown, and send reports
 * a "not open" failure as -1.
 */
using System;
using System.Collections.Generic;
using WebSocketSharp;
namespace com.milefen.dorvatro.util
{
    public class WebSocketClient
    {
        public event EventHandler<EventArgs> onOpen;
        public event EventHandler<MessageEventArgs> onMessage;
        public event EventHandler<ErrorEventArgs> onError;
        public event EventHandler<CloseEventArgs> onClose;

        //header
        public Dictionary<string, string> ExtendHeaderItems { private get; set; }

        private string url = null;
        /// <summary>
        /// Stays null if the constructor fails. Later calls then throw inside their try blocks and
        /// are logged, and isConnected returns false.
        /// </summary>
        private WebSocket wsClient;
        /// <summary>
        /// init websocket
        /// </summary>
        /// <param name="url"> ws://127.0.0.1/WebSocket </param>
        /// <param name="protocols"></param>
        public WebSocketClient(string url, string[] protocols = null)
        {
            try
            {
                LogUtil.Debug("init websocket");
                this.url = url;
                this.wsClient = new WebSocketSharp.WebSocket(url, protocols);
                this.wsClient.OnOpen += wsClient_OnOpen;
                this.wsClient.OnMessage += wsClient_OnMessage;
                this.wsClient.OnError += wsClient_OnError;
                this.wsClient.OnClose += wsClient_OnClose;
            }
            catch (Exception ex)
            {
                LogUtil.Error("init websocket error !", ex);
            }
        }
        /// <summary>
        /// connect 
        /// </summary>
        public void connect()
        {
            try
            {
                LogUtil.Debug("websocket url: " + this.url + " connect ...");
                // A null dictionary leaves the socket's current header setting unchanged.
                if (ExtendHeaderItems != null)
                    wsClient.ExtendHeaderItems = ExtendHeaderItems;
                this.wsClient.Connect();
            }
            catch (Exception ex)
            {
                LogUtil.Error("websocket url: " + this.url + " fail", ex);
            }
        }

        private void wsClient_OnClose(object sender, CloseEventArgs e)
        {
            LogUtil.Debug("websocket onClose:" + e.Code + " " + e.Reason);
            // Handlers receive this wrapper as the sender, not the inner socket, and get the
            // library's event data unchanged.
            if (onClose != null)
            {
                onClose(this, e);
            }
        }

        private void wsClient_OnError(object sender, ErrorEventArgs e)
        {
            LogUtil.Debug("websocket OnError:" + e.Message);
            if (onError != null)
            {
                onError(this, e);
            }
        }
        private void wsClient_OnMessage(object sender, MessageEventArgs e)
        {
            // Messages are forwarded without logging, unlike the other events.
            if (onMessage != null)
            {
                onMessage(this, e);
            }
        }

        /// <summary>
        /// 是否连接成功
        /// </summary>
        /// <returns></returns>
        public bool isConnected()
        {
            if (this.wsClient == null)
                return false;
            // Only the Open state counts, so Connecting and Closing both report false.
            return this.wsClient.ReadyState == WebSocketState.Open;
        }
        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public int send(string text)
        {
            int res = 0;
            try
            {
                this.wsClient.Send(text);
            }
            catch (Exception ex)
            {
                // The result is -1 only when the exception text contains "not open", in any case.
                // Other send errors are logged and still return 0, the same value as success.
                if (ex.Message.ToLower().Contains("not open"))
                {
                    res = -1;
                }
                LogUtil.Error("websocket send text error !", ex);
            }
            return res;
        }

        public int send(byte[] data)
        {
            int res = 0;
            try
            {
                this.wsClient.Send(data);
            }
            catch (Exception ex)
            {
                if (ex.Message.ToLower().Contains("not open"))
                {
                    res = -1;
                }
                LogUtil.Error("websocket send data error !", ex);
            }
            return res;
        }
        private void wsClient_OnOpen(object sender, EventArgs e)
        {
            if (onOpen != null)
            {
                onOpen(this, e);
            }
            // Subscribers run before the open is logged.
            LogUtil.Debug("websocket onOpen");
        }

        /// <summary>
        /// close
        /// </summary>
        public void close()
        {
            try
            {
                if (this.wsClient != null)
                {
                    this.wsClient.Close();
                    LogUtil.Debug("websocket close ok");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("websocket close error", ex);
            }
        }

        public void Dispose()
        {
            if (this.wsClient != null)
            {
                // Only the reference is dropped; closing the connection is left to close. After
                // this, isConnected returns false and send logs an error and returns 0.
                this.wsClient = null;
            }
        }
    }
}
