/*
 * Starts and stops the recording service's parts in a fixed order. It reads the configuration,
 * opens the firewall ports, then builds RecordController and shares it with the UDP listener, one
 * of the socket or REST front ends, the WebSocket front end and an optional device controller. A
 * timer then drives periodic work, and RecordController starts last. onServiceStop closes the same
 * parts, checking for null the ones that may not exist.
 */
using System;
using System.Diagnostics;
using System.Timers;
using System.Windows.Forms;
using com.milefen.dorvatro.util;
using com.milefen.dorvatro.@record.websocket;
using com.milefen.dorvatro.Controller;

namespace com.milefen.dorvatro.service
{
    public class ServiceControler
    {
        /// <summary>
        /// Milliseconds between timer ticks, so periodic work runs every 3 seconds.
        /// </summary>
        private const int TIME_INTERVAL = 3000;

        private RecordController mRecordController;
        private Settings mSettings;
        private System.Timers.Timer mTimer = null;
        private UdpController mUdpController;
        private RestController mRestController;
        private SocketController mSocketController;
        private WebsocketController mWebsocketController;
        private RecordDeviceController mDeviceController;

        /// <summary>
        /// 标记选中索引
        /// </summary>
        public static int DesignatedProcessIndex { get; set; } = 0;

        public void onServiceStart()
        {
            mSettings = Settings.getInstance();

            mSettings.ReadConfig();

            // Rule names come from the port: port 8080 gives "8080 tcp" and "8080 udp". The same
            // number serves HTTP over TCP and feeds UdpController over UDP.
            INetFwManger.NetFwAddPorts(mSettings.mConfig.port + " tcp", mSettings.mConfig.port, "TCP");
            INetFwManger.NetFwAddPorts(mSettings.mConfig.port + " udp", mSettings.mConfig.port, "UDP");

            string version = Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion;
            var pid = Process.GetCurrentProcess().Id;
            LogUtil.Info("启动录音服务 version=" + version + " pid=" + pid);


            mRecordController = new RecordController(mSettings);
            mUdpController = new UdpController(mSettings, mRecordController);


            // The socket and REST front ends both bind the configured port, so only one is created
            // and the other field stays null.
            if (mSettings.mConfig.support_cross_origin)
            {
                LogUtil.Info("======以支持跨域访问方式启动========");
                mSocketController = new SocketController(mRecordController, mSettings.mConfig.port);
            }
            else
            {
                LogUtil.Info("======以不支持跨域访问方式启动========");
                mRestController = new RestController(mRecordController, mSettings.mConfig.port);
            }

            LogUtil.Info("启动ws服务，支持以ws方式调用");
            // The WebSocket front end listens one port higher: 8080 gives 8081.
            mWebsocketController = new WebsocketController(mRecordController, mSettings.mConfig.port + 1);
            
            if(mSettings.mConfig.is_select_server)
            {
                mDeviceController = new RecordDeviceController(mRecordController, mSettings);
            }
            
            // Elapsed runs on thread-pool threads and fires again whether or not the last tick
            // finished. A tick that runs longer than 3 seconds can therefore overlap the next one.
            mTimer = new System.Timers.Timer(TIME_INTERVAL);
            mTimer.Elapsed += new ElapsedEventHandler(onTimedEvent);
            mTimer.Enabled = true;

            mRecordController.onServiceStart();
        }

        public void onServiceStop()
        {

            // One try covers every close, so if one throws, the parts after it stay open and only
            // the error is logged.
            try
            {


                mUdpController.close();
                mRecordController.close();
                if (mRestController != null)
                {
                    mRestController.close();
                }
                if (mSocketController != null)
                {
                    mSocketController.close();
                }
                if(mDeviceController != null)
                {
                    mDeviceController.Dispose();
                }
                mWebsocketController.close();
                // Removing with a new delegate works because delegates compare equal by target and
                // method.
                mTimer.Elapsed -= new ElapsedEventHandler(onTimedEvent);
                mTimer.Dispose();

                LogUtil.Debug("ServiceControler onServiceStop ");

            }
            catch (System.Exception e)
            {
                LogUtil.Error("onServiceStop error", e);
            }
        }

        /// <summary>
        /// Catches so a failing tick is logged. mDeviceController is null when is_select_server is
        /// off.
        /// </summary>
        private void onTimedEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                mRecordController.onTimedEvent();
                if (mDeviceController != null)
                {
                    mDeviceController.onTimedEvent();
                }

            }
            catch (System.Exception ex)
            {
                LogUtil.Error("onTimedEvent error", ex);
            }
        }
    }
}
