/*
 * Constants and a plain data holder: two request-mode names, a route entry with a recording flag,
 * data URL and parameter, and recording error codes.
 */
using System;

namespace com.milefen.dorvatro.service
{
    public class RequestModel
    {
        public const String REQUEST_MODEL_WEBSOCKET = "websocket";
        public const String REQUEST_MODEL_REST = "rest";
    }

    public class RouteItem
    {
        public bool is_recording;
        public string data_url;
        public string param;
    }
    
    /// <summary>
    /// All codes sit in the 30000 range, with 30000 as the general recording exception.
    /// </summary>
    public class RecordErrorCode
    {
        //开始录音异常
        public const int ERROR_START = 30001;

        //停止录音异常
        public const int ERROR_STOP = 30002;

        //端口异常
        public const int ERROR_PORT = 30003;

        //录音异常
        public const int ERROR_EXCEPTION = 30000;

        //录音没有配置
        public const int ERROR_NOCONFIG = 30004;
    }
}
