using System;
using System.IO;
using System.Linq;
using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.service
{
    /// <summary>
    /// The HTTP routes of IRestServices, shared by RestController (WCF) and SocketController
    /// (HttpListener with CORS): each route hands on to the RecordController.
    /// </summary>
    public class ActiveHander
    {
        private RecordController mRecordController;

        public ActiveHander(RecordController recordController)
        {
            mRecordController = recordController;
        }

        public QueryResult onQueryStatus()
        {
            return mRecordController.onQueryStatus();
        }

        public ActionResult onPostAction(string content)
        {
            return mRecordController.onAction("127.0.0.1", content);
        }

        public QueryDeviceCondig onQueryEnable(string lang)
        {
            return mRecordController.onQueryEnable(lang);
        }

        /// <summary>
        /// One recorder per service, as GetDeviceListEntity gives.
        /// </summary>
        public DeviceManagerCount GetDeviceManagerCount()
        {
            DeviceManagerCount count = new DeviceManagerCount();
            count.result = 0;
            count.total = 1;
            return count;
        }

        public DeviceListEntity GetDeviceListEntity()
        {
            return mRecordController.GetDeviceListEntity();
        }

        public DeviceEntity GetDeviceEntity()
        {
            return mRecordController.GetDeviceEntity();
        }

        /// <summary>
        /// The text of the service's log file: the file of the log4net appender of
        /// "RecordServiceLogger" (App.config), read while log4net keeps writing it.
        /// </summary>
        public object onGetRecordLog()
        {
            try
            {
                log4net.Appender.FileAppender appender = LogUtil.log.Logger.Repository.GetAppenders().OfType<log4net.Appender.FileAppender>().FirstOrDefault();
                if (appender == null)
                {
                    return "";
                }
                using (FileStream fs = new FileStream(appender.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(fs))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("onGetRecordLog error", e);
                return e.Message;
            }
        }

        public GetRecordDeviceResult getDevices()
        {
            return mRecordController.getDevices();
        }

        /// <summary>
        /// The same start as the "start" action, so the licence gate and the whitelist hold.
        /// </summary>
        public ActionResult StartRecord(string content)
        {
            ActionItem actionItem = new ActionItem();
            actionItem.action = ActionType.ACTION_START;
            actionItem.content = content;
            return mRecordController.onAction("127.0.0.1", actionItem.toJSONString());
        }

        public ActionResult StopRecord()
        {
            ActionItem actionItem = new ActionItem();
            actionItem.action = ActionType.ACTION_STOP;
            return mRecordController.onAction("127.0.0.1", actionItem.toJSONString());
        }
    }
}
