/*
 * Adapts a WebSocketClient to the IDataSender interface. The constructor creates the client for
 * the given url and attaches empty open, close and error handlers, and the remaining methods
 * forward to the client.
 */
using com.milefen.dorvatro.record.util.net;
using com.milefen.dorvatro.util;
using System.Collections.Generic;
using WebSocketSharp;

namespace com.milefen.dorvatro.record.util
{
    public class WebSocketSender : IDataSender
    {
        public string url;

        /// <summary>
        /// Setter only. The headers are handed to the client, which exists from construction
        /// onward.
        /// </summary>
        public Dictionary<string, string> ExtendHeaderItems
        {
            set
            {
                if (client != null)
                {
                    client.ExtendHeaderItems = value;
                }
            }
        }

        WebSocketClient client = null;

        public WebSocketSender(string url)
        {
            this.url = url;
            client = new WebSocketClient(this.url, null);

            client.onOpen += client_onOpen;
            client.onClose += client_onClose;
            client.onError += client_onError;

        }

        private void client_onError(object sender, ErrorEventArgs e)
        {
        }

        private void client_onClose(object sender, CloseEventArgs e)
        {
        }

        private void client_onOpen(object sender, System.EventArgs e)
        {
        }

        public void connect()
        {
            client.connect();
        }

        /// <summary>
        /// length and mid are not used. The whole data array is sent and the client's result is
        /// returned as is.
        /// </summary>
        public int send(byte[] data, int length = 0, int mid = 0)
        {
            return client.send(data);
        }

        public int send(string text)
        {
            return client.send(text);
        }

        public bool isConnected()
        {
            return client.isConnected();
        }

        public void close()
        {
            client.close();
        }

    }
}
