// Stand-in for the websocket-sharp client build the capture program was written against (the one with
// WebSocket.ExtendHeaderItems, extra headers in the opening handshake): only the client members the
// program calls, handing on to System.Net.WebSockets.ClientWebSocket. Assembly WebSocketSharp.Client, so
// it does not clash with WebSocketSharp-netstandard's websocket-sharp.dll (the service's server) in bin/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketSharp
{
    /// <summary>
    /// Each successful Connect wraps one ClientWebSocket and turns its results into websocket-sharp
    /// style events: Connect blocks on the handshake, then starts a background Receive loop that
    /// gathers frames into whole messages for OnMessage. Send, Close and the reply to a server
    /// close all take sendLock, so a close frame never goes out in the middle of a message being
    /// sent. Once a connection is open, a failed send, a receive exception, a server close and a
    /// local Close all end in Closed. Closed raises OnClose only for the current client and only
    /// once per connection, using closeRaised. A failed handshake raises OnError and OnClose 1006
    /// directly instead.
    /// </summary>
    public enum WebSocketState { Connecting, Open, Closing, Closed }

    public class MessageEventArgs : EventArgs
    {
        internal MessageEventArgs(bool isText, byte[] rawData)
        {
            IsText = isText;
            RawData = rawData;
        }

        public bool IsText { get; private set; }
        public bool IsBinary { get { return !IsText; } }
        public byte[] RawData { get; private set; }
        public string Data { get { return Encoding.UTF8.GetString(RawData); } }
    }

    public class ErrorEventArgs : EventArgs
    {
        internal ErrorEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; private set; }
        public Exception Exception { get; private set; }
    }

    public class CloseEventArgs : EventArgs
    {
        internal CloseEventArgs(ushort code, string reason)
        {
            Code = code;
            Reason = reason ?? "";
        }

        public ushort Code { get; private set; }
        public string Reason { get; private set; }
        public bool WasClean { get { return Code != 1006; } }
    }

    public class WebSocket
    {
        private readonly Uri uri;
        private readonly string[] protocols;
        private readonly object sendLock = new object();
        private ClientWebSocket ws;
        private Task receiving;
        private volatile WebSocketState state = WebSocketState.Connecting;
        private int closeRaised;

        public event EventHandler OnOpen;
        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<CloseEventArgs> OnClose;

        // Added to the opening handshake of each Connect.
        public Dictionary<string, string> ExtendHeaderItems { get; set; }

        public WebSocketState ReadyState { get { return state; } }

        public WebSocket(string url, params string[] protocols)
        {
            if (url == null)
                throw new ArgumentNullException("url");
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "ws" && u.Scheme != "wss"))
                throw new ArgumentException("Not a WebSocket URL: " + url, "url");
            uri = u;
            this.protocols = protocols ?? new string[0];
        }

        // Blocks until the handshake is done (OnOpen) or has failed (OnError, OnClose 1006).
        public void Connect()
        {
            if (state == WebSocketState.Open || state == WebSocketState.Closing)
            {
                Error("The current state of the connection is not Connecting or Closed.", null);
                return;
            }
            var client = new ClientWebSocket();
            foreach (var p in protocols)
                client.Options.AddSubProtocol(p);
            if (ExtendHeaderItems != null)
                foreach (var h in ExtendHeaderItems)
                    if (h.Value != null)
                        client.Options.SetRequestHeader(h.Key, h.Value);
            state = WebSocketState.Connecting;
            try
            {
                client.ConnectAsync(uri, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                client.Dispose();
                state = WebSocketState.Closed;
                Error("An error has occurred while connecting.", ex);
                if (OnClose != null)
                    OnClose(this, new CloseEventArgs(1006, "An error has occurred while connecting."));
                return;
            }
            ws = client;
            closeRaised = 0;
            state = WebSocketState.Open;
            if (OnOpen != null)
                OnOpen(this, EventArgs.Empty);
            receiving = Task.Run(() => Receive(client));
        }

        public void Send(string data)
        {
            Send(WebSocketMessageType.Text, Encoding.UTF8.GetBytes(data));
        }

        public void Send(byte[] data)
        {
            Send(WebSocketMessageType.Binary, data);
        }

        private void Send(WebSocketMessageType type, byte[] data)
        {
            if (state != WebSocketState.Open)
                throw new InvalidOperationException("The current state of the connection is not Open.");
            var client = ws;
            try
            {
                lock (sendLock)
                    client.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Error("An error has occurred during a send.", ex);
                client.Abort();
                Closed(client, 1006, "An error has occurred during a send.");
            }
        }

        // Sends the close frame and waits (at most 5 s, as websocket-sharp's WaitTime) for the server's.
        public void Close()
        {
            var client = ws;
            if (state != WebSocketState.Open || client == null)
                return;
            state = WebSocketState.Closing;
            try
            {
                lock (sendLock)
                    if (client.State == System.Net.WebSockets.WebSocketState.Open)
                        client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
                if (receiving != null && !receiving.Wait(5000))
                    client.Abort();
            }
            catch (Exception ex)
            {
                client.Abort();
            }
            Closed(client, 1005, "");
        }

        private async Task Receive(ClientWebSocket client)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = await client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        state = WebSocketState.Closing;
                        lock (sendLock)
                            if (client.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                                client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
                        Closed(client, (ushort)(r.CloseStatus ?? WebSocketCloseStatus.Empty), r.CloseStatusDescription);
                        return;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage)
                        continue;
                    var data = message.ToArray();
                    message.SetLength(0);
                    if (OnMessage != null)
                        OnMessage(this, new MessageEventArgs(r.MessageType == WebSocketMessageType.Text, data));
                }
            }
            catch (Exception ex)
            {
                if (state == WebSocketState.Open)
                    Error("An exception has occurred while receiving.", ex);
                client.Abort();
                Closed(client, 1006, "An exception has occurred while receiving.");
            }
        }

        // Raises OnClose once per connection.
        private void Closed(ClientWebSocket client, ushort code, string reason)
        {
            if (client != ws || Interlocked.Exchange(ref closeRaised, 1) == 1)
                return;
            state = WebSocketState.Closed;
            client.Dispose();
            if (OnClose != null)
                OnClose(this, new CloseEventArgs(code, reason));
        }

        private void Error(string message, Exception ex)
        {
            if (OnError != null)
                OnError(this, new ErrorEventArgs(message, ex));
        }
    }
}
