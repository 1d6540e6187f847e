/*
 * Delivers audio from the native IMultiplexCore engine as AudioEventArgs on channel 0, mic 1.
 * start registers the callback delegate and starts the engine with the path of a JSON config. Each
 * callback copies the buffer into a managed array that is reused while its length stays the same,
 * and raises AudioBuffReceived with one reused event object. stop clears the recording flag and
 * stops the engine.
 */
using com.milefen.dorvatro.util;
using com.milefen.dorvatro.record.util;
using com.milefen.dorvatro.record.util.multiplex;
using System;
using System.Text;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace com.milefen.dorvatro.record
{
    class MultiplexRecord : ISingleRecordControl
    {
        public event EventHandler<AudioEventArgs> AudioBuffReceived;
        /// <summary>
        /// Held in a field so the delegate stays reachable while the engine can call it.
        /// </summary>
        private IMultiplexCore.CallbackDelegate m_callback;
        private AudioEventArgs mAudioEvent = null;
        private byte[] mData = null;
        /// <summary>
        /// Passed to the engine as bytes in Encoding.Default.
        /// </summary>
        private String m_configPath = @"C://dorvatro_record_websocket//lib//config.json";
        /// <summary>
        /// The settings argument is not stored or read.
        /// </summary>
        public MultiplexRecord(Settings settings)
        {
            LogUtil.Info("MultiplexRecord 3");
        }

        /// <summary>
        /// The marshaller hands over an array of 1280 bytes, and only the first len of them are
        /// copied; a larger len makes Array.Copy throw, and the error is logged.
        /// </summary>
        private void CallBackFunction([MarshalAs(UnmanagedType.LPArray, SizeConst = 1 * 1280)] byte[] buffer, int len)
        {
            if (buffer == null) return;
            try
            {
                if (null == mData || mData.Length != len)
                {
                    mData = new byte[len];
                }
                Array.Copy(buffer, mData, len);
                if (mAudioEvent == null)
                {
                    // The event wraps mData directly; when len changes, mData is reallocated and
                    // the event takes the new array.
                    mAudioEvent = new AudioEventArgs(mData, 0,1);
                }
                else
                {
                    mAudioEvent.mData = mData;
                }
                AudioBuffReceived(this, mAudioEvent);
            }
            catch (Exception ex)
            {
                LogUtil.Error("MultiplexRecordrecordMsg error", ex);
            }
        }

        private Boolean isReordingFlag = false;
        public int start(int sampleRate, int deviceId)
        {
            m_callback = new IMultiplexCore.CallbackDelegate(CallBackFunction);
            IMultiplexCore.registerSingleAudioCallback(m_callback);
            int ret = IMultiplexCore.start(Encoding.Default.GetBytes(m_configPath));
            LogUtil.Info("multiplex mode stare record");
            isReordingFlag = ret == 0;
            // The engine's start result is returned: 0 when it runs.
            return ret;
        }

        public bool isRecording()
        {
            return isReordingFlag;
        }

        public bool onCheckData()
        {
            return true;
        }

        public int stop()
        {
            // The flag is cleared before the engine is asked to stop, whatever stop returns.
            isReordingFlag = false;
            LogUtil.Info("multiplex mode stop record");
            return IMultiplexCore.stop();
        }

        public void Dispose()
        {
        }
    }
}
