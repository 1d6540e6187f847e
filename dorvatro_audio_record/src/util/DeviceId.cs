/*
 * String constants for the device_id values used to pick a DeviceConfig from all_devices and to
 * branch on device type. Matching is by exact, case-sensitive string, so "M1" and "m1" are
 * different ids.
 */
namespace com.milefen.dorvatro.util
{
    public class DeviceId
    {
        /// <summary>
        /// Shares its text with RecordType.RECORD_TYPE_DEFAULT, as DEVICE_NAME_INNER does with
        /// RECORD_TYPE_INNER. The two sets fill different fields, device_id versus record_type.
        /// </summary>
        public const string DEVICE_NAME_DEFAULT = "default";          //屏内麦克风阵列
        public const string DEVICE_NAME_INNER = "inner";              //集成的内部麦克风阵列
        public const string DEVICE_NAME_YAMAHA = "yamaha";            //雅马哈
        public const string DEVICE_NAME_M_AUDIO = "m-audio";          //m-audio
        public const string DEVICE_NAME_FOCUSRITE2 = "focusrite2";    //focusrite2
        public const string DEVICE_NAME_FOCUSRITE1 = "focusrite1";    //focusrite1
        public const string DEVICE_NAME_YUANPAN = "yuanpan";          //圆盘(星形麦)
        public const string DEVICE_NAME_YUANPAN2TO2 = "yuanpan2to2";  //圆盘（两个星形麦，并组成一个麦克风阵列）
        public const string DEVICE_NAME_DEFAULT2L = "default2L";      //常用设备2 type-c接口普通麦,推荐，需转接口
        public const string DEVICE_NAME_TENDZONE = "tendzone";        //腾智E
        public const string DEVICE_NAME_COM = "com";                  //串口设备(比如定制协议的设备)
        public const string DEVICE_NAME_QITUO_V2 = "qituo2";          //启拓PC卡麦V2
        public const string DEVICE_NAME_TELEPHONE = "telephone";      //通话设备
        public const string DEVICE_NAME_CREATOR_NEW = "creatorNew";   //华腾中控麦克风
        public const string DEVICE_NAME_MILEFEN = "milefen";          //台式一体机
        public const string DEVICE_NAME_TAIDEN = "taiden";             //太登，设备支高16路通道
        /// <summary>
        /// Settings.checkArgs tests for this id. When it matches, it sets the current device's
        /// channel_number to the number of indexes passed on the command line, so "0,1,2" gives 3.
        /// </summary>
        public const string DEVICE_NAME_UNDEFINED = "undefined";      //不确定的数据设备
        public const string DEVICE_NAME_BOSCH_CCS1000D = "boschCCS1000D"; //博世设备
        public const string DEVICE_NAME_BOSCH_DCN = "boschdcn"; //博世设备DCN
        public const string DEVICE_NAME_M1 = "M1"; //M1的通话麦
        public const string DEVICE_NAME_MULTIPLEX = "multiplex";  //复用设备
        public const string DEVICE_NAME_CERNO = "cerno";  //cerno声谷通话音频算法

        public const string DEVICE_NAME_VIDEO_CONFERENCE = "videoconference";  //会议平板设备,定制化--0202

        public const string DEVICE_NAME_BOSCH_DCN_CCUB2 = "boschdcn_ccub2";  //定制-0708&博世DCN连接CCU设备

        public const string DEVICE_NAME_GUANGZHOU_YJJ = "guangzhou_yjj";  //定制-0722
    }
}
