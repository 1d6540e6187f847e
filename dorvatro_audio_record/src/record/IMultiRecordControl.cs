using com.milefen.dorvatro.record.util;
using System;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// 多路音频采集和回调接口
    /// </summary>
    public interface IMultiRecordControl
    {

        /// <summary>
        /// 采集的音频数据回调监听接口：0：表示正常结果状态，也表示插件的状态，-1：表示音频设备异常，等等错误码  1：多路音频的event状态包，一路音频数据byte[]:多路音频数据，会回调N次，6数组第六通道，2的数组第二通道的音频数据
        /// </summary>
        event EventHandler<AudioEventArgs> AudioBuffReceived;

        /// <summary>
        /// 监听字麦序改变的接口,micids和micIds 个数对应
        /// </summary>
        event EventHandler<MicidsChangeArgs> MicidsChanged;

        /// <summary>
        /// 开始采集音频数据
        /// </summary>
        /// <param name="channelNum">采集的通道数，不传的话为4，支持6通道：传入 6 表示6通道</param>
        /// <param name="driverName">通过：getCorrectDriverName获取</param>
        /// <returns></returns>
        int start(int channelNum, string driverName);

        /// <summary>
        /// 是否在采集数据--插件的状态，在采集数据
        /// </summary>
        /// <returns>true:正在采集  false:没有采集</returns>
        bool isRecording();

        /// <summary>
        /// 停止采集音频数据--插件的状态，没有采集数据
        /// </summary>
        int stop();

        /// <summary>
        /// 设置查询条件,查询term表 ,{"code":"123"}
        /// </summary>
        /// <param name="code">查询条件</param>
        void query(string code);

        /// <summary>
        /// 设置增益
        /// </summary>
        /// <param name="volume">传入[0,128]之间</param>
        void setVolume(int volume);

        /// <summary>
        /// 关闭语音模式
        /// </summary>
        void closeCueLight();

        /// <summary>
        /// 释放麦克风
        /// </summary>
        void Dispose();
    }
}
