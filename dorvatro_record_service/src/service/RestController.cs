namespace com.milefen.dorvatro.service
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using System.IO;
    using System.ServiceModel.Channels;
    using System.Threading;
    using com.milefen.dorvatro.util;
    using NAudio.CoreAudioApi;

    /// <summary>
    /// Passing an instance to WebServiceHost requires Single instance mode. Single concurrency
    /// makes WCF dispatch one call at a time to that instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class RestController : IRestServices
    {
        /// <summary>
        /// Static, so every RestController shares it; only onPostAction takes it.
        /// </summary>
        private static readonly Object Lock = new Object();
        private WebServiceHost mHost = null;
        private ActiveHander mActiveHander;

        public RestController(RecordController recordController,int port)
        {
            mHost = new WebServiceHost(this, new Uri("http://localhost:"+port));
            mActiveHander = new ActiveHander(recordController);
            
            // Opening here means a failure such as the port already being in use throws out of the
            // constructor.
            mHost.Open();
            LogUtil.Debug("RestController http://localhost:" + port + " open ok");
            
        }

        public QueryResult onQueryStatus()
        {
            return mActiveHander.onQueryStatus();
        }

        public ActionResult onPostAction(Stream stream)
        {
            mActiveHander.onQueryStatus();
            ActionResult ret = new ActionResult();


            Monitor.Enter(Lock);
            try
            {
                // Values returned if the handler throws: code stays -1 and the catch replaces desc
                // with the exception text.
                ret.desc = ErrorCode.未知错误.ToString();
                ret.code = -1;

                var clientEndpoint = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                string source = clientEndpoint.Address;

                // Reads the whole body into one string first, so ActiveHander gets text, never the
                // stream.
                StreamReader reader = new StreamReader(stream);
                string content = reader.ReadToEnd();
                reader.Dispose();

                ret = mActiveHander.onPostAction(content);

            }
            catch (Exception e)
            {
                ret.desc = e.ToString();
                LogUtil.Error("onPostAction error", e);
            }


            // Released only after the handler returns, so two posts never run the handler at the
            // same time.
            Monitor.Exit(Lock);
            return ret;
        }

        public QueryDeviceCondig onQueryEnable(string lang)
        {
            return mActiveHander.onQueryEnable(lang);
        }

        /// <summary>
        /// 1.1 获取设备数量
        /// </summary>
        /// <returns></returns>
        public DeviceManagerCount GetDeviceManagerCount()
        {
            return mActiveHander.GetDeviceManagerCount();
        }

        public DeviceListEntity GetDeviceListEntity()
        {
            return mActiveHander.GetDeviceListEntity();
        }

        public DeviceEntity GetDeviceEntity()
        {
            return mActiveHander.GetDeviceEntity();
        }

        public object onGetRecordLog()
        {
            return mActiveHander.onGetRecordLog();
        }


        public GetRecordDeviceResult getDevices()
        {
            return mActiveHander.getDevices();
        }


        /// <summary>
        /// Reads and delegates the same way as onPostAction but does not take Lock. Overlap is
        /// limited only by the service's Single concurrency mode.
        /// </summary>
        public ActionResult StartRecord(Stream stream)
        {
            String content = "";
            ActionResult result = new ActionResult();
            try
            {
                result.code = -1;
                result.desc = ErrorCode.未知错误.ToString();

                var clientEndpoint = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                string source = clientEndpoint.Address;

                StreamReader reader = new StreamReader(stream);
                content = reader.ReadToEnd();
                reader.Dispose();

                LogUtil.Debug("request api: deviceManager/start");
                result = mActiveHander.StartRecord(content);
                LogUtil.Debug("RestController StartRecord result=" + result.action);
            }
            catch (Exception e)
            {
                result.desc = e.ToString();
                LogUtil.Error("onPostAction error", e);
            }
            return result;
        }

        public ActionResult StopRecord()
        {
            return mActiveHander.StopRecord();
        }

        /// <summary>
        /// Stops the listener. ServiceControler calls this on service stop when REST mode was
        /// chosen.
        /// </summary>
        public void close()
        {
            mHost.Close();
        }
    }
}
