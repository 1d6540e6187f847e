/*
 * String constants naming the actions exchanged between the transfer side and this recording
 * process, as carried in ActionItem.action. Callers compare them as exact, case-sensitive strings.
 */
namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// The values are matched against text received from the other side, so renaming one breaks
    /// that match unless the sender changes too.
    /// </summary>
    public class ActionType
    {
        public const string ACTION_REGISTER = "register";

        public const string ACTION_QUERY_STATE = "queryState";

        public const string ACTION_QUERY_ENABLE = "queryEnable";

        public const string ACTION_START = "start";

        public const string ACTION_START_SYN = "startSyn";

        public const string ACTION_STOP = "stop";

        public const string ACTION_REPORT = "report";

        /// <summary>
        /// Differs from ACTION_REPORT only by its suffix. The two are separate actions, so a prefix
        /// match would confuse them.
        /// </summary>
        public const string ACTION_REPORT_PROC = "report_proc";

        public const string ACTION_CLOSELIGHT = "closelight";

        public const string ACTION_SHUTDOWN = "shutdown";

        /// <summary>
        /// 串口写
        /// </summary>
        public const string ACTION_COM_WRITE = "com_write";

        /// <summary>
        /// 串口读
        /// </summary>
        public const string ACTION_COM_READ = "com_read";

        /// <summary>
        /// 调节音量
        /// </summary>
        public const string ACTION_SET_VOLUME = "setVolume";

        /// <summary>
        /// 获取音量
        /// </summary>
        public const string ACTION_GET_VOLUME = "getVolume";

        /// <summary>
        /// 告诉录音端连接的ws有新的ws连接了，后续是需要建立新的ws连接的
        /// </summary>
        public const string ACTION_ADD_NEWCLIENT = "addNewclient";

        /// <summary>
        /// 告诉录音端连接的ws有失效的ws要剔除
        /// </summary>
        public const string ACTION_REMOVE_NEWCLIENT = "removeNewclient";

        /// <summary>
        /// 告诉录音端ws关闭连接
        /// </summary>
        public const string ACTION_DISCONNECT = "disconnect";

        /// <summary>
        /// 超时关机
        /// </summary>
        public const string ACTION_TIMEOUT = "timeout";


        /// <summary>
        /// 设备插拔状态
        /// </summary>
        public const string ACTION_DEVICECHANGE = "deviceChange";
    }
}
