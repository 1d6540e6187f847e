/*
 * Turns JSON action requests into work on a local audio-recording setup, and keeps the shared
 * state those requests read and change. onAction parses each request and dispatches on its action
 * name. The actions cover serial-port I/O, starting and stopping the recording process through
 * RecordProcController, status reports sent back by that process, volume control over loopback
 * UDP, device queries and HTTP authorization. mStatus, mLastError and mLastDesc hold the recording
 * state; they are written by the start and stop paths and by "report_proc" messages, and read by
 * queries and by the start path while it waits. Clients are notified over UDP at the configured
 * port minus 1; the serial layer receives the port minus 2.
 */
using com.milefen.dorvatro.util;
using HidLibrary;
using log4net;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace com.milefen.dorvatro.service
{
    /// <summary>
    /// The constructor loads configuration and starts the background timer and cleanup.
    /// onServiceStart opens the serial and HID inputs, onTimedEvent is the periodic tick, and close
    /// shuts all three components down.
    /// </summary>
    public class RecordController
    {
        public Settings mSettings;
        /// <summary>
        /// Takes the values "idle", "starting", "started", "recording", "start_fail", "timeout" and
        /// "disconnect". The start branch of onAction polls this field while another call to
        /// onAction, carrying "report_proc", changes it.
        /// </summary>
        public string mStatus = "idle";
        String mLastMicids = "";
        private string mStartTime = ""; 
        private String mLaunchType = "";
        public const int MAX_PORT = 65525;
        /// <summary>
        /// Starts at -1. It is overwritten by every "report_proc" message and by a failed
        /// onStartRecord, and the start action copies it into its result code.
        /// </summary>
        private int mLastError = -1;

        private String mLastDesc = "";
        private RecordProcController mRecordProc;

        private int index = 0;
        private com.milefen.dorvatro.util.SerialPortUtil mSerailPortUtil;

        private HidController mHidController;

        private JavaScriptSerializer mSerializer = new JavaScriptSerializer();

        private milefenCfg mMilefenCfg;
        /// <summary>
        /// One UDP socket is shared by the volume get and set calls. The constructor sets its
        /// receive timeout to 3000 ms, so a reply that never arrives blocks the caller for about
        /// three seconds before the call returns -1.
        /// </summary>
        Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        /// <summary>
        /// This file is read from mRootPath by init and parsed into mMilefenCfg, which supplies the
        /// UDP port used for volume commands.
        /// </summary>
        String jsonCfg = "milefenCfg.json";

        private bool checkReordProcStatus=false;

        /// <summary>
        /// The placeholders are, in order, the server host, the timestamp string and the signature
        /// built from that timestamp.
        /// </summary>
        public static string auth_api_url_fornat = "{0}/api/recordServiceAuth?timestamp={1}&signature={2}";

        /// <summary>
        /// Created only when authorization is enabled, that is when close_auth is false; otherwise
        /// it stays null.
        /// </summary>
        private System.Timers.Timer checkAuthTimer;

        /// <summary>
        /// Keyed by the websocket URL of each client that joined the current recording, with the
        /// StartEvent it sent. It is consulted only when open_multi_recording is on.
        /// </summary>
        private Dictionary<string, StartEvent> onlineClientMap = new Dictionary<string, StartEvent>();

        private com.milefen.dorvatro.Controller.MultiLanguageConfig.DeviceMultiLanguage mDeviceMultiLanguage;

        /// <summary>
        /// Lets onAction run onStartRecord through BeginInvoke, so the calling thread can poll
        /// mStatus while the start is in progress.
        /// </summary>
        private delegate ActionResult RecordAsyncDelegate(string type);

        public RecordController(Settings settings)
        {
            mSettings = settings;
            // Construction order matters: mSettings must be assigned before the components that
            // receive it, and init must run before any volume command needs mMilefenCfg.
            mRecordProc = new RecordProcController(mSettings);
            mSerailPortUtil = new SerialPortUtil();
            mHidController = new HidController();
            mDeviceMultiLanguage = com.milefen.dorvatro.util.ObjectPersistence<com.milefen.dorvatro.Controller.MultiLanguageConfig.DeviceMultiLanguage>.LoadAsXml();
            if (!mSettings.mConfig.close_auth)
            {

                // 1000*60*30 is 1,800,000 ms, so authorization is rechecked every 30 minutes.
                checkAuthTimer = new System.Timers.Timer(1000*60*30);
                checkAuthTimer.Elapsed += CheckAuthTimer_Elapsed;
                checkAuthTimer.Start();
            }
            clientSocket.ReceiveTimeout = 3000;
            // If the JSON file is missing or fails to parse, mMilefenCfg stays null. The volume
            // paths for device index 13 then fail inside their try blocks and return -1.
            init();

            //开启后台自动清理文件任务
            if (mSettings.mConfig.isAutoClear)
            {
                LogUtil.Info("启动音频文件自动清理任务...");
                // The cleanup runs once, on a thread-pool thread, when the controller is built. It
                // is not repeated on a schedule.
                ThreadPool.QueueUserWorkItem(runAutoClearThread);
            }
        }
        private void runAutoClearThread(Object param)
        {
            FileCleanerUtility.CleanOldFiles(mSettings.mConfig.savePath, mSettings.mConfig.saveDate);
        }
        
        /// <summary>
        /// Does nothing until serverHost has been set. authentication sets it after any parsable
        /// response, so periodic rechecks begin only after the first manual "auth" action.
        /// </summary>
        private void CheckAuthTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if(String.IsNullOrEmpty(mSettings.serverHost))
            {
                return;
            }
            authentication(mSettings.serverHost);
        }

        /// <summary>
        /// Failures are only logged at debug level. The controller keeps working without this
        /// config, but only the loopback volume commands depend on it.
        /// </summary>
        private void init()
        {
            String jsonContent = FileUtitl.readFile(mSettings.mRootPath + "\\" + jsonCfg);
            if (String.IsNullOrEmpty(jsonContent))
            {
                LogUtil.Debug("milefenCfg.json content is null!");
                return;
            }
            mMilefenCfg = JSONObject.Deserialize<milefenCfg>(jsonContent);
            if (mMilefenCfg == null)
            {
                LogUtil.Debug("json deserialize error!");
                return;
            }
        }

        /// <summary>
        /// Serial setup errors are caught and logged, so HID reading still starts even when the COM
        /// port cannot be opened.
        /// </summary>
        public void onServiceStart()
        {
            try
            {
                LogUtil.Debug("onSericeStart init port: " + mSettings.mConfig.cur_device.com_port + " " + mSettings.mConfig.cur_device.com_rate);
                // The third argument is the configured port minus 2, while UDP notifications go to
                // the port minus 1, so the two channels use separate ports.
                mSerailPortUtil.initCom(mSettings.mConfig.cur_device.com_port, mSettings.mConfig.cur_device.com_rate, mSettings.mConfig.port - 2);
            }
            catch (Exception e)
            {
                LogUtil.Error("onSericeStart error",e);
            }
          
            mHidController.startRead(mSettings);
        }

        /// <summary>
        /// Every result starts with code -1 and the unknown-error text. Branches that do not
        /// overwrite them, such as "register", "report" or an unknown action, return that default.
        /// An exception anywhere replaces desc with the exception message but leaves code at
        /// whatever value it had reached.
        /// </summary>
        public ActionResult onAction(String ip, String content)
        {
            ActionResult ret = new ActionResult();
            ret.code = -1;
            ret.desc = ErrorCode.未知错误.ToString();
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                ActionItem actionItem = serializer.Deserialize<ActionItem>(content);
                if (actionItem == null)
                {
                    ret.code = (int)ErrorCode.参数解析失败;
                    ret.desc = ErrorCode.参数解析失败.ToString();
                    return ret;
                }

                // Stored here so that doStop and any later process control see the index of the
                // most recent request.
                index = actionItem.index;


                StartEvent startEvent=null;
                ret.action = actionItem.action;
                switch (actionItem.action)
                {

                    case "com_write":
                        ret = mSerailPortUtil.onComWrite(actionItem.action, actionItem.content);
                        break;
                    case "com_read":
                        ret = mSerailPortUtil.onComRead(actionItem.action);
                        break;
                    // Only logs whether the peer registered. The reply keeps the default code -1.
                    case "register":
                        ActionResult res = serializer.Deserialize<ActionResult>(content);
                        if (res.code == 0)
                        {
                            LogUtil.Debug("注册成功！");
                        }
                        else
                        {
                            LogUtil.Debug("注册失败！error:"+res.desc);
                        }
                        break;
                    case "start":
                    case "startSyn":
                        // Checks run in order: content present, StartEvent with a param,
                        // authorization (unless close_auth), device_id present, URL allowed
                        // (unless close_whitelist). The first check that fails decides the error
                        // code.
                        if (String.IsNullOrEmpty(actionItem.content))
                        {
                            ret.code = (int)ErrorCode.开启录音参数中content为null;
                            ret.desc = ErrorCode.开启录音参数中content为null.ToString();
                            return ret;
                        }
                        startEvent = serializer.Deserialize<StartEvent>(actionItem.content);
                        if (startEvent == null|| String.IsNullOrEmpty(startEvent.param))
                        {
                            ret.code = (int)ErrorCode.参数解析失败;
                            ret.desc = ErrorCode.参数解析失败.ToString();
                            return ret;
                        }
                        if (!mSettings.mConfig.close_auth && !mSettings.isAuth)
                        {
                            // A literal code that is not taken from ErrorCode, returned when
                            // authorization is on and has not yet succeeded.
                            ret.code = -9999;
                            ret.desc = "录音服务未授权，无法使用，请先进行授权认证！";
                            return ret;
                        }
                        RecordParam recordParam = serializer.Deserialize<RecordParam>(startEvent.param);
                        String deviceId = recordParam.device_id;
                        if (String.IsNullOrEmpty(deviceId))
                        {
                            ret.code = (int)ErrorCode.开启录音参中deviceId为null;
                            ret.desc = ErrorCode.开启录音参中deviceId为null.ToString();
                            return ret;
                        }
                        
                        //判断发起端的ws是否已经加入当前录音任务
                        String newWsUrl = startEvent.url;
                        if (!mSettings.mConfig.close_whitelist && !urlFilter(newWsUrl))
                        {
                            ret.code = (int)ErrorCode.传入的url不合规不在限定范围内;
                            ret.desc = ErrorCode.传入的url不合规不在限定范围内.ToString();
                            return ret;
                        }
                        // With multiple recording on and clients already registered, there are
                        // four cases. A known URL that is the only entry clears the map and falls
                        // through to a fresh start. A known URL with the same device returns 0 and
                        // "already recording". A known URL with another device, or a new URL with
                        // another device, returns "occupied". A new URL whose device matches the
                        // current device joins without starting a process.
                        if (onlineClientMap.Count > 0 && mSettings.mConfig.open_multi_recording)
                        {
                            if (checkWsurlExist(newWsUrl))
                            {
                                if (onlineClientMap.Count == 1)
                                {
                                    // Clearing here lets the single existing client restart. On
                                    // success the URL is added back further down, so the map again
                                    // holds one entry.
                                    onlineClientMap.Clear();
                                }
                                else
                                {
                                    String deviceId_exist = getDeviceIdByWsurl(newWsUrl);
                                    if (deviceId.Equals(deviceId_exist))
                                    {
                                        ret.code = 0;
                                        ret.desc = ErrorCode.已经在录音.ToString();
                                        return ret;
                                    }
                                    else
                                    {
                                        if (onlineClientMap.Count > 1)
                                        {
                                            ret.code = (int)ErrorCode.录音服务已被占用;
                                            ret.desc = ErrorCode.录音服务已被占用.ToString();
                                            return ret;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (deviceId.Equals(mSettings.mConfig.cur_device.device_id))
                                {
                                    ret.code = 0;
                                    ret.desc = "加入成功";
                                    onlineClientMap.Add(newWsUrl, startEvent);
                                    ActionEvent addEvent = new ActionEvent();
                                    addEvent.action = "addNewclient";
                                    addEvent.url = newWsUrl;
                                    addEvent.startEvent = startEvent;
                                    // The join does not touch the recording process. The client on
                                    // the port-minus-1 channel learns of the new URL from this
                                    // "addNewclient" JSON message instead.
                                    sendToUdp("127.0.0.1", mSettings.mConfig.port - 1, addEvent.toJSONString());
                                    return ret;
                                }
                                ret.code = (int)ErrorCode.录音服务已被占用;
                                ret.desc = ErrorCode.录音服务已被占用.ToString();
                                return ret;
                            }
                        }
                        // AnalyticParameter parses the same content a second time and selects the
                        // current device. handleSaveParam must run before the start so the process
                        // reads the new save and send settings.
                        if (AnalyticParameter(actionItem.content))
                        {
                            handleSaveParam(startEvent);
                            RecordAsyncDelegate ad = new RecordAsyncDelegate(onStartRecord);
                            IAsyncResult ar = ad.BeginInvoke("manual", null, null);
                            // Polls every 10 ms. The loop exits when a report or onStartRecord
                            // sets started, recording or start_fail, or when the async call has
                            // finished and left mStatus at "idle", which is what onStartRecord's
                            // failure path writes. A successful start leaves "starting" until a
                            // report from the process arrives.
                            while (true)
                            {
                                if (mStatus == "started" || mStatus == "recording" || mStatus == "start_fail" || (ar.IsCompleted && mStatus == "idle"))
                                {
                                    break;
                                }
                                LogUtil.Debug(mStatus);
                                Thread.Sleep(10);
                            }

                            ret = ad.EndInvoke(ar);
                            ret.action = actionItem.action;
                            // The code and desc from EndInvoke are replaced by the last reported
                            // values. A start therefore succeeds with code 0 only after a
                            // "started" report with code 0, or keeps the -1 written by a failed
                            // onStartRecord.
                            ret.code = mLastError;
                            ret.desc = mLastDesc;
                            checkReordProcStatus = true;

                        }
                        else
                        {
                            ret.code = (int)ErrorCode.参数解析失败;
                            ret.desc = ErrorCode.参数解析失败.ToString();
                            actionItem.content = ret.toJSONString();
                        }

                        // The originating client is registered only after a successful start, so a
                        // failed start leaves the map as it was.
                        if (ret.code == 0 && mSettings.mConfig.open_multi_recording)
                        {
                            onlineClientMap.Add(newWsUrl, startEvent);
                        }
                        break;

                    case "report":
                        LogUtil.Debug("录音设备管理服务心跳 ：" + actionItem.toJSONString());
                        break;

                    case "report_proc":
                        // mLastError and mLastDesc are overwritten by every report, including
                        // "micids" and "disconnect", and only then does desc choose the state
                        // change.
                        StatusItem statusItem = serializer.Deserialize<StatusItem>(actionItem.content);
                        mLastError = statusItem.code;
                        mLastDesc = statusItem.desc;
                        switch (statusItem.desc)
                        {
                            case "created":
                                mStatus = "starting";
                                break;
                            case "started":
                                // For example, a report with desc "started" and code 0 moves
                                // mStatus to "recording", while code 5 moves it to "start_fail".
                                // Either value ends the start branch's wait.
                                mStatus = "started";
                                if (statusItem.code == 0)
                                {
                                    mStatus = "recording";
                                }
                                else
                                {
                                    mStatus = "start_fail";
                                }
                                break;
                            case "micids":
                                //根据返回的mic ids配置byte pos
                                mLastMicids = statusItem.micids;
                                break;
                            case "timeout":
                                mStatus = "timeout";
                                // mStatus stays "timeout" even when the process is restarted here.
                                // Only a later report moves it again.
                                if (this.mSettings.mConfig.open_timeout_restart==true)
                                {
                                    LogUtil.Warn("录音数据超时未接收到,重启录音进程");
                                    mRecordProc.start();
                                }
                                else
                                {
                                    LogUtil.Warn("录音数据超时未接收到,未开启自动重启功能。");
                                }
                                break;
                            case "stoped":
                                    LogUtil.Warn("自动停止录音，原因是无法连接到录音接收服务！");
                                    // Stops the process, which sets mStatus to "idle", and then
                                    // clears all joined clients, because no client can keep
                                    // recording without the process.
                                    onStopRecord();
                    onlineClientMap.Clear();
                                break;
                            case "disconnect":
                                LogUtil.Warn("与业务端断开ws连接！");
                                mStatus = "disconnect";
                                break;
                            default:
                                break;
                        }
                        break;
                    case "stop":
                        // Per-client exit applies only when content is given and multiple
                        // recording is on. Otherwise the whole recording stops and the map is
                        // cleared.
                        if (!String.IsNullOrEmpty(actionItem.content)&&mSettings.mConfig.open_multi_recording)
                        {
                            startEvent = serializer.Deserialize<StartEvent>(actionItem.content);
                            //如果map中的元素大于1，说明有多路录音任务在录音。当前不能停止录音进程。
                            if (onlineClientMap.Count>1)
                            {
                                if (startEvent == null)
                                {
                                    // The code stays at the default -1 here, because only desc is
                                    // changed.
                                    ret.desc = "param error!";
                                    return ret;
                                }
                                String cur_url = startEvent.url;
                                onlineClientMap.Remove(cur_url);
                                ret.code = 0;
                                ret.desc = "退出成功";

                                ActionEvent actionEvent = new ActionEvent();
                                actionEvent.action = "removeNewclient";
                                actionEvent.url = cur_url;
                                sendToUdp("127.0.0.1", mSettings.mConfig.port - 1, actionEvent.toJSONString());
                            }
                            else
                            {
                                //判断是否是发起端的url
                                if(startEvent != null)
                                {
                                    String wsurl = startEvent.url;
                                    // A URL given but not registered means that client has already
                                    // left, so the result is 0 and the process is not stopped.
                                    if (!checkWsurlExist(wsurl))
                                    {
                                        ret.code = 0;
                                        ret.desc = "已经退出！";
                                        return ret;
                                    }  
                                }
                                //直接停止录音进程
                                ret = doStop(actionItem, ret);
                                //如果这一路录音任务是发起端，停止录音并清空。
                                onlineClientMap.Clear();
                            }
                        }
                        else
                        {
                            LogUtil.Info("停止录音时未指定url，直接停止录音！");
                            ret = doStop(actionItem, ret);
                //如果这一路录音任务是发起端，停止录音并清空。
                            onlineClientMap.Clear();
                        }
                        break;
                    case "closelight":
                        ret = onCloselight();
                        break;
                    case "setVolume":
                        ret = onSetVolume(actionItem.content);
                        break;
                    case "getVolume":
                        ret = onGetVolume(actionItem.content);
                        break;
                    case "auth":
                        ret = authentication(actionItem.content);
                        break;
                    case "setWindowTop"://窗口置顶
                    case "setWindowTopMost"://窗口置顶
                    case "setWindowNoTopMost"://窗口取消置顶
                        // Builds an argument string whose first token is the executable path
                        // itself, followed by the action name and the client's content. Success is
                        // reported as soon as the launch call returns; any exception during the
                        // launch is caught below instead.
                        String path = mSettings.mRootPath + "\\lib\\setWindowPos.exe";
                        String cmd = actionItem.content;
                        String action = actionItem.action;
                        String args = path + " " + action + " " + cmd;
                        //执行exe程序
                        ProcessHelper.startProcByPath(path, args);
                        ret.code = 0;
                        ret.desc = "success";
                        break;
                    case "queryState":
                        QueryResult queryResult = onQueryStatus();
                        // The query object is serialized into content, so the caller receives JSON
                        // nested inside the JSON of the result.
                        ret.content = queryResult.toJSONString();
                        ret.code = 0;
                        ret.desc = "success";
                        break;
                    case "queryEnable":
                        QueryDeviceCondig queryDeviceCondig = onQueryEnable(actionItem.lang);
                        ret.content = queryDeviceCondig.toJSONString();
                        ret.code = 0;
                        ret.desc = "success";
                        break;
                    case "getDevices":
                        // Device listing uses the DirectSound enumeration in getDevices3, not the
                        // NAudio-based variants.
                        GetRecordDeviceResult getRecordDeviceResult = getDevices3();
                        ret.content = getRecordDeviceResult.toJSONString();
                        ret.code = 0;
                        ret.desc = "success";
                        break;
                    default:
                        break;

                }
            }
            catch (Exception e)
            {
                LogUtil.Error("websocket onAction error !", e);
                ret.desc = "onAction error! " + e.Message;
            }
            return ret;
        }

        /// <summary>
        /// Refreshes index from the request before stopping. The result comes entirely from
        /// onStopRecord.
        /// </summary>
        private ActionResult doStop(ActionItem actionItem, ActionResult res)
        {
            index = actionItem.index;
            
            res = onStopRecord();
            return res;
        }

        /// <summary>
        /// Performs an exact, case-sensitive comparison of URL keys. An empty map returns false.
        /// </summary>
        private bool checkWsurlExist(String url)
        {
            foreach(String ws in onlineClientMap.Keys)
            {
                if (ws.Equals(url))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Parses the param stored for the matching URL again to read its device_id. It returns
        /// null when the URL is absent, when no StartEvent is stored or when the param does not
        /// parse.
        /// </summary>
        private String getDeviceIdByWsurl(String url)
        {
            foreach(String ws in onlineClientMap.Keys)
            {
                if (ws.Equals(url))
                {
                    StartEvent  se;
                    onlineClientMap.TryGetValue(url,out se);
                    if (se == null)
                    {
                        return null;
                    }
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    RecordParam rp = serializer.Deserialize<RecordParam>(se.param);
                    if (rp == null)
                    {
                        return null;
                    }
                    return rp.device_id;
                }
            }
            return null;
        }
        /// <summary>
        /// Side effects on mSettings happen before the device check: mDataUrl is always replaced,
        /// while clientTag and aue change only when non-empty, so earlier values persist otherwise.
        /// A device_id selects a device through findDevice; otherwise the current device is used.
        /// Parse errors propagate to the caller.
        /// </summary>
        private bool AnalyticParameter(string content)
        {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    StartEvent startEvent = serializer.Deserialize<StartEvent>(content);
                    LogUtil.Debug("start record param：" + startEvent.param);
                    mSettings.mDataUrl = startEvent.url;
                    DeviceConfig deviceConfig = null;
                    if (!String.IsNullOrEmpty(startEvent.param))
                    {
                        RecordParam recordParam = serializer.Deserialize<RecordParam>(startEvent.param);
                        if (!String.IsNullOrEmpty(recordParam.device_id))
                        {
                            deviceConfig = mSettings.findDevice(recordParam.device_id);
                        }
                        else
                        {
                            deviceConfig = mSettings.mConfig.cur_device;
                        }
                        if (!String.IsNullOrEmpty(recordParam.device_indexs))
                        {
                            deviceConfig.device_ids = recordParam.device_indexs;
                        }
                        else
                        {
                            // When no indexes are supplied, device_ids receives the literal text
                            // "null" rather than a null reference.
                            deviceConfig.device_ids = "null";
                        }

                    }
                    else
                    {
                        deviceConfig = mSettings.mConfig.cur_device;
                    }
                    //获取json中的clientTag
                    if(!String.IsNullOrEmpty(startEvent.clientTag))
                    {
                        mSettings.mClientTag = startEvent.clientTag;
                    }
                    if(!String.IsNullOrEmpty(startEvent.aue))
                    {
                        mSettings.mAue = startEvent.aue;
                    }
                    if (deviceConfig == null)
                    {
                        return false;
                    }
                    mSettings.SetCurDevice(deviceConfig);
                    return true;
        }

        /// <summary>
        /// Copies per-start options into mSettings, replacing whatever the previous start set.
        /// </summary>
        private void handleSaveParam(StartEvent startEvent)
        {
            if (String.IsNullOrEmpty(startEvent.saveParam))
            {
                // Without save options, saving and appending are off and the maximum duration
                // falls back to 240. The same defaults apply when saveParam does not parse.
                mSettings.isSave = 0;
                mSettings.isAppend = 0;
                mSettings.saveMaxDuration = 240;
            }
            else
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                SaveParam saveParam = serializer.Deserialize<SaveParam>(startEvent.saveParam);
                if (saveParam == null)
                {
                    mSettings.isSave = 0;
                    mSettings.isAppend = 0;
                    mSettings.saveMaxDuration = 240;
                }
                else
                {
                    mSettings.isSave = saveParam.isSave;
                    mSettings.isAppend = saveParam.isAppend;
                    mSettings.saveMaxDuration = saveParam.saveMaxDuration;
                }
            }
            // Only 0 and 1 are kept. For example, 2 or -1 becomes 0, so audio sending is off.
            if(startEvent.isSendAudio!=0&&startEvent.isSendAudio!=1)
            {
                mSettings.isSendAudio = 0;
            }else
            {
                mSettings.isSendAudio = startEvent.isSendAudio;
            }
            // An empty or missing tag becomes "master". queryState reports this value back.
            if(String.IsNullOrEmpty(startEvent.audioTag))
            {
                mSettings.audioTag = "master";
            }else
            {
                mSettings.audioTag = startEvent.audioTag;
            }

        }

        /// <summary>
        /// Sets "starting" before asking the process to start. A nonzero return is turned into an
        /// exception, whose handler sets mStatus to "idle", mLastError to -1 and mLastDesc to the
        /// exception text. The start branch of onAction treats that combination as a finished
        /// failure. mStartTime is stamped only when the start succeeds.
        /// </summary>
        public ActionResult onStartRecord(String type)
        {
            ActionResult ret = new ActionResult();
             ret.action = "start";
            ret.desc = ErrorCode.成功.ToString();
            try
            {
                mStartTime = "";
                mLaunchType = "";
                mStatus = "starting";
                if (mRecordProc.start() != 0)
                {
                    throw new Exception(ErrorCode.录音开始异常.ToString());
                }
                mStartTime = LogUtil.getDateTime();
            }
            catch (Exception e)
            {
                mStatus = "idle";
                mLastError = ret.code = -1;
                mLastDesc = ret.desc = e.ToString();
                
                
                LogUtil.Error("onStartRecord error", e);
            }
            return ret;
        }
        /// <summary>
        /// Parses the device but skips handleSaveParam, so save and send options keep their
        /// previous values. Any failure is reported with the parse-failure code.
        /// </summary>
        public ActionResult onStartRecord(String ip, String content)
        {
            ActionResult ret = new ActionResult();
            try
            {
                if (AnalyticParameter(content))
                {
                    ret = onStartRecord("manual");
                }
                else
                {
                    ret = new ActionResult((int)ErrorCode.参数解析失败, "not find this config !");
                }
                
            }
            catch (Exception e)
            {
                ret = new ActionResult((int)ErrorCode.参数解析失败, e.Message);
            }
           return ret;
        }

        public void onTimedEvent()
        {
            mRecordProc.onTimedEvent();

            // The COM port is retried only while the current device id is "com" and the process
            // reports that it is recording.
            if (mSettings.mDeviceId == "com" && mRecordProc.isRecording())
            {
                mSerailPortUtil.checkAndRetryOpenCom();
            }
        }
        
        public void close()
        {

            // The process is stopped first, then HID reading and the serial port are closed.
            mRecordProc.stop();
            mHidController.stopRead();
            mSerailPortUtil.closeCom(); 
        }

        public QueryResult onQueryStatus()
        {
          
            QueryResult ret = new QueryResult();
            ret.action = "queryState";
            try
            {
                // The JSON round-trip gives a separate Config object, so filling ip and mac and
                // nulling all_devices does not change the live configuration.
                String contentStr = mSettings.mConfig.toJSONString();
                ret.config = JSONObject.Deserialize<Config>(contentStr);
                ret.config.ip = NetManager.GetIp0();
                ret.config.mac = NetManager.GetMACByIP(ret.config.ip);
                ret.config.all_devices = null;
                ret.sub_des = "";
                ret.sub_error = -1;
                // Status, error and start time are reported only while the process says it is
                // recording. Otherwise both status fields read "idle" and sub_error stays -1.
                if (mRecordProc.isRecording())
                {
                    ret.record_status = mStatus;
                    ret.sub_error = mLastError;
                    ret.sub_des = mLastDesc;
                    ret.status = mStatus;
                    ret.start_time = this.mStartTime;
                }
                else
                {
                    ret.record_status = "idle";
                    ret.status = "idle";
                }
                SerialPortUtil.ComStatusResult comRes = mSerailPortUtil.onComQuery();
                ret.com_status = mSerializer.Serialize(comRes);

                  
                ret.hid_status = mHidController.getStatus();
                ret.audioTag = mSettings.audioTag;
                ret.server_version = getServerVersion;
                ret.recordProc_version = getRecordProcVersion;
            }
            catch (Exception e)
            {

            }
            return ret;
        }

        public ActionResult onStopRecord()
        {
            int ret = 0;
            ActionResult result = new ActionResult();
            result.action = "stop";
            result.desc = "success";
            try
            {
                mStartTime = "";
                mLaunchType = "";


                // The result code is the return value of stop. If stop throws, code stays at its
                // initial 0, desc holds the exception text, and mStatus is not reset to "idle".
                ret = mRecordProc.stop();

                mStatus = "idle";
                result.code = ret;
            }
            catch (Exception e)
            {
                result.desc = e.ToString();
                result.code = ret;
                LogUtil.Error("onStopRecord error", e);
            }
            checkReordProcStatus = false;
            LogUtil.Debug("RecordController onStopRecord ret:" + ret.ToString());
            return result;
        }
        public ActionResult onCloselight()
        {
            LogUtil.Debug("RecordController onCloselight");
            ActionResult result = new ActionResult();
            result.action = "closelight";
            result.code = 0;
            result.desc = "success";
           
            // Sends the plain text "closelight", not JSON, to the notification port, then waits
            // one second. The result is always success.
            sendToUdp("127.0.0.1", mSettings.mConfig.port - 1, "closelight");
            Thread.Sleep(1000);
            return result;
        }

        private void sendToUdp(String ip, int port, String strRes)
        {
            try
            {
                // A configured port of 1 gives 0 here, so nothing is sent and no error is logged.
                if (port <= 0)
                {
                    return;
                }
                // Encoding.Default is the system ANSI code page on .NET Framework, so the receiver
                // must decode with the same page. A new sender is created and closed for each
                // message.
                byte[] reqBytes =  Encoding.Default.GetBytes(strRes);
                UdpSender udpClient = new UdpSender(ip, port);
                udpClient.connect();
                udpClient.send(reqBytes, reqBytes.Length);
                udpClient.close();
                reqBytes = null;
            }
            catch (Exception e)
            {
                LogUtil.Error("sendToUdp " + ip + " " + port + " " + strRes + " error!", e);
            }
        }

        public DeviceListItem GetDeviceListItem()
        {
            // Also writes the refreshed IP and MAC into the live configuration, not only into the
            // result.
            mSettings.mConfig.ip  = NetManager.GetIp0();
            mSettings.mConfig.mac = NetManager.GetMACByIP(mSettings.mConfig.ip);
            DeviceListItem ret = new DeviceListItem();
            ret.ip = mSettings.mConfig.ip;
            ret.mac = mSettings.mConfig.mac;
            ret.meeting_room = mSettings.mConfig.meeting_room;
            ret.device_id = mSettings.mDeviceId;
            ret.record_status = mStatus;
            ret.extend = "";
            int i = 0;
            // Items are numbered from 0 in the order of all_devices. That order is the only link
            // between an item's id and its entry.
            foreach (DeviceConfig cur in mSettings.mConfig.all_devices)
            {
                DeviceItem item = new DeviceItem();
                item.id = i;
                item.device_id = cur.device_id;
                item.device_name = cur.device_name;
                item.record_type = cur.record_type;
                item.channel_number = cur.channel_number;
                item.microphone_number = cur.microphone_number;
                ret.device_list.Add(item);
                i++;
            }
            return ret;
        }

        /// <summary>
        /// Builds the same data as GetDeviceListItem, but with the camel-case property names of
        /// DeviceList.
        /// </summary>
        public DeviceList GetDeviceList()
        {
            mSettings.mConfig.ip = NetManager.GetIp0();
            mSettings.mConfig.mac = NetManager.GetMACByIP(mSettings.mConfig.ip);
            DeviceList ret = new DeviceList();
            ret.ip = mSettings.mConfig.ip;
            ret.mac = mSettings.mConfig.mac;
            ret.meetingRoom = mSettings.mConfig.meeting_room;
            ret.deviceId = mSettings.mDeviceId;
            ret.recordStatus = mStatus;
            ret.extend = "";
            int i = 0;
            foreach (DeviceConfig cur in mSettings.mConfig.all_devices)
            {
                Device item = new Device();
                item.id = i;
                item.deviceId = cur.device_id;
                item.deviceName = cur.device_name;
                item.recordType = cur.record_type;
                item.channelNumber = cur.channel_number;
                item.microphoneNumber = cur.microphone_number;
                ret.deviceList.Add(item);
                i++;
            }
            return ret;
        }

        public DeviceListEntity GetDeviceListEntity()
        {
            DeviceListEntity entity = new DeviceListEntity();
            // Always wraps exactly one device list, so begin is 0 and both length and total are 1.
            entity.begin = 0;
            entity.length = 1;
            entity.result = 0;
            entity.total = 1;
            entity.deviceInfoList.Add(GetDeviceList());
            return entity;
        }
        public DeviceEntity GetDeviceEntity()
        {
            DeviceEntity entity = new DeviceEntity();
            entity.device = GetDeviceList();
            entity.result = 0;
            return entity;
        }
        public GetRecordDeviceResult getDevices()
        {
            GetRecordDeviceResult res = new GetRecordDeviceResult();
            
            // WaveIn numbers input devices from 0, and that number becomes device_index. device_id
            // is never resolved here.
            for (int i = 0; i < NAudio.Wave.WaveIn.DeviceCount;i++)
            {
                DeviceEnyity dev = new DeviceEnyity();
                dev.device_id = "undefined";
                dev.device_index = i;
                dev.device_name = NAudio.Wave.WaveIn.GetCapabilities(i).ProductName;
                res.devices.Add(dev);
            }
            return res;
        }
        public GetRecordDeviceResult getDevices2()
        {
            AudioDevices audioDevices = new AudioDevices();
            System.Collections.ObjectModel.ObservableCollection<string> recorderNames = audioDevices.GetRecorderDevices();
            int count = recorderNames.Count;
            
            GetRecordDeviceResult res = new GetRecordDeviceResult();

            for (int i = 0; i < count; i++)
            {
                DeviceEnyity dev = new DeviceEnyity();
                dev.device_id = "undefined";
                dev.device_index = i;
                dev.device_name = recorderNames[i].ToString();
                // A RecorderModel is created for each index only to read its current microphone
                // level.
                RecorderModel recorderModel = new RecorderModel(new AudioRecorder(), i);
                dev.device_volume = recorderModel.MicrophoneLevel;
                res.devices.Add(dev);
            }
            return res;
        }

        public GetRecordDeviceResult getDevices3()
        {
            GetRecordDeviceResult res = new GetRecordDeviceResult();
            try
            {
                var captureDevices = new Microsoft.DirectX.DirectSound.CaptureDevicesCollection();

                for (var i = 0; i < captureDevices.Count; i++)
                {
                    // In DirectSound capture enumeration, entry 0 is the primary capture driver
                    // rather than a separate device. It is skipped and the remaining indexes are
                    // shifted down, so entry 1 becomes device_index 0.
                    if (i == 0)
                    {
                        continue;
                    }
                    DeviceEnyity dev = new DeviceEnyity();
                    dev.device_id = "undefined";
                    dev.device_index = i - 1;
                    dev.device_name = captureDevices[i].Description;
                    res.devices.Add(dev);
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("getDevices3 error!", e);
            }
            return res;
        }
        public ActionResult onSetVolume(String param )
        {
            LogUtil.Debug("RecordController onSetVolume");
            ActionResult ret = new ActionResult();
            ret.action = "setVolume";
            ret.code = 0;
            ret.desc = "success";
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            RecordParam rp = serializer.Deserialize<RecordParam>(param);
            if (rp != null)
            {
                
                // Index 0 goes through the default recorder and index 13 through the loopback UDP
                // command. Any other index, or an unparsable param, changes nothing and still
                // returns success.
                if (rp.device_index == 0)
                {
                    onDefaultSetVolume(rp.device_index, rp.device_volume);
                }
                else if (rp.device_index ==13)
                {
                    if (onMilefenSetVolume(rp.device_volume) < 0)
                    {
                        ret.code = (int)ErrorCode.音量设置失败;
                        ret.desc = ErrorCode.音量设置失败.ToString();
                    }


                }

            }
            return ret;
        }
        public void onDefaultSetVolume(int deviceId,int volume)
        {
            RecorderModel recorderModel = new RecorderModel(new AudioRecorder(), deviceId);
            // userControl is set before the level is assigned, the order this code uses when
            // applying the level.
            recorderModel.userControl = true;
            recorderModel.MicrophoneLevel = volume;
           
        }
        public ActionResult onGetVolume(String param)
        {
            LogUtil.Debug("RecordController onGetVolume");
            ActionResult ret = new ActionResult();
            ret.action = "getVolume";
            ret.code = 0;
            ret.desc = "success";
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            RecordParam rp = serializer.Deserialize<RecordParam>(param);
            // Only index 13 queries a volume. In that case the result code carries the volume
            // itself: a reply "30,30" gives code 30. Every other case returns code 0.
            if (rp != null&&rp.device_index!=0)
            {

                if (rp.device_index == 13)
                {
                    int res = onMilefenGetVolume();
                    if (res < 0)
                    {
                        ret.code = (int)ErrorCode.音量设置失败;
                        ret.desc = ErrorCode.音量设置失败.ToString();
                    }
                    else
                    {
                        ret.code = res;
                    }


                }

            }
            return ret;
        }


        public int onMilefenGetVolume()
        {
            try
            {

                // Throws if mMilefenCfg is null or the port is not numeric. The catch below turns
                // that, a receive timeout and a malformed reply into -1.
                int port = Convert.ToInt32(mMilefenCfg.udpListenPort);
                IPEndPoint listenEp = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);
                String message = "getGain";
                clientSocket.SendTo(Encoding.Default.GetBytes(message), listenEp);
                byte[] buff = new byte[1024];
                EndPoint endPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);
                // ReceiveFrom overwrites endPoint with the actual sender. With the 3000 ms receive
                // timeout, a silent listener ends in the catch.
                int len = clientSocket.ReceiveFrom(buff, ref endPoint);
                String curVol = Encoding.Default.GetString(buff, 0, len);
                return Convert.ToInt32(curVol.Split(',')[0]);
            }
            catch (Exception )
            {
                return -1;
            }

        }

        public int onMilefenSetVolume(int volume)
        {
            // The volume is clamped to the range 0..51. For example, 60 becomes 51 and -5 becomes
            // 0.
            if (volume < 0)
            {
                volume = 0;
            }
            else if (volume > 51)
            {
                volume = 51;
            }
           
            try
            {
                String message = "";
                // Repeats the value 12 times separated by commas. A volume of 20 produces
                // "20,20,20,20,20,20,20,20,20,20,20,20", which has 11 commas.
                for (int i = 0; i < 12; i++)
                {
                    message += Convert.ToString(volume);
                    if (i != 11)
                    {
                        message += ",";
                    }
                }
                LogUtil.Debug("RecordController SetVolume:" + message);

                int port = Convert.ToInt32(mMilefenCfg.udpListenPort);
                IPEndPoint listenEp = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);
                clientSocket.SendTo(Encoding.Default.GetBytes(message), listenEp);
                byte[] buff = new byte[1024];
                EndPoint endPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);
                int len = clientSocket.ReceiveFrom(buff, ref endPoint);
                // The reply content is not inspected. Any non-empty datagram counts as success,
                // and only an empty one or an exception gives -1.
                if (len == 0)
                {
                    return -1;
                }
                return 0;
            }
            catch (Exception e)
            {
                return -1;
            }
        }

        public string getServerVersion
        {
            get
            {
                // Reads the file version of the assembly currently running, which queryState
                // reports as server_version.
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
        }

        public string getRecordProcVersion
        {
            get
            {
                // Reads the file version of the recorder executable in mRootPath. It throws if
                // that file is absent, and onQueryStatus swallows the exception.
                return FileVersionInfo.GetVersionInfo(mSettings.mRootPath + "/dorvatro_audio_record.exe").FileVersion;
            }
        }


        public ActionResult authentication(String serverHost)
        {
            ActionResult actionResult = new ActionResult();
            actionResult.action = "auth";
            actionResult.code = 0;
            actionResult.desc = "授权认证成功";
            Int64 timestamp = DorvatroRecordAuthUtils.GetNowTimestamp();
            String time_string = timestamp.ToString();
            // The timestamp string used for the signature is reused both in the request URL and in
            // the response validation, so all three must come from this single value.
            String signature = DorvatroRecordAuthUtils.GetSignature(time_string);
            
             String url = String.Format(  auth_api_url_fornat,serverHost, time_string, signature);
            LogUtil.Info("授权认证...");
            String responseContent = Common.CommonUtil.HttpHelper.ExecuteGetRequest(url, null);
            LogUtil.Info("授权认证,接口返回值：" + responseContent);
            ResponseResult responseResult = JSONObject.Deserialize<ResponseResult>(responseContent);
            if (responseResult == null)
            {
                actionResult.code = 100014;
                actionResult.desc = ErrorCode.授权认证接口访问异常或者不存在.ToString();
                return actionResult;
            }
            // serverHost is stored before the status check, so any parsable reply, even a
            // rejection, enables the periodic rechecks.
            mSettings.serverHost = serverHost;
            if (!"OK".Equals(responseResult.status))
            {
                actionResult.code = 100015;
                actionResult.desc = ErrorCode.授权认证失败.ToString();
                return actionResult;
            }
            String content = responseResult.content;
            //调用算法方法检验签名是否正确
            bool verify_res = DorvatroRecordAuthUtils.ResponseContentValidation(time_string,signature, content);
            if (!verify_res)
            {
                actionResult.code = 100016;
                actionResult.desc = ErrorCode.授权认证接口返回值校验失败.ToString();
                return actionResult;
            }
            mSettings.isAuth = true;
            return actionResult;
        }
        public QueryDeviceCondig onQueryEnable(String lang)
        {
            QueryDeviceCondig ret = new QueryDeviceCondig();
            try
            {
                //获取设备名称列表
                int device_index = 0;
                if (mSettings.mConfig.all_devices != null)
                {
                    // Configs stays null when no devices are configured. Any exception in the loop
                    // is logged and returns only the devices added so far.
                    ret.Configs = new List<DeviceConfig>();
                    foreach (DeviceConfig iDeviceConfig in mSettings.mConfig.all_devices)
                    {
                        // Each entry is copied through JSON, so the localized name, driver name,
                        // channel and id changes affect only the reply.
                        DeviceConfig deviceConfig = JSONObject.Deserialize<DeviceConfig>(iDeviceConfig.toJSONString());

                        if (!String.IsNullOrEmpty(lang))
                        {
                            if (mDeviceMultiLanguage != null)
                            {
                                if (mDeviceMultiLanguage.DeviceList != null)
                                {
                                    if (mDeviceMultiLanguage.DeviceList.Count > 0)
                                    {
                                        // A device name is localized only when both the device id
                                        // and the language type match exactly. Otherwise the
                                        // configured name is kept.
                                        var device = mDeviceMultiLanguage.DeviceList.FirstOrDefault(d => { return d.DeviceId == deviceConfig.device_id; });
                                        if (device != null)
                                        {
                                            var langObj = device.LangList.FirstOrDefault(d => { return d.LangType == lang; });
                                            if (langObj != null)
                                            {
                                                deviceConfig.device_name = langObj.Text;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // DirectSound capture devices are enumerated again for every configured
                        // device. The first one whose name contains driver_name replaces it, so a
                        // driver_name of "USB" matched against "Microphone (USB Audio)" becomes
                        // the full name.
                        GetRecordDeviceResult devices = getDevices3();
                        if (devices.devices != null)
                        {
                            foreach (DeviceEnyity ce in devices.devices)
                            {
                                if (ce.device_name.Contains(deviceConfig.driver_name))
                                {
                                    deviceConfig.driver_name = ce.device_name;
                                    break;
                                }
                            }
                        }
                        // When open_wct is on, every multi-channel device other than "telephone"
                        // is reported as one channel with record_type "multi_with_status".
                        if (mSettings.mConfig.open_wct && deviceConfig.channel_number > 1 && (!deviceConfig.device_id.Equals("telephone")))
                        {
                            deviceConfig.channel_number = 1;
                            deviceConfig.record_type = "multi_with_status";
                        }
                        deviceConfig.id = device_index;
                        ret.Configs.Add(deviceConfig);
                        device_index++;
                    }
                }
            }
            catch(Exception e)
            {
                LogUtil.Error("onQueryEnable error!", e);
            }
           
            return ret;
        }

        private bool urlFilter(String url)
        {
            url = url.Replace("ws://", "");
            url = url.Replace("wss://", "");
            String host = "";
            if (url.Contains("/"))
            {
                host = url.Split('/')[0];
            }
            else
            {
                host = url;
            }
            host = host.Substring(host.LastIndexOf('@') + 1);
            if (String.IsNullOrEmpty(host))
            {
                return false;
            }
            if (host.Contains(":"))
            {
                host = host.Split(':')[0];
            }
            if (host.Equals("127.0.0.1"))
            {
                return true;
            }
            if (host.Equals("meeting-host.example") || host.EndsWith(".meeting-host.example"))
            {
                return true;
            }
            return false;
        }
    }
}
