/*
 * Holds the data classes that are filled from or written as JSON (most derive from JSONObject),
 * the string constant tables for actions, record states, reply descriptions and start types, and
 * RecordProcController, which runs the recording program as a child process. The controller builds
 * a command line from Settings and starts the executable under the root path. It tracks the child
 * in mSubProc and the isRuning flag. stop sends a JSON stop action over UDP to the local machine
 * before killing the child. onTimedEvent is meant to be called periodically and relaunches the
 * child if it has exited while the flag is still set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;
using com.milefen.dorvatro.util;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using System.Net.Sockets;

namespace com.milefen.dorvatro.service
{
    /**
     * 
     * 
     * 音频设备激活信息实体类
     * */
    public class DeviceItem
    {
        /// <summary>
        /// Same six values as Device below, but with snake_case field names.
        /// </summary>
        public int id;
        public string device_id;
        public string device_name;
        public int channel_number;
        public int microphone_number;
        public string record_type;
    }

    /**
     * 
     * 
     * 设备列表类
     * */
    public class DeviceList : JSONObject
    {
        public string mac;//设备mac地址
        public string ip;//设备ip地址
        public string meetingRoom;//会议室
        public string extend;//扩展字段
        public string recordStatus;//录音状态
        public string deviceId;//硬件ID
        public string editTime;//时间

        /// <summary>
        /// Starts as an empty list, so a newly constructed object can be enumerated or added to
        /// without a null check.
        /// </summary>
        public List<Device> deviceList = new List<Device>();
    }

    public class Device
    {
        public int id;//设备自增ID
        public string deviceId;//设备编号
        public string deviceName;//设备类型
        public int channelNumber;//通道数
        public int microphoneNumber;//mic通道数
        public string recordType;
    }

    /// <summary>
    /// Ports are kept as strings here, so callers must parse them before using them as numbers.
    /// </summary>
    public class milefenCfg
    {
        public string address;
        public string recordPort; //录音端口
        public string udpListenPort; //UDP监听端口
    }
    /// <summary>
    /// The code field is an int here, while ResponseResult below carries its code as a string.
    /// </summary>
    public class ActionResult : JSONObject
    {
        public string action;
        public int code;
        public string desc;
        public string content;

        /// <summary>
        /// Leaves code at 0 and every string field null.
        /// </summary>
        public ActionResult()
        {
        }
        /// <summary>
        /// Only code and desc are set; action and content stay null until assigned.
        /// </summary>
        public ActionResult(int code, string desc)
        {
            this.code = code;
            this.desc = desc;
        }
    }

    public class StatusItem
    {
        public string action;
        public string desc;
        public int code;
        public string micids;
    }

    public class QueryDeviceCondig : JSONObject
    {
        /// <summary>
        /// No initializer, so Configs is null until something assigns it.
        /// </summary>
        public List<DeviceConfig> Configs;
    }

    public class MessageArgs : EventArgs
    {
        /// <summary>
        /// Carries a single text message to event handlers.
        /// </summary>
        public string Message { get; set; }
        public MessageArgs(String message)
        {
            Message = message;
        }
    }


    /// <summary>
    /// Values for the action field of ActionEvent; RecordProcController.stop sends ACTION_STOP.
    /// </summary>
    public class ActionType
    {
        //硬件注册接口
        public const string ACTION_REGISTER = "register";
        //硬件自检接口
        public const string ACTION_QUERY_STATE = "queryState";
        public const string ACTION_QUERY_ENABLE = "queryEnable";
        //查询硬件列表
        public const string ACTION_GET_DEVICES = "getDevices";
        //启动录音
        public const string ACTION_START = "start";
        //开启录音线程
        public const string ACTION_START_SYN = "startSyn";
        //停止录音
        public const string ACTION_STOP = "stop";
        //停止录音ws通知
        public const string ACTION_REPORT = "report";
        public const string ACTION_REPORT_PROC = "report_proc";
        //调试用
        public const string ACTION_CLOSELIGHT = "closelight";
        //调试用
        public const string ACTION_COM_WRITE = "com_write";
        //调试用
        public const string ACTION_COM_READ = "com_read";
        //设备配置
        public const string ACTION_SET_VOLUME = "setVolume";
        //设备配置
        public const string ACTION_GET_VOLUME = "getVolume";
        //增加websocket客户端
        public const string ACTION_ADD_NEWCLIENT = "addNewclient";
        //移除websocket客户端
        public const string ACTION_REMOVE_NEWCLIENT = "removeNewclient";
        public const string ACTION_SET_WINDOW_TOP = "setWindowTop";
        public const string ACTION_SET_WINDOW_TOPMOST = "setWindowTopMost";
        public const string ACTION_SET_WINDOW_NOTOPMOST = "setWindowNoTopMost";
        public const string ACTION_AUTH = "auth";
    }

    public class RecordStatus
    {
        /// <summary>
        /// Several of these strings match DescType values ("started", "timeout", "disconnect"), so
        /// a bare string cannot show which table it came from.
        /// </summary>
        public const string STATUS_RECORDING = "recording";//录音中
        public const string STATUS_STARTING = "starting";//录音启动中
        public const string STATUS_STARTED = "started";//录音开启
        public const string STATUS_START_FAIL = "start_fail";//启动失败
        public const string STATUS_IDLE = "idle";//空闲
        public const string STATUS_TIMEOUT = "timeout";//启动超时
        public const string STATUS_DISCONNECT = "disconnect";//通知云端网络断开
    }

    /**
     * 响应状态类型
     * */
    public class DescType
    {
        public const string DESC_CREATED = "created";//创建成功
        public const string DESC_STARTED = "started";//启动成功
        public const string DESC_TIMEOUT = "timeout";//启动超时
        public const string DESC_MICIDS = "micids";
        public const string DESC_STOPED = "stoped";//关闭
        public const string DESC_DISCONNECT = "disconnect";//断开
    }

    /// <summary>
    /// Derives from JSONObject but has only constants and no instance data to serialize.
    /// </summary>
    public class StartType : JSONObject
    {
        public const string START_TYPE_MANUAL = "manual";
        public const string START_TYPE_RESTART = "auto";
        public const string START_TYPE_TIMER = "timer";
    }

    public class DeviceManagerCount : JSONObject
    {
        /**
         * 设备数量
         * 
         * */
        public int result { get; set; }

        /**
         * 设备总数
         * 
         * */
        public int total { get; set; }
    }

    public class DeviceListEntity : JSONObject
    {
        /// <summary>
        /// Starts empty; begin, length and total below describe which part of the whole device set
        /// this list holds.
        /// </summary>
        public List<DeviceList> deviceInfoList = new List<DeviceList>();
        /**
         * 开始
         * 
         * */
        public int begin { get; set; }

        /**
         * 数量
         * 
         * */
        public int length { get; set; }

        /**
         * 当前设备的序号
         * 
         * */
        public int result { get; set; }

        /**
         * 设备总数
         */
        public int total { get; set; }


    }

    public class DeviceEntity :JSONObject
    {
        public DeviceList device { get; set; }
        public int result { get; set; }
    }

    public class GetRecordDeviceResult : JSONObject
    {
        /// <summary>
        /// Initialized empty, like deviceList above.
        /// </summary>
        public List<DeviceEnyity> devices = new List<DeviceEnyity>();
    }

    public class DeviceEnyity : JSONObject
    {
        /**
        * 设备ID
        */
        public String device_id;

        /**
         * 录音序号
         * 
         * */
        public int device_index;

        /**
         * 设备名称
         * 
         * */
        public String device_name;

        /**
        * 录音音量
        * 
        * */
        public int device_volume;
    }

    public class ActionEvent : JSONObject
    {
        /// <summary>
        /// stop fills only this field, so url and startEvent stay null in the stop message.
        /// </summary>
        public string action;
        public string url;
        public StartEvent startEvent;
    }
    public class ResponseResult : JSONObject
    {
        public String code;
        public String status;
        public String message;
        public String content;
    }

    public class ReportEvent : JSONObject
    {
        public String status;
    }

    public class RecordProcController
    {
        private Settings mSettings;
        /// <summary>
        /// Set to true only when Process.Start returns a process. It is cleared by stop and when a
        /// start returns null. An exception inside doStart leaves the flag unchanged.
        /// </summary>
        private bool isRuning = false;
        private Process mSubProc;

        /// <summary>
        /// Begins with a slash because it is appended directly to mRootPath with no separator
        /// added.
        /// </summary>
        private string SUB_PROC = "/dorvatro_audio_record.exe";

        public RecordProcController(Settings settings)
        {
            // Index 0 keeps the default executable. Any other index selects a numbered copy, e.g.
            // index 2 starts "/dorvatro_audio_record2.exe".
            if (ServiceControler.DesignatedProcessIndex != 0)
            {
                SUB_PROC = "/dorvatro_audio_record" + ServiceControler.DesignatedProcessIndex.ToString() + ".exe";
            }
            mSettings = settings;
        }

        /// <summary>
        /// stop runs first, so any earlier child is killed and the flag reset before launching.
        /// Because of that reset, a doStart that throws leaves isRuning false, and the method
        /// returns the ErrorCode value instead of 0.
        /// </summary>
        public int start()
        {
            stop();
            doStart();
            if (isRuning)
            {
                return 0;
            }
            return (int)ErrorCode.录音开始异常;
        }
        /// <summary>
        /// The stop message goes to the configured port minus one (port 8000 sends to 7999). If
        /// that result is 0 or less, sendToUdp returns without sending. The kill still follows in
        /// either case. The method always returns 0 and clears the flag, even when the kill throws.
        /// </summary>
        public int stop()
        {
            try
            {
                ActionEvent action = new ActionEvent();
                action.action = ActionType.ACTION_STOP;
                sendToUdp("127.0.0.1", mSettings.mConfig.port - 1, action.toJSONString());
                // Ends the process this controller started (mSubProc), whatever its file name
                // (a designated index starts a numbered copy) and however the runtime names it.
                if (mSubProc != null && !mSubProc.HasExited)
                {
                    mSubProc.Kill();
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("RecordProc kill error!", e);
            }
            isRuning = false;
            return 0;
        }

        /// <summary>
        /// Reports the flag, not whether the process is alive. After the child exits, this stays
        /// true until the next watchdog tick relaunches it.
        /// </summary>
        public bool isRecording()
        {
            return isRuning;
        }

        /// <summary>
        /// Watchdog tick. It does nothing after stop, and only relaunches when the process this
        /// controller started has exited.
        /// </summary>
        public void onTimedEvent()
        {
            // Since stop clears the flag, a child that has been stopped is not relaunched.
            if (!isRuning)
            {
                return;
            }
            if (mSubProc == null || mSubProc.HasExited)
            {
                // If this relaunch throws, isRuning stays true, so the next tick tries again.
                doStart();
                LogUtil.log.Debug("RecordProc onTimedEvent restart thread");
            }
        }

        /// <summary>
        /// Builds a space-separated command line. A setting that contains spaces or is empty shifts
        /// every later positional argument, so a missing client tag or aue goes as null and pcm.
        /// </summary>
        private void doStart()
        {
            try
            {
                // With no client tag or aue set, the sixth and seventh arguments become "null" and
                // "pcm". A typical line reads " normal false websocket <url> <id> null pcm
                // <device_ids> ...". The values are joined in a fixed order that the child reads
                // by position.
                string arg = " normal false websocket " + mSettings.mDataUrl + " " + mSettings.mDeviceId + " " + (String.IsNullOrEmpty(mSettings.mClientTag) ? "null" : mSettings.mClientTag) + " " + (String.IsNullOrEmpty(mSettings.mAue) ? "pcm" : mSettings.mAue) + " " + mSettings.mConfig.cur_device.device_ids + " " + mSettings.audioTag + " " + mSettings.isSendAudio + " " + mSettings.isSave + " " + mSettings.isAppend + " " + mSettings.saveMaxDuration;
                LogUtil.Debug("RecordProc thread start process:" + arg, null);
                // Process.Start returns null when no new process was started, which is handled
                // below.
                mSubProc = Process.Start(mSettings.mRootPath + SUB_PROC, arg);
                if (mSubProc != null)
                {
                    isRuning = true;
                    LogUtil.Debug("RecordProc thread pid:" + mSubProc.Id.ToString(), null);
                }
                else
                {
                    isRuning = false;
                    LogUtil.Debug("RecordProc start fail!", null);
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("RecordProc start error", e);
            }
        }

        private void sendToUdp(string ip, int port, String strRes)
        {
            try
            {
                // A zero or negative port means there is no target, so nothing is sent.
                if (port <= 0)
                {
                    return;
                }
                // Encoded with the platform default encoding, so the receiver must decode with the
                // same code page.
                byte[] sendbytes = Encoding.Default.GetBytes(strRes);
                // A new sender is created, connected and closed for each message; nothing is kept
                // between calls.
                UdpSender udp_sender = new UdpSender(ip, port);
                udp_sender.connect();
                udp_sender.send(sendbytes, sendbytes.Length);
                udp_sender.close();
                sendbytes = null;
            }
            catch(Exception e)
            {
                // Failures are only logged, with target and payload, and never reach the caller,
                // so stop carries on to kill the child.
                LogUtil.Error("sendToUdp "+ip+" "+port.ToString()+" "+ strRes + " error!", e);
            }
        }
    }
}
