using System;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// 单路音频采集和回调接口
    /// </summary>
    public interface ISingleRecordControl
    {

        /// <summary>
        /// 采集的音频数据回调监听接口：0：表示正常结果状态，也表示插件的状态，-1：表示音频设备异常，等等错误码  1：多路音频的event状态包，一路音频数据byte[]:多路音频数据，会回调N次，6数组第六通道，2的数组第二通道的音频数据
        /// </summary>
        event EventHandler<AudioEventArgs> AudioBuffReceived;

        /// <summary>
        /// 开始采集音频数据
        /// </summary>
        /// <param name="sampleRate">音频采样率</param>
        /// <param name="deviceId">设备</param>
        /// <returns>0：成功，其他失败</returns>
        int start(int sampleRate = 16000, int deviceId = 0);

        /// <summary>
        /// 是否成功采集数据
        /// </summary>
        /// <returns>true:正在采集  false:没有采集</returns>
        bool isRecording();
        /// <summary>
        /// Not documented here; the true/false meaning is set by each implementation.
        /// </summary>
        bool onCheckData();


        /// <summary>
        /// 停止采集音频数据
        /// </summary>
        /// <returns>0：成功，其他失败</returns>
        int stop();

        /// <summary>
        /// 释放麦克风
        /// </summary>
        void Dispose();
    }
}
