using System;
using Common.CommonUtil;
using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.service
{
    /// <summary>
    /// Client of the device-management server at config server_url (is_select_server): on the
    /// service's 3 s timer it registers this recorder (RecordController.GetDeviceList()) until the
    /// server accepts it, then sends a heartbeat with the record status (ReportEvent). The
    /// server's replies go to RecordController.onAction ("register" / "report" cases).
    /// The paths are not given anywhere in this code; they are kept plain here:
    /// POST {server_url}/register and POST {server_url}/report, JSON bodies.
    /// </summary>
    public class RecordDeviceController : IDisposable
    {
        private RecordController mRecordController;
        private Settings mSettings;
        private bool mRegistered = false;
        private bool mDisposed = false;

        public RecordDeviceController(RecordController recordController, Settings settings)
        {
            mRecordController = recordController;
            mSettings = settings;
        }

        public void onTimedEvent()
        {
            if (mDisposed || String.IsNullOrEmpty(mSettings.mConfig.server_url))
            {
                return;
            }
            if (!mRegistered)
            {
                string reply = post("/register", mRecordController.GetDeviceList());
                ActionResult result = JSONObject.Deserialize<ActionResult>(reply);
                mRegistered = result != null && result.code == 0;
            }
            else
            {
                ReportEvent report = new ReportEvent();
                report.status = mRecordController.mStatus;
                post("/report", report);
            }
        }

        private string post(string path, object body)
        {
            string reply = "";
            try
            {
                reply = HttpHelper.ExecutePostRequest(mSettings.mConfig.server_url + path, body, null);
                LogUtil.Debug("RecordDeviceController " + path + " reply: " + reply);
                if (!String.IsNullOrEmpty(reply))
                {
                    mRecordController.onAction(mSettings.mConfig.server_url, reply);
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("RecordDeviceController " + path + " error", e);
            }
            return reply;
        }

        public void Dispose()
        {
            mDisposed = true;
        }
    }
}
