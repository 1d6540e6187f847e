/*
 * Defines the shape of config.json: ConfigItem carries the scalar settings, and Config adds the
 * current device plus the list of all devices. Settings deserializes the file into Config, edits
 * cur_device and all_devices, and writes it back through toJSONString.
 */
using System.Collections.Generic;

namespace com.milefen.dorvatro.util
{
    public class Config : ConfigItem
    {
        #region 原来的参数
        /// <summary>
        /// Settings.SetCurDevice stores the same object here and in the matching all_devices entry,
        /// so edits made through either one show in both.
        /// </summary>
        public DeviceConfig cur_device;
        public List<DeviceConfig> all_devices;
        #endregion

        /// <summary>
        /// The list starts empty, so a config.json without all_devices still deserializes into a
        /// searchable list. An explicit null in the JSON would still replace it.
        /// </summary>
        public Config()
        {
            this.all_devices = new List<DeviceConfig>();
        }
    }

    public class ConfigItem : JSONObject
    {
        #region 原来的参数

        /// <summary>
        /// 是否支持跨域访问
        /// </summary>
        public bool support_cross_origin;

        //web服务端口号
        public int port;

        //当前电脑的mac地址
        public string mac;
        //录音本机的ip
        public string ip;

        //会议房间号
        public string meeting_room;

        //备注信息，一般记录录音本机的ip
        public string remarks;

        //是否保存pcm文件
        public bool save_pcm;

        //云端通过wct返回的监听的句柄
        public bool send_sn;

        //是否开启wct
        public bool open_wct;

        //是否开启超时重启功能
        public bool open_timeout_restart;

        //创建websocket的延时检测（单位秒）
        public int ws_connect_delay;

        //websocket最大连接失败次数
        public int ws_connect_fail_max_count;

        //是否跳过鉴权，默认false，是不跳过鉴权的
        public bool close_auth;

        //设备收到音频数据后的超时时间（单位秒）
        public int receive_data_max_timeout;

        //是否关闭白名单的限制，默认是false，即不关闭白名单限制
        public bool close_whitelist;

        //是否自动保存录音文件的路径
        public string savePath;

        //保存录音文件的天数
        public int saveDate;

        //是否自动清理文件
        public bool isAutoClear;

        //是否开启设备音量扩大的功能
        public bool is_volume_magnification;

        //扩大录音设备音量的倍数
        public int volume_magnification_factor;//实际数字是0-100，

        //服务端的ip
        public string server_url;

        //是否开启默认的设置
        public bool is_select_server;

        //是否开启录音多开模式，即一个设备被多个进程消费的模式
        public bool open_multi_recording;

        /// <summary>
        /// 经过内置麦克风阵列后，limit时间内如果没有音频数据值，则返回无数据
        /// </summary>
        public long inner_no_data_timeout;
        #endregion
    }
}
