/*
 * Shows the capture window and runs one recording session. On load it builds the data sender, the
 * record control and the status reporter, then starts capture and reports the result. A 200 ms
 * timer refreshes the labels from the static fields, reports a data timeout once per stall and
 * reports changes of mic ids. exit runs its shutdown only once, whether it is called from the form
 * closing or from thread-pool callbacks, and then closes the form or ends the process.
 */
using com.milefen.dorvatro.util;
using System;
using System.Threading;
using System.Windows.Forms;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// 录音进程主窗口：启动采集，显示时长、音量和麦克风编号，并向录音服务报告状态
    /// </summary>
    public class MainForm : Form
    {
        public static string mVolume = "-";
        public static int[] Volumes = new int[0];
        public static string nMicid = "";
        public static int[] Micids = new int[0];
        public static string mTime = "Not Started";

        private Settings mSettings;
        private AudioDataSend ads;
        private IRecordControl rc;
        private StatusControl sc;
        private Label lblTime = new Label();
        private Label lblVolume = new Label();
        private Label lblMicid = new Label();
        private System.Windows.Forms.Timer uiTimer = new System.Windows.Forms.Timer();
        private bool isTimeoutReported = false;
        private string mLastMicids = "";
        /// <summary>
        /// Holds 0 or 1 and is swapped atomically in exit, so only the first caller does the
        /// shutdown.
        /// </summary>
        private int isExited = 0;

        public MainForm(Settings settings)
        {
            mSettings = settings;
            Text = "dorvatro_audio_record " + settings.mDeviceId;
            Width = 360;
            Height = 140;
            foreach (Label label in new Label[] { lblMicid, lblVolume, lblTime })
            {
                label.Dock = DockStyle.Top;
                Controls.Add(label);
            }
            uiTimer.Interval = 200;
            uiTimer.Tick += uiTimer_Tick;
            Load += MainForm_Load;
            FormClosed += (sender, e) => exit();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                ads = new AudioDataSend(this, mSettings, false);
                // In test mode no client connection is added, so nothing is sent to mDataUrl.
                if (!mSettings.IsTest)
                {
                    ads.addClinetConnect(new StartEvent { url = mSettings.mDataUrl, clientTag = mSettings.mClientTag, aue = mSettings.mAue, audioTag = mSettings.audioTag });
                }
                rc = RecordControlFactory.createRecordControl(mSettings, ads);
                sc = new StatusControl(mSettings.mConfig.port, ads, rc);
                // When the status connection closes, the cue light is turned off.
                sc.onClosed += (s, args) => rc.closeCueLight();
                sc.onProcessCreated();
                int ret = rc.start();
                LogUtil.Info("start record ret=" + ret);
                sc.onStartRecord(ret);
                // The timer starts last because every tick calls rc.onCheckData.
                uiTimer.Start();
            }
            catch (Exception ex)
            {
                LogUtil.Error("start record error", ex);
                // Setup can fail partway, leaving sc or rc null, which exit checks before use.
                exit();
            }
        }

        private void uiTimer_Tick(object sender, EventArgs e)
        {
            lblTime.Text = "时长: " + mTime;
            lblVolume.Text = "音量: " + mVolume;
            lblMicid.Text = "麦克风: " + nMicid;
            if (!rc.onCheckData())
            {
                // The flag clears only when data flows again, so a 5 s stall gives one report
                // rather than 25 at 200 ms per tick.
                if (!isTimeoutReported)
                {
                    isTimeoutReported = true;
                    sc.onDataTimeout();
                }
            }
            else
            {
                isTimeoutReported = false;
            }
            string micids = StringHepler.intArrayToString(Micids, ',');
            // Compares the joined text, so an unchanged set of mic ids is not reported on every
            // tick.
            if (micids != mLastMicids)
            {
                mLastMicids = micids;
                StatusControl.onMicidsChange(micids);
            }
        }

        /// <summary>
        /// 与业务端断开连接（线程池调用）
        /// </summary>
        public void onDisconnected()
        {
            if (sc != null)
            {
                sc.onDisconnected();
            }
        }

        /// <summary>
        /// 停止录音并退出进程，可重复调用（线程池调用）
        /// </summary>
        public void exit()
        {
            if (Interlocked.Exchange(ref isExited, 1) == 1)
            {
                return;
            }
            try
            {
                if (sc != null)
                {
                    // Stop is reported to the service before the capture itself is stopped.
                    sc.onDataStoped();
                }
                if (rc != null)
                {
                    rc.stop();
                    rc.Disose();
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("exit record error", e);
            }
            // Close is posted to the UI thread, and its FormClosed handler calls exit again, which
            // then returns at once. Without a window handle there is nothing to post to, so the
            // process ends directly.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(Close));
            }
            else
            {
                Environment.Exit(0);
            }
        }
    }
}
