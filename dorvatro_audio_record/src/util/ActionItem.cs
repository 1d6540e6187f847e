namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// 客户端通知录音端执行的操作，也就是传输端通知给录音端的消息
    /// </summary>
    public class ActionItem : JSONObject
    {
        /// <summary>
        /// 具体参考：ActionType.cs
        /// </summary>
        public string action;

        /// <summary>
        /// 连接录音端的ws则不需要传content，关闭录音端的ws则传"close"
        /// </summary>
        public string content;

        public int index;

        public string lang;
    }
}
