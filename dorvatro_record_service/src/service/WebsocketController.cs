/*
 * Receives WebSocket messages on the given port and answers each text message on the same session
 * with the JSON of RecordController.onAction's result. That call is passed the sender's IP
 * address.
 */
using System;
using com.milefen.dorvatro.util;
using WebSocketSharp;

namespace com.milefen.dorvatro.service
{
    /// <summary>
    /// The WebSocket API (port + 1): each text message is an ActionItem for
    /// RecordController.onAction; the ActionResult goes back to the same session.
    /// </summary>
    public class WebsocketController
    {
        private MyWebSocketServer mServer;
        private RecordController mRecordController;

        public WebsocketController(RecordController recordController, int port)
        {
            mRecordController = recordController;
            mServer = new MyWebSocketServer(port);
            mServer.onMessage += new EventHandler<MessageEventArgs>(onMessage);
            mServer.Start();
        }

        private void onMessage(object sender, MessageEventArgs e)
        {
            try
            {
                // Binary frames are dropped without any reply.
                if (!e.IsText)
                {
                    return;
                }
                Listener listener = (Listener)sender;
                // Only the client's IP address, without its port, is passed to onAction as the
                // origin.
                string peer = listener.Context.UserEndPoint.Address.ToString();
                LogUtil.Debug("WebsocketController onMessage " + peer + ": " + e.Data);
                ActionResult result = mRecordController.onAction(peer, e.Data);
                listener.sendMessage(result.toJSONString());
            }
            catch (Exception ex)
            {
                // Any failure, including one while replying, is only logged, and the session gets
                // no answer.
                LogUtil.Error("WebsocketController onMessage error", ex);
            }
        }

        public void close()
        {
            mServer.Stop();
        }
    }
}
