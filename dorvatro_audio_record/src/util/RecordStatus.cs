using WebSocketSharp;

namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// 录音端传输音频数据向传输端通知的录音信息
    /// RecordStatus.code: ErrorCodeType.ERROR_TYPE_NORMAL
    /// </summary>
    public class RecordStatus : JSONObject
    {
        //录音状态信息
        public string desc;

        //状态码：0303， 0304，
        public int code;

        //麦克风列表：
        public string micids;
    }
}
