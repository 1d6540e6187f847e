/*
 * Captures 16 kHz, 16-bit mono audio through the native AComeAPI library, cuts the variable-size
 * native chunks into fixed 1280-byte frames and raises AudioBuffReceived for each one. The
 * constructor initializes the library and loads the notification addresses. start opens the
 * device, begins capture and launches a device monitor thread, plus a silence filler thread when
 * the record type is "inner"; stop ends capture. The native callback recordMsg and the filler
 * CheckSendTime share last_record_time: when no real frame has been delivered for
 * inner_no_data_timeout milliseconds, the filler sends zero frames instead. The monitor polls the
 * default device id once a second and, on a change, reports it over HTTP and restarts capture.
 */
using com.milefen.dorvatro.record.acome;
using com.milefen.dorvatro.record.record.util;
using com.milefen.dorvatro.util;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace com.milefen.dorvatro.record
{
    public class InnerRecord : ISingleRecordControl
    {
        /// <summary>
        /// Kept in a field of each instance so the delegate handed to native code is not
        /// garbage-collected while its capture is running.
        /// </summary>
        AComeAPI.ACOME_CALLBACK _acomeCallback;
        /// <summary>
        /// Native device handle filled by AComeOpenDevice; Dispose treats Zero as never opened and
        /// skips uninitializing.
        /// </summary>
        private IntPtr oInst;
        private IntPtr pUserData;
        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        /// <summary>
        /// Frame being assembled; its mData is reallocated for every frame, so a subscriber is
        /// never handed an array that the next frame then overwrites.
        /// </summary>
        private AudioEventArgs mAudioEvent;
        /// <summary>
        /// Separate args for silence frames, so a filler frame never touches the frame being
        /// assembled in mAudioEvent.
        /// </summary>
        private AudioEventArgs mAudioEventTmp;
        private int _ret = -1;
        private bool recording = false;
        /// <summary>
        /// Carry bytes followed by the newest native chunk; reallocated only when the size it needs
        /// changes.
        /// </summary>
        byte[] buffer = null;
        /// <summary>
        /// Bytes of buffer taken to complete the current frame.
        /// </summary>
        int leftlength = 0;
        /// <summary>
        /// Carry length: bytes beyond the completed frame, kept in rightbuffer and placed ahead of
        /// the next chunk.
        /// </summary>
        int rightlength = 0;
        byte[] rightbuffer = null;
        /// <summary>
        /// Bytes already written into mAudioEvent.mData, from 0 up to 1280.
        /// </summary>
        int bufferlength = 0;
        /// <summary>
        /// GetTimestamp value (Unix milliseconds) of the last frame handed to a subscriber;
        /// CheckSendTime measures silence from it.
        /// </summary>
        private long last_record_time = 0;
        //录音错误枚举值
        public const int ERROR_START = -1001;
        public const int ERROR_STOP = -1002;
        private static long MAX_TIMEOUT = 50;
        private ApiAddressCfg apiAddressCfg;
        private Settings mSettings;
        /// <summary>
        /// Default device id as decoded in start; the monitor compares each poll against it.
        /// </summary>
        private string mDeviceId = "";
        /// <summary>
        /// Monitor loop flag: start sets it, stop clears it.
        /// </summary>
        private bool isCheckDevice = false;
        private Thread mCheckThread;
        private Thread mMonitorThread;

        public InnerRecord(Settings setting, int channelid = 0,int micid = 1)
        {
            try
            {
                mSettings = setting;

                // The 40 ms floor equals the CheckSendTime poll and one 1280-byte frame, since 16
                // kHz 16-bit mono is 32000 bytes per second and 1280 / 32000 = 0.04 s.
                if (mSettings.mConfig.inner_no_data_timeout < 40)
                {
                    mSettings.mConfig.inner_no_data_timeout = 40;
                }
                
                mAudioEvent = new AudioEventArgs();
                mAudioEvent.mMicId = micid;
                mAudioEvent.mChannelId = channelid;

                mAudioEventTmp = new AudioEventArgs();
                mAudioEventTmp.mMicId = micid;
                mAudioEventTmp.mChannelId = channelid;

                _acomeCallback = new AComeAPI.ACOME_CALLBACK(recordMsg);
                // Module handle passed to the native capture as user data; recordMsg only passes
                // it on.
                pUserData = Marshal.GetHINSTANCE(Assembly.GetExecutingAssembly().GetModules()[0]);
                // Each instance initializes the library here; Dispose makes the matching
                // AComeUninitialize call.
                _ret = AComeAPI.AComeInitialize(null);
                LogUtil.Debug("AComeInitialize ret = " + _ret);

                string reportApiAddressPath = mSettings.mRootPath + "\\reportApiAddressCfg.json";
                string reportApiAddress = FileUtitl.readFile(reportApiAddressPath);
                // A missing or empty file ends the constructor early and leaves apiAddressCfg
                // null, so reportChange later fails inside its own try and only logs.
                if (string.IsNullOrEmpty(reportApiAddress))
                {
                    LogUtil.Warn("未找到reportApiAddressCfg.json文件，无法发送通知！");
                    return;
                }
                apiAddressCfg = JSONObject.Deserialize<ApiAddressCfg>(reportApiAddress);
                if (apiAddressCfg == null)
                {
                    LogUtil.Warn("解析reportApiAddressCfg.json文件失败，请检查格式是否正确！");
                    return;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the object can exist half set up and the
                // caller is not told.
                LogUtil.Error("AComeRecord new", e);
            }
        }

        public int start(int sampleReta = 16000, int deviceId = 0)
        {
            try
            {
                // Cleared before the native call fills it by reference.
                oInst = IntPtr.Zero;
                _ret = AComeAPI.AComeOpenDevice(ref oInst, null);
                LogUtil.Debug("AComeOpenDevice ret = " + _ret);

                // start returns this capture result, not the open result, and recording turns true
                // whatever either call returned.
                _ret = AComeStartCapture();
                recording = true;

                last_record_time = GetTimestamp();

                // The silence filler thread runs only for the "inner" record type, and it stops
                // once recording turns false or a later start launches a new one.
                if (mSettings.mConfig.cur_device.record_type.Equals("inner"))
                {
                    mCheckThread = new Thread(new ThreadStart(CheckSendTime));
                    mCheckThread.Start();
                }

                // The id comes back in a fixed 1024-byte buffer that is decoded whole, trailing
                // zero bytes included; onDeviceIdChange decodes the same way, so the two strings
                // stay equal while the device is unchanged.
                byte[] deviceIdRaw = new byte[1024];
                AComeAPI.AGetDefaultDeviceId(deviceIdRaw);
                mDeviceId = string.Copy(Encoding.Default.GetString(deviceIdRaw));
                LogUtil.Info("init default device id:" + mDeviceId);

                // Every start(), including the one made by restart(), launches a new monitor
                // thread; an older monitor (such as the one that called restart) ends its loop.
                isCheckDevice = true;
                mMonitorThread = new Thread(new ThreadStart(onDeviceIdChange));
                mMonitorThread.Start();
               
                return _ret;
            }
            catch (Exception e)
            {
                LogUtil.Error("AComeRecord start", e);
                // ERROR_START comes back only when an exception escapes; native error codes are
                // passed through as _ret.
                return ERROR_START;
            }
        }

        private int AComeStartCapture()
        {
            try
            {
                // Fixed format of one 16-bit integer channel at 16000 Hz, i.e. 32000 bytes per
                // second, so each 1280-byte frame holds 40 ms.
                AComePcmFormat pcmFormat = new AComePcmFormat();
                pcmFormat.eSampleType = AComeBitFormatType.AComeBitFormatInt;
                pcmFormat.nChannels = 1;
                pcmFormat.wBits = 16;
                pcmFormat.sampleRate = 16000;
                pcmFormat.dwChannelMask = 1;
                pcmFormat.wValidBitsPerSample = 16;
                // The callback comes from the field, so the delegate outlives this call.
                _ret = AComeAPI.AComeStartCapture(oInst, ref pcmFormat, _acomeCallback, pUserData);
                LogUtil.Debug("AComeStartCapture ret = " + _ret);
                return _ret;
            }
            catch (Exception e)
            {
                LogUtil.Error("AComeStartCapture", e);
                return ERROR_START;
            }
        }

        public bool onCheckData()
        {
            // Always reports data as present; this control checks no timestamp.
            return true;
        }

        public int stop()
        {
            // Cleared first, so the monitor loop ends on its next check even if the native stop
            // throws.
            isCheckDevice = false;
            try
            {
                _ret = AComeAPI.AComeStopCapture(oInst);
                // Set only if the native stop returns without throwing; turning false also ends
                // the CheckSendTime loop.
                recording = false;
                LogUtil.Debug("AComeStopCapture ret = " + _ret);
                return _ret;
            }
            catch (Exception e)
            {
                LogUtil.Error("AComeStopCapture", e);
                return ERROR_STOP;
            }
        }


        /// <summary>
        /// Native capture callback: puts the carry in front of the new chunk, fills the 1280-byte
        /// frame, keeps the excess as the next carry and fires the frame once it is full. Example:
        /// into an empty frame a 2000-byte chunk gives one frame and a 720-byte carry; a following
        /// 1000-byte chunk makes 1720 bytes, which gives another frame and a 440-byte carry.
        /// </summary>
        private void recordMsg(IntPtr pUserData, int nMsg, IntPtr szData, int nDataByteLen)
        {
            // A null pointer is ignored; the recursive call below passes the same non-null pointer
            // with length 0.
            if (IntPtr.Zero == szData) return;
            try
            {
                // Sized for carry plus new chunk, e.g. 720 + 1000 = 1720.
                if (buffer == null || (buffer != null && buffer.Length != nDataByteLen + rightlength))
                {
                    buffer = new Byte[nDataByteLen + rightlength];
                }

                if (rightbuffer != null)
                {
                    Array.Copy(rightbuffer, 0, buffer, 0, rightlength);

                }
                if (mAudioEvent.mData == null)
                {
                    mAudioEvent.mData = new byte[1280];
                }
                // New bytes go in right after the carry.
                Marshal.Copy(szData, buffer, rightlength, nDataByteLen);

                // One frame is cut here; a carry of 1280 bytes or more (a chunk longer than a
                // frame) is cut again below, so only less than a frame is held back.
                if (bufferlength + buffer.Length > 1280)
                {
                    // Only enough bytes to reach 1280 are copied; the rest becomes the carry.
                    leftlength = 1280 - bufferlength;
                    rightlength = buffer.Length - leftlength;
                    rightbuffer = new byte[rightlength];
                    Array.Copy(buffer, 0, mAudioEvent.mData, bufferlength, leftlength);
                    bufferlength += leftlength;
                    Array.Copy(buffer, leftlength, rightbuffer, 0, rightlength);
                }
                else
                {
                    // The bytes fit without passing 1280, so all of them are appended and the
                    // carry is cleared; a total of exactly 1280 lands here and completes the frame
                    // with no carry.
                    Array.Copy(buffer, 0, mAudioEvent.mData, bufferlength, buffer.Length);
                    bufferlength += buffer.Length;
                    rightbuffer = null;
                    rightlength = 0;
                }

                if (bufferlength >= 1280)
                {
                    // With no subscriber the frame is dropped and last_record_time is not
                    // refreshed, but the frame is still reset below.
                    if (AudioBuffReceived != null)
                    {
                        if (mSettings.mConfig.is_volume_magnification)
                        {
                            // Amplification changes the frame's bytes in place before subscribers
                            // see them.
                            AudioUtils.IncreaseVolume(mAudioEvent.mData, mSettings.mConfig.volume_magnification_factor);
                        }

                        AudioBuffReceived(this, mAudioEvent);

                        last_record_time = GetTimestamp();
                    }

                    // The next callback allocates a fresh 1280-byte array and leaves the delivered
                    // one to the subscriber.
                    mAudioEvent.mData = null;
                    bufferlength = 0;
                }
                // The zero-length call copies nothing new, so buffer holds only the carry.
                // Example: a 3000-byte chunk into an empty frame fires a frame and leaves 1720
                // bytes; this call cuts a second frame and leaves 440.
                if (rightlength >= 1280) recordMsg(pUserData, nMsg, szData, 0);
            }
            catch (Exception e)
            {
                // Errors are logged here so an exception never reaches native code.
                LogUtil.Error("recordMsg audio callback error!", e);
            }
        }

        /// <summary>
        /// Polls every 40 ms. Filler frames do not update last_record_time, so while no real frame
        /// arrives one zero frame goes out per poll, about 40 ms of silence per 40 ms.
        /// </summary>
        private void CheckSendTime()
        {
            while (recording && mCheckThread == Thread.CurrentThread)
            {
                Thread.Sleep(40);
                var now_record_time = GetTimestamp();
                var timespan = now_record_time - last_record_time;
                if (timespan >= mSettings.mConfig.inner_no_data_timeout)
                {
                    // A new all-zero array each time, because subscribers may still hold earlier
                    // ones.
                    mAudioEventTmp.mData = new byte[1280];
                    if (AudioBuffReceived != null)
                        AudioBuffReceived(this, mAudioEventTmp);
                }
            }
        }

        /// <summary>
        /// Polls once per second until stopped or replaced by a newer monitor.
        /// </summary>
        private void onDeviceIdChange()
        {
            while (isCheckDevice && mMonitorThread == Thread.CurrentThread)
            {
                try{
                    byte[] deviceIdRaw = new byte[1024];
                    AComeAPI.AGetDefaultDeviceId(deviceIdRaw);
                    string curDeviceId = Encoding.Default.GetString(deviceIdRaw);
                    if (mDeviceId != curDeviceId)
                    {
                        // Updated before the report and the restart, and start then reads the id
                        // again.
                        mDeviceId = curDeviceId;
                        // The HTTP report runs on this thread before restart, so its duration
                        // delays the restart.
                        reportChange(curDeviceId);
                        restart();
                    }
                }catch(Exception e)
                {
                    // Errors are logged and polling continues.
                    LogUtil.Error("device exception:" + e.Message);
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Sends a GET to each configured URL to announce the change; the device id is only logged,
        /// not sent.
        /// </summary>
        private void reportChange(string id)
        {
            try
            {
                LogUtil.Info("DefaultDevice change, deviceId:" + id);

                var urlList = apiAddressCfg.inner_deviceChange_address;

                foreach (string url in urlList)
                {
                    string reqUrl = url;
                    // A URL ending in "?" gets "&" and any other gets "?", so "x" becomes
                    // "x?action=deviceChange&code=<enum as int>&desc=<enum name>".
                    if (reqUrl.EndsWith("?"))
                    {
                        reqUrl += "&";
                    }
                    else
                    {
                        reqUrl += "?";
                    }

                    string parm = string.Format("action={0}&code={1}&desc={2}", "deviceChange", (int)ErrorCode.播放设备发生变化, ErrorCode.播放设备发生变化);

                    reqUrl += parm;

                    LogUtil.Info("通知调用端，播放设备发生变化，url=" + reqUrl);

                    var reslut = HttpUtitl.get(reqUrl);
                    for (int i = 3; i > 0; i--)
                    {
                        if (reslut)
                        {
                            LogUtil.Info("播放设备变化，通知成功！");
                            break;
                        }
                        else
                        {
                            LogUtil.Info("播放设备变化，通知失败！");
                            Thread.Sleep(10);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("report deviceId change exception:" + e.Message);
            }
        }

        private void restart()
        {
            try
            {
                // stop and start run with start's default arguments, and a 10 ms pause separates
                // them.
                stop();
                Thread.Sleep(10);
                int ret = start();
                LogUtil.Info("auto restart ret=" + ret);
            }
            catch (Exception e)
            {
                LogUtil.Error("report deviceId change auto restart exception:" + e.Message);
            }
        }





        /// <summary>
        /// Milliseconds since the Unix epoch in UTC; both timing checks subtract two such values.
        /// </summary>
        public static long GetTimestamp()
        {
            //获取时间戳
            TimeSpan ts = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1);
            return (long)ts.TotalMilliseconds;
        }

        public bool isRecording()
        {
            return recording;
        }

        public void Dispose()
        {
            try
            {
                // Only an instance that opened a device uninitializes the library; capture is not
                // stopped here.
                if (oInst == IntPtr.Zero) return;
                AComeAPI.AComeUninitialize();
            }
            catch (Exception e)
            {
                LogUtil.Error("AComeUninitialize error!", e);
            }
        }
    }
}
