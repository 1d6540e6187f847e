namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// Result codes reported to web clients as numbers. Keep existing values unchanged, since
    /// clients match on the number, and give new codes the next unused value after 100012.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Zero is the only success code; every failure code is in the 1000xx range.
        /// </summary>
        成功 = 0,

        /// <summary>
        /// 录音开始异常
        /// </summary>
        录音开始异常 = 100001,

        /// <summary>
        /// ws服务连接异常
        /// </summary>
        ws服务连接异常 = 100002,

        /// <summary>
        /// 声卡设备收音超时
        /// </summary>
        声卡设备收音超时 = 100003,

        /// <summary>
        /// 与ws服务断开连接停止发送
        /// </summary>
        与ws服务断开连接停止发送 = 100004,

        /// <summary>
        /// 播放设备发生变化
        /// </summary>
        播放设备发生变化 = 100005,

        /// <summary>
        /// 开启录音参数中content为null
        /// </summary>
        开启录音参数中content为null = 100006,

        /// <summary>
        /// 开启录音参数解析失败
        /// </summary>
        参数解析失败 = 100007,

        /// <summary>
        /// 开启录音参中deviceId为null
        /// </summary>
        开启录音参中deviceId为null = 100008,

        /// <summary>
        /// 录音服务未授权
        /// </summary>
        录音服务未授权 = 100009,

        /// <summary>
        /// 传入的url不合规不在限定范围内
        /// </summary>
        传入的url不合规不在限定范围内 = 100010,

        /// <summary>
        /// 当前正在录音中
        /// </summary>
        已经在录音 = 100011,


        /// <summary>
        /// 录音服务已被占用
        /// </summary>
        录音服务已被占用 = 100012,
    }
}
