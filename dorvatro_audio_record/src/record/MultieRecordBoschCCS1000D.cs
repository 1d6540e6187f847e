/*
 * Records one audio stream through SimpleRecord and stamps each buffer with the seat number of the
 * active speaker, which it learns by polling the conference controller over HTTP. init reads
 * credentials from boschCfg.json under the root path. If they parse, it logs in and starts a
 * one-second timer. Each tick logs in again for a fresh sid, asks for the speaker list and takes
 * the first entry. cur_micid is shared between the timer thread and the audio callback, and a
 * change of speaker raises MicidsChanged. Dispose stops the timer before logging out.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Timers;
using com.milefen.dorvatro.util;
using HidLibrary;
using RestSharp;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// 博世CCS 1000D会议系统
    /// </summary>
    public class MultieRecordBoschCCS1000D : IMultiRecordControl, IDisposable
    {
        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        public event EventHandler<MicidsChangeArgs> MicidsChanged;

        /// <summary>
        /// One slot per configured channel, but only slot 0 is ever set; the same array is passed
        /// with every MicidsChanged event.
        /// </summary>
        private int[] nMicids;
        private Settings mSettings;
        private ISingleRecordControl simpleRecord;
        private bool mIsRecording = false;
        /// <summary>
        /// Seat number stamped into outgoing audio. It is 0 until the first speaker is read, and it
        /// is kept when the list is empty or unreadable.
        /// </summary>
        private int cur_micid = 0;
        private int last_micid = 0;
        private String cfg_file = "boschCfg.json";
        private String sid = "";

        private System.Timers.Timer mTimer = null;
        private User user = null;


        /// <summary>
        /// Polling begins here in the constructor, before start, so a speaker id can already be
        /// known when audio starts to flow.
        /// </summary>
        public MultieRecordBoschCCS1000D(Settings settings)
        {
            this.mSettings = settings;
            this.nMicids = new int[mSettings.mConfig.cur_device.channel_number];

            this.simpleRecord = new SimpleRecord(this.mSettings);
            this.simpleRecord.AudioBuffReceived += new EventHandler<AudioEventArgs>(this.onAudioBuffReceived);

            init();
        }

        public void init()
        {
            // The config path joins mRootPath with a backslash. A missing or empty file only logs
            // and leaves polling off, so every buffer keeps mic id 0.
            String filePath = mSettings.mRootPath + "\\" + cfg_file;

            String content = FileUtitl.readFile(filePath);
            if (string.IsNullOrEmpty(content))
            {
                LogUtil.Debug("boschCfg.json content is null !");
            }
            else
            {
                user = JSONObject.Deserialize<User>(content);
                if (user == null)
                {
                    LogUtil.Error("read boschCfg.json content error !", null);
                }
                else
                {
                    // Polling starts even if the first login fails: every tick logs in again, so a
                    // controller that is unreachable at first is picked up once it answers.
                    login(user);
                    mTimer = new System.Timers.Timer();
                    mTimer.Interval = 1000;
                    mTimer.Elapsed += new ElapsedEventHandler(mTimer_Elapsed);
                    mTimer.Start();
                }
            }
        }

        private bool login(User user)
        {

            // Clearing sid first means a failed attempt leaves no earlier session in use. Posts
            // username, password and override true as JSON, and returns true only when a sid came
            // back; network or parse errors are logged and give false.
            sid = "";
            String url = String.Format("http://{0}/api/login", mSettings.mConfig.cur_device.conference_host_ip);
            String content = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { @override = true, username = user.username, password = user.password });

            LogUtil.Debug("bosch CSS 1000D login url :" + url);

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json;charset=" + Encoding.UTF8.WebName;

                byte[] bs = Encoding.UTF8.GetBytes(content);
                httpWebRequest.ContentLength = bs.Length;
                Stream stream = httpWebRequest.GetRequestStream();
                stream.Write(bs, 0, bs.Length);
                stream.Close();


                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();



                if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    Stream result = httpWebResponse.GetResponseStream();
                    StreamReader reader = new StreamReader(result, Encoding.UTF8);
                    string line;
                    string strResult = "";
                    // The body is read line by line and rejoined with CRLF; it is deserialized
                    // only if it contains a quoted sid key.
                    while ((line = reader.ReadLine()) != null)
                    {
                        strResult += line + "\r\n";
                    }

                    if (strResult.Contains("\"sid\""))
                    {
                        LogResult logResult = JSONObject.Deserialize<LogResult>(strResult);
                        if (logResult != null)
                        {
                            sid = logResult.sid;
                        }
                    }
                }
                else
                {
                    LogUtil.Error("bosch ccs 1000D login fail !", new Exception());
                }
                httpWebResponse.Close();
            }
            catch (Exception e)
            {
                LogUtil.Error(e.Message, e);
            }

            if (String.IsNullOrEmpty(sid))
                return false;
            else
                return true;

        }

        /// <summary>
        /// Runs on a timer pool thread every second, and a failed login skips the tick. The speaker
        /// request has a 5-second timeout and sends sid both as a header and as a cookie.
        /// </summary>
        void mTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (user == null)
            {
                LogUtil.Error("read boschCfg.json content error !", null);
            }
            else
            {
                bool result = login(user);
                if (!result)
                {
                    return;
                }
                String url = String.Format("http://{0}/api/speakers", mSettings.mConfig.cur_device.conference_host_ip);

                try
                {
                    RestClient client = new RestClient(url);
                    RestRequest request = new RestRequest(Method.GET);  //method, post,get,put,delete,head.
                    request.AddHeader("sid", sid);
                    request.AddCookie("sid", sid);
                    request.Timeout = 5000;

                    IRestResponse restResponse = client.Execute(request);
                    if (restResponse.StatusCode == HttpStatusCode.OK)
                    {
                        var speakers = JSONObject.Deserialize<System.Collections.Generic.List<Speaker>>(restResponse.Content);
                        if (speakers != null && speakers.Count > 0)
                        {
                            // Only the first speaker counts; with two listed, the second is
                            // ignored. seatName must parse as an integer, as "12" gives 12;
                            // otherwise the tick ends with the id unchanged.
                            Speaker speaker = speakers[0];
                            String micId = speaker.seatName;
                            int speakerMicId = 0;
                            bool pResult = int.TryParse(micId, out speakerMicId);
                            if (!pResult)
                            {
                                LogUtil.Error("speaker seatName is not number ! " + micId, new Exception());
                                return;
                            }
                            // The event fires only when the seat differs from the current one, so
                            // repeated polls of the same speaker raise nothing.
                            if (cur_micid != speakerMicId)
                            {
                                nMicids[0] = speakerMicId;
                                if (MicidsChanged != null)
                                {
                                    MicidsChanged(this, new MicidsChangeArgs(nMicids));

                                }
                            }
                            last_micid = cur_micid;
                            cur_micid = speakerMicId;

                            LogUtil.Debug("get CCS 1000D current speaker id=" + speakerMicId);


                        }

                    }
                }
                catch (Exception ee)
                {
                    LogUtil.Error("get current speakers error!", ee);
                }
            }
        }

        private void logout()
        {
            // Skipped when there is no session; errors are logged, not thrown.
            if (String.IsNullOrEmpty(sid))
                return;
            String url = String.Format("http://{0}/api/logout", mSettings.mConfig.cur_device.conference_host_ip);

            try
            {
                RestClient client = new RestClient(url);

                RestRequest request = new RestRequest(Method.POST);  //method, post,get,put,delete,head.
                request.AddHeader("sid", sid);
                request.AddCookie("sid", sid);
                request.Timeout = 5000;

                IRestResponse restResponse = client.Execute(request);

                if (restResponse.StatusCode == HttpStatusCode.OK)
                {
                    LogUtil.Debug("退出成功！");

                }

            }
            catch (Exception ee)
            {
                LogUtil.Error("logout error !", ee);
            }
        }

        public bool isRecording() {
            return mIsRecording;
        }

        /// <param name="num"> 麦克风阵列声道数</param>
        /// <param name="drivername">录音名称</param>
        public int start(int num, string drivername)
        {

            // num and drivername are not used. The recorder starts at the configured sample rate,
            // and a nonzero result resets the recording flag.
            mIsRecording = true;
            int result = simpleRecord.start(mSettings.mConfig.cur_device.sample_rate, 0);
            if (result != 0)
            {
                mIsRecording = false;
            }
            return result;
        }

        void onAudioBuffReceived(object sender, AudioEventArgs e)
        {
            if (AudioBuffReceived != null)
            {
                // Writes the current seat into the event args in place and re-raises them with
                // this object as sender, whatever mIsRecording holds.
                e.mMicId = cur_micid;
                AudioBuffReceived(this, e);

            }
        }

        public int stop()
        {
            mIsRecording = false;
            return simpleRecord.stop();
        }


        public bool onCheckData()
        {

            // Always reports the data as valid.
            return true;
        }

        public void query(string code)
        {
        }

        public void setVolume(int volume) { }

        public void closeCueLight() { }

        public void Dispose()
        {
            // The poll timer is stopped first, so no later tick logs in again after the logout.
            if (mTimer != null)
                mTimer.Dispose();
            logout();
        }

    }

    /// <summary>
    /// Login reply; sid is the session token that the speakers and logout requests send.
    /// </summary>
    public class LogResult
    {
        public int id;
        public String sid;
    }


    /// <summary>
    /// Credentials as read from boschCfg.json.
    /// </summary>
    public class User
    {
        public String username;
        public String password;
    }

    /// <summary>
    /// One entry of the speakers list; only seatName is read.
    /// </summary>
    public class Speaker : JSONObject
    {
        public String name;
        public Boolean prio;
        public String seatName;
        public Boolean micOn;
        public int id;
        public int participantId;
    }

}
