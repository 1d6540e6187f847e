namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// This interface sets no range for recordingDevice; valid numbers depend on the
    /// implementation.
    /// </summary>
    public interface IAudioRecorder
    {
        /// <summary>
        /// 启用监控
        /// </summary>
        /// <param name="recordingDevice">采集设备编号</param>
        void BeginMonitoring(int recordingDevice);
        /// <summary>
        /// 麦克风音量
        /// </summary>
        int MicrophoneLevel { get; set; }
        /// <summary>
        /// 是否用户可控制
        /// </summary>
        bool userControl { get; set; }

        SampleAggregator SampleAggregator { get; }
    }
}
