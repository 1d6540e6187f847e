/*
 * Links the recorder to a local controller over UDP on 127.0.0.1. An incoming datagram raises
 * onClosed when its text contains "close"; otherwise it carries a JSON action that adds or removes
 * a client connection in audioDataSend or stops mRecordControl. Outgoing status reports are
 * report_proc messages sent to mUdpPort, whose content is a JSON string holding desc, code and the
 * last micids. The port, last error code, last micids and serializer buffer are static, so every
 * instance and the static onMicidsChange share them, and the latest constructor sets the port.
 */
using com.milefen.dorvatro.util;
using System;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace com.milefen.dorvatro.record
{
    class StatusControl
    {
        public class ActionItem : JSONObject
        {
            public string action;
            public string content;
        }

        /// <summary>
        /// Serialized on its own to a string that becomes ActionItem.content, so a report carries
        /// JSON inside a JSON string.
        /// </summary>
        private class RecordStatus : JSONObject
        {
            public string desc;
            public int code;
            public string micids;
        }

        private const string DESC_CREATED = "created";
        private const string DESC_STARTED = "started";
        private const string DESC_TIMEOUT = "timeout";
        private const string DESC_MICIDS = "micids";

        private const string ACTION_REPORT = "report_proc";

        public const string DESC_STOPED = "stoped";
        public const string DESC_DISCONNECT = "disconnect";

        private const int ERROR_READ_TIMEOUT = 16;
        private const string LOCAL_IP = "127.0.0.1";

        private static int mUdpPort;//识别结果回调端口

        public event EventHandler<EventArgs> onClosed;

        /// <summary>
        /// Last start result: 1001 until onStartRecord reports one, then reused as the code of
        /// timeout, stop and micids reports.
        /// </summary>
        private static int mLastError = 1001;
        private static string mLastMicids = "";

        private static JavaScriptSerializer serializer = new JavaScriptSerializer();
        private static StringBuilder strBuilder = new StringBuilder();

        UdpReceiver WMReceiver;

        public AudioDataSend audioDataSend;
        public IRecordControl mRecordControl;

        public StatusControl(int udpPort, AudioDataSend audioDataSend,IRecordControl mRecordControl)
        {
            mUdpPort = udpPort;
            this.audioDataSend = audioDataSend;
            this.mRecordControl = mRecordControl;
            startListen();
        }

        void startListen()
        {
            // The receiver is created with mUdpPort - 1, while reports go to mUdpPort itself.
            WMReceiver = new UdpReceiver("127.0.0.1", 0, mUdpPort - 1);
            WMReceiver.ListenCallback += new EventHandler<ReceiveDataArgs>(WMReceiver_ListenCallback);
            WMReceiver.start();
        }


        void WMReceiver_ListenCallback(object sender, ReceiveDataArgs e)
        {
            if (e.mData == null) return;
            string resultStr = Encoding.Default.GetString(e.mData);
            // Checked on the raw text before any parsing, so any datagram containing "close"
            // anywhere counts as a close.
            if (resultStr.Contains("close"))
            {
                if (onClosed != null)
                {
                    onClosed(this, e);
                }
            }
            else
            {
                JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                ActionEvent actionEvent = jsonSerializer.Deserialize<ActionEvent>(resultStr);

                if (actionEvent == null)
                {
                    return;
                }

                // Unknown actions are ignored.
                switch (actionEvent.action)
                {
                    case "addNewclient":
                        LogUtil.Info("新加入录音端信息：" + resultStr);

                        audioDataSend.addClinetConnect(actionEvent.startEvent);
                        break;
                    case "removeNewclient":
                        audioDataSend.removeClientConnect(actionEvent.url);
                        break;
                    case "stop":
                        mRecordControl.stop();
                        break;
                }
            }
        }




        /// <summary>
        ///  报发录音程序标准化回调接口协议 – 创建成功消息
        /// </summary>
        public void onProcessCreated()
        {
            sendStatusInfo(DESC_CREATED, 0);
        }
        /// <summary>
        /// 报发录音程序标准化回调接口协议 – 启动成功|失败 消息
        /// </summary>
        public void onStartRecord(int errorCode)
        {
            sendStatusInfo(DESC_STARTED, errorCode);
            mLastError = errorCode;
        }
        /// <summary>
        /// 读数据超时消息
        /// </summary>
        public void onDataTimeout()
        {
            //如果没有获取过错误信息
            if (mLastError == 0)
            {
                //设置设备号未读出
                mLastError = ERROR_READ_TIMEOUT;
            }
            // A 0 left by a successful start is first replaced with 16, so a timeout never reports
            // 0 and later stop and micids reports carry 16 as well; a non-zero start error is
            // kept.
            sendStatusInfo(DESC_TIMEOUT, mLastError);
        }


        /// <summary>
        /// 报发录音程序标准化回调接口协议 – 停止消息
        /// </summary>
        public void onDataStoped()
        {
            sendStatusInfo(DESC_STOPED, mLastError);
        }

        /// <summary>
        /// micid值变化
        /// </summary>
        /// <param name="micids"></param>
        public static void onMicidsChange(string micids)
        {
            // Stored, so every later report also carries these mic ids.
            mLastMicids = micids;
            sendStatusInfo(DESC_MICIDS, mLastError);
        }

        /// <summary>
        /// 客户端中途断连了
        /// </summary>
        public void onDisconnected()
        {
            sendStatusInfo(StatusControl.DESC_DISCONNECT, 0);
        }

        /// <summary>
        /// 发送状态消息
        /// </summary>
        private static void sendStatusInfo(string desc, int code)
        {
            try
            {
                ActionItem action = new ActionItem();
                action.action = ACTION_REPORT;
                RecordStatus status = new RecordStatus();
                status.desc = desc;
                status.code = code;
                status.micids = mLastMicids;
                action.content = status.toJSONString();
                // A port of 0 or below means no listener, and nothing is sent.
                if (mUdpPort <= 0)
                {
                    return;
                }
                // The shared static builder is cleared before each serialization.
                strBuilder.Clear();
                serializer.Serialize(action, strBuilder);
                string contentStr = strBuilder.ToString();
                if (contentStr == "{}")
                {
                    return;
                }
                byte[] sendBytes = Encoding.Default.GetBytes(contentStr);
                // A new sender is created for each message and closed right after sending.
                UdpSender statusSender = new UdpSender(LOCAL_IP, mUdpPort);
                statusSender.Send(sendBytes);
                statusSender.Close();
                sendBytes = null;
                statusSender = null;
                LogUtil.Debug("sendStatusInfo content:" + contentStr);
            }
            catch (Exception e)
            {
                // Failures are only logged; the caller never sees them.
                LogUtil.Error("sendStatusInfo error", e);
            }
        }
    }


}
