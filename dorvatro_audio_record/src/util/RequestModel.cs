/*
 * String constants naming the two transport modes, UDP and WebSocket, compared as exact text.
 */
namespace com.milefen.dorvatro.util
{
    public class RequestModel
    {
        /// <summary>
        /// UDP通讯
        /// </summary>
        public const string REQUEST_MODEL_UDP = "udp";

        /// <summary>
        /// websocket通讯
        /// </summary>
        public const string REQUEST_MODEL_WEBSOCKET = "websocket";
    }
}
