/*
 * Hosts a websocket-sharp server on one port with a Listener service at the root path, and funnels
 * every session's incoming messages into this wrapper's single onMessage event. The constructor
 * builds the server, but clients can connect only after Start, which also logs one loopback URL
 * per registered path. Handlers receive the Listener session as sender and can answer through its
 * sendMessage.
 */
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace com.milefen.dorvatro.util
{
    public class ApiPath
    {
        public const String API_PATH_ROOT = "/";
        public const String API_PATH_ENABLE  = "/enable";
        public const String API_PATH_API= "/api";
        public const String API_PATH_QUERYSUBS = "/querysubs";
    }

    public class MyWebSocketServer
    {
        public event EventHandler<MessageEventArgs> onMessage;
        WebSocketServer wssv = null;
        private int mPort = 0;
        public MyWebSocketServer(int port)
        {
            mPort = port;
            init();
        }

        void init()
        {
            wssv = new WebSocketServer(mPort);

            Action<Listener> attachMessageHandler = AttachMessageHandler;
            // websocket-sharp runs this initializer for each new Listener session, so every
            // connection gets its message handler attached.
            wssv.AddWebSocketService<Listener>(ApiPath.API_PATH_ROOT, attachMessageHandler);
        }

        public void Start()
        {
            if (null != wssv)
            {
                wssv.Start();
                LogUtil.Info("ws server url:");
                foreach (var host in wssv.WebSocketServices.Hosts)
                {
                    LogUtil.Info(String.Format("ws://127.0.0.1:{0}{1}", wssv.Port, host.Path));
                }
            }
        }

        public void Stop()
        {
            if (null != wssv)
            {
                wssv.Stop();
            }
        }

        void AttachMessageHandler(Listener listener)
        {
            listener.onMessage += new EventHandler<MessageEventArgs>(listener_onMessage);
        }

        private void listener_onMessage(object sender, MessageEventArgs e)
        {
            if (null != onMessage)
            {
                onMessage(sender, e);
            }
        }
    }

    public class Listener : WebSocketBehavior
    {
        public event EventHandler<MessageEventArgs> onMessage;
        protected override void OnMessage(MessageEventArgs e)
        {
            if (null != onMessage)
            {
                onMessage(this, e);
            }
        }

        public void sendMessage(string message)
        {
            // Sends only to this session's client.
            Send(message);
        }
    }
}
