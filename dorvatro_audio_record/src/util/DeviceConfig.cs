namespace com.milefen.dorvatro.util
{
    public class DeviceConfig : JSONObject
    {
        //数据库的id
        public int id; 

        //设备id
        public string device_id;

        //录音类型，“default”，“inner”，“multi_no_status“，”multi_with_status“，”simple_no_status“等
        public string record_type;

        //设备名称
        public string device_name; 

        //驱动名称
        public string driver_name; 

        //录音通道数
        public int channel_number;

        //录音通道（起始位置）
        public int channel_index;

        //麦克风数量
        public int microphone_number;

        //采样率：标准选项：8000， 16000
        public int sample_rate; 

        public string conference_host_ip; //主讲人ip

        //音量大小，音量为百分制，现有 1 - 100
        public int volume;

        /// <summary>
        /// 串口名称，当如果使用串口时需要指定
        /// windows    COM3
        /// linux      /dev/ttyUSB0
        /// </summary>
        public string com_port;

        /// <summary>
        /// 爱净设别的串口名，传输的时候解析，不直接返回给端
        /// </summary>
        public string com_port_ejing;

        /// <summary>
        /// 串口波特率，当如果使用串口时需要指定
        /// </summary>
        public int com_rate;

        /// <summary>
        /// 设备编号
        /// </summary>
        public string device_ids;
    }
}
