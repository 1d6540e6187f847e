namespace com.milefen.dorvatro.util
{
    public class RecordType
    {
        /// <summary>
        /// 常规录音（不进行前后端80ms的控制调节）--普通声卡设备
        /// </summary>
        public const string RECORD_TYPE_DEFAULT = "default";

        /// <summary>
        /// 定制化-有内置麦克风阵列0105
        /// </summary>
        public const string RECORD_TYPE_INNER = "inner";

        /// <summary>
        /// 多通道录音
        /// </summary>
        public const string RECORD_TYPE_MULTI_NO_STATUS = "multi_no_status";

        /// <summary>
        /// 多通道录音上传状态
        /// </summary>
        public const string RECORD_TYPE_MULTI_WITH_STATUS = "multi_with_status";


        /// <summary>
        /// 定制化功能--简约录音机，只上传语音
        /// </summary>
        public const string RECORD_TYPE_SIMPLE = "simple_no_status";
    }
}
