/*
 * Process-wide settings held in a lazily created singleton. On construction it loads config.json
 * from the application base directory into mConfig, and then receives the launch arguments through
 * checkArgs. checkArgs reads positional arguments, selects the current device with findDevice and
 * SetCurDevice, and fills the per-run fields. SaveConfig writes mConfig back to the same file.
 * findDevice and SetCurDevice depend on ReadConfig having produced a non-null mConfig.
 */
using Microsoft.DirectX.DirectSound;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace com.milefen.dorvatro.util
{
    public class Settings : JSONObject
    {
        #region 公用参数
        public string mRequestMode { get; set; }                        //请求模式
        public string mDeviceId { get; set; }                           //设备名称
        public int[] mDeviceIndexs { get; set; }                        //设备麦克风通道序号
        public string mDataUrl { get; set; }                            //设备名称
        public string mClientTag { get; set; }                          //当前业务流的标记
        public string mAue { get; set; }                                //音频编码

        public string audioTag;         //设备标记
        public int isSendAudio;         //是否发送音频
        public int isSave;              //是否保存音频
        public int isAppend;            //是否追加音频
        public int saveMaxDuration;     //保存音频的最长时间
        public string serverHost;       //授权服务地址（录音服务）
        public bool isAuth;             //是否已授权（录音服务）
        #endregion

        private const string CFG_JSON_FILE = "config.json";
        public const int SAMPE_RATE_16K = 16000;
        public const int SAMPE_RATE_8K = 8000;
        public const int BAUD_RATE = 9600;
        /// <summary>
        /// The initial "./" is replaced in the constructor by the base directory without a trailing
        /// slash.
        /// </summary>
        public readonly string mRootPath = "./";                        //录音端的应用程序根目录
        static private Settings mInstance;
        public string configPath = "";
        public Config mConfig = null;

        public bool IsTest { get; set; }//用于测试-开发部

        /// <summary>
        /// Creates the instance on first call, which is also when config.json is first read.
        /// </summary>
        public static Settings getInstance()
        {
            if (mInstance == null)
            {
                mInstance = new Settings();
            }
            return mInstance;
        }

        public Settings()
        {
            int pid = Process.GetCurrentProcess().Id;
            LogUtil.Info("=============启动录音进程============= 当前进程: pid=" + pid);
            // Trimming the trailing separator lets the next line add exactly one backslash:
            // C:\app\ becomes C:\app, giving C:\app\config.json.
            mRootPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            configPath = this.mRootPath + "\\config.json";
            ReadConfig();
        }

        /// <summary>
        /// 检查输入参数是否合法
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool checkArgs(string[] args)
        {
            // Only a count of three is checked here, but the body reads indexes 2 through 12. Any
            // shorter array throws IndexOutOfRangeException at the first missing index, and the
            // catch returns false. Indexes 0 and 1 are never read.
            if (args == null || args.Length < 3)    //确保最少会有pid，requestMode，dataUrl这几个参数传进来，这里作为底线，必须传pid,和传输Url
            {
                LogUtil.Info("Invalid param, xxx.exe form_type data_url");
                return false;
            }
            LogUtil.Info("checkArgs param, dorvatro_audio_record.exe " + String.Join(" ", args));

            try
            {
                mRequestMode = args[2];

                mDataUrl = args[3];

                mDeviceId = args[4];

                mClientTag = args[5];
                // The literal text "null", in any letter case, means no client tag and becomes an
                // empty string.
                if (mClientTag.ToLower() == "null")
                    mClientTag = "";
                mAue = args[6];

                DeviceConfig device = findDevice(mDeviceId);
                // A device id absent from all_devices fails the check before any later argument is
                // read.
                if (device == null) return false;
                // SetCurDevice may fill mDeviceIndexs from the device's device_ids, but the index
                // argument parsed just below overwrites it.
                SetCurDevice(device);   //更新mConfig中的cur_deice

                string deviceIndexsTemp = args[7];            //设备编号，比如0,1 or null
                // Exact lower-case "null" gives the single index 0. Otherwise full-width commas
                // become ASCII ones, so "0，2" yields {0, 2`}`, and any non-number makes int.Parse
                // throw so the method returns false.
                if (deviceIndexsTemp == "null")
                {
                    this.mDeviceIndexs = new int[1];
                    mDeviceIndexs[0] = 0;
                }
                else
                {
                    deviceIndexsTemp = deviceIndexsTemp.Replace("，", ",");
                    string[] arrDeviceId = deviceIndexsTemp.Split(new char[] { ',' });
                    mDeviceIndexs = new int[arrDeviceId.Length];
                    for (int i = 0; i < arrDeviceId.Length; i++)
                    {
                        mDeviceIndexs[i] = int.Parse(arrDeviceId[i]);
                    }
                }

                //可能前端有问题，这里再喝一遍mic
                if (mDeviceId.Equals(DeviceId.DEVICE_NAME_UNDEFINED))  //undefined为集成内置麦克风阵列的类型，用于获取字体信息
                {
                    // cur_device is the same object stored in all_devices, so this count also
                    // appears in the list and in any later SaveConfig.
                    mConfig.cur_device.channel_number = mDeviceIndexs.Length; //设置麦克风数与选择的设备数一一对应
                }

                string ct_mTag = args[8];               //用于CT引擎音频标记，前端传过来的音频标记就是魔镜中的nMicId或收音端id，区分本地端或者远方端，多设备才有，主讲人：center-1st, typical: center ,others:center-2st
                if (string.IsNullOrEmpty(ct_mTag))      //如果为空，默认帮其区分麦克风
                {
                    this.audioTag = "master";   
                }
                else
                {
                    this.audioTag = ct_mTag;
                }

                // Each optional numeric argument falls back when empty: isSendAudio, isSave and
                // isAppend to 0, and saveMaxDuration to 240 seconds. Non-numeric text throws and
                // fails the whole check.
                string send_audio = args[9];
                if (string.IsNullOrEmpty(send_audio))
                {
                    this.isSendAudio = 0; 
                }
                else
                {
                    this.isSendAudio = int.Parse(send_audio);
                }
                

                string isSaveTemp = args[10];
                if (string.IsNullOrEmpty(isSaveTemp))
                {
                    this.isSave = 0;
                }
                else
                {
                    this.isSave = int.Parse(isSaveTemp);
                }

                string isAppendTemp = args[11];
                if (string.IsNullOrEmpty(isAppendTemp))
                {
                    this.isAppend = 0;
                }
                else
                {
                    this.isAppend = int.Parse(isAppendTemp);
                }

                string saveMaxDurationTemp = args[12];
                if (string.IsNullOrEmpty(saveMaxDurationTemp))
                {
                    this.saveMaxDuration = 240;   //s
                }
                else
                {
                    this.saveMaxDuration = int.Parse(saveMaxDurationTemp);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("checkArgs error", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取声卡支持的录音设备列表
        /// </summary>
        /// <returns></returns>
        public static List<string> getDevices3()
        {
            try
            {
                // Skips index 0 of the capture device collection and returns the descriptions of
                // the rest, or null if enumeration throws. With a single entry, the list is empty.
                CaptureDevicesCollection list = new CaptureDevicesCollection();
                List<string> res = new List<string>();
                for (int i = 0; i < list.Count; i++)
                {
                    if (i == 0)
                    {
                        //默认的设备不要
                        continue;
                    }
                    res.Add(list[i].Description);
                }
                return res;
            }
            catch (Exception)
            {

            }
            return null;
        }

        public void ReadConfig()
        {
            // A missing or unreadable file gives null text; that, or JSON that cannot be parsed,
            // leaves mConfig null, which is logged.
            string strConfig = FileUtitl.readFile(configPath);
            LogUtil.Info("config content:" + strConfig);
            mConfig = JSONObject.Deserialize<Config>(strConfig);
            if (mConfig == null)
            {
                LogUtil.Error("read config error !", new System.Exception());
            }
            else
            {
                // The startup device id comes from cur_device in the file until checkArgs replaces
                // it with the launch argument.
                mDeviceId = mConfig.cur_device.device_id;
                LogUtil.Debug("read confog ret: " + mConfig.toJSONString());
            }
        }

        public void SetCurDevice(DeviceConfig device)
        {
            this.mConfig.cur_device = device;
            this.mDeviceId = device.device_id;
            // Every entry with the same device_id is replaced, so the list then holds the very
            // object passed in.
            for (int i = 0; i < this.mConfig.all_devices.Count; i++)
            {
                if (this.mConfig.all_devices[i].device_id == device.device_id)
                {
                    this.mConfig.all_devices[i] = device;
                }
            }
            try
            {
                LogUtil.Debug("------ device_ids :" + this.mConfig.cur_device.device_ids);
                // device_ids such as "0,1,3" become {0, 1, 3}, and an empty or absent value leaves
                // mDeviceIndexs as it was. A non-numeric or out-of-range entry throws and is
                // logged, leaving the new array filled only up to that entry, with zeros after it.
                if (!String.IsNullOrEmpty(this.mConfig.cur_device.device_ids))
                {
                    string[] devices = this.mConfig.cur_device.device_ids.Split(',');
                    this.mDeviceIndexs = new int[devices.Length];
                    for (int i = 0; i < devices.Length; i++)
                    {
                        this.mDeviceIndexs[i] = Convert.ToInt16(devices[i]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("read device_ids error! device_id=" + this.mDeviceId, e);
            }
        }

        public bool SaveConfig()
        {
            // Without a loaded config nothing is written and false is returned.
            if (mConfig == null)
                return false;

            string str = mConfig.toJSONString();
            bool ret = FileUtitl.saveFile(str, configPath);
            LogUtil.Debug("save config ret=" + ret);
            return ret;
        }

        public DeviceConfig findDevice(string device_id)
        {
            DeviceConfig device = null;
            try
            {
                // List.Find returns the first match, or null when none matches. A null mConfig or
                // all_devices throws and is logged, which also gives null.
                device = this.mConfig.all_devices.Find(item => item.device_id == device_id);
            }
            catch (Exception ex)
            {
                LogUtil.Error("find device " + device_id + " error", ex);
            }
            return device;
        }
    }
}
