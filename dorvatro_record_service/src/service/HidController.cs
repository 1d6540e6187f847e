using System;
using System.Linq;
using System.Threading;
using com.milefen.dorvatro.util;
using HidLibrary;

namespace com.milefen.dorvatro.service
{
    /// <summary>
    /// Reads the HID device of the microphone array's cue light (vid 0x152a, pid 0x85dc, as the
    /// capture program's record/HidLibrary.cs writes it) on a background thread and keeps a short
    /// status for queryState: "not found", "connected", "connected &lt;last report hex&gt;", or the
    /// read status that ended the reading (the device is looked for again every second).
    /// </summary>
    public class HidController
    {
        private const int VID = 0x152a;
        private const int PID = 0x85dc;
        private volatile string mStatus = "not started";
        private volatile bool mRunning = false;
        private ManualResetEvent mStopEvent = new ManualResetEvent(false);
        private HidDevice mDevice;
        private Thread mThread;

        public void startRead(Settings settings)
        {
            if (mRunning)
            {
                return;
            }
            LogUtil.Debug("HidController startRead device_id=" + settings.mDeviceId);
            mRunning = true;
            mStopEvent.Reset();
            mThread = new Thread(readLoop);
            mThread.IsBackground = true;
            mThread.Start();
        }

        private void readLoop()
        {
            while (mRunning)
            {
                try
                {
                    HidDevice device = HidDevices.Enumerate(VID, PID).FirstOrDefault();
                    if (device == null)
                    {
                        mStatus = "not found";
                    }
                    else
                    {
                        mDevice = device;
                        mStatus = "connected";
                        while (mRunning)
                        {
                            HidDeviceData data = device.Read();
                            if (data.Status != HidDeviceData.ReadStatus.Success)
                            {
                                if (mRunning)
                                {
                                    mStatus = data.Status.ToString();
                                }
                                break;
                            }
                            mStatus = "connected " + BitConverter.ToString(data.Data).Replace("-", "");
                        }
                    }
                }
                catch (Exception e)
                {
                    mStatus = "error " + e.Message;
                    LogUtil.Error("HidController read error", e);
                }
                mStopEvent.WaitOne(1000);
            }
        }

        public void stopRead()
        {
            mRunning = false;
            mStopEvent.Set();
            if (mDevice != null)
            {
                mDevice.CloseDevice();
            }
            mStatus = "stopped";
        }

        public string getStatus()
        {
            return mStatus;
        }
    }
}
