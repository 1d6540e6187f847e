/*
 * Entry point of the capture process. It sets up log4net, checks the command-line arguments
 * through Settings, and runs MainForm until the form closes. It then exits the process.
 */
using com.milefen.dorvatro.record;
using com.milefen.dorvatro.util;
using System;
using System.Windows.Forms;

namespace com.milefen.dorvatro
{
    static class Program
    {
        /// <summary>
        /// dorvatro_audio_record.exe form_type is_test websocket data_url device_id client_tag aue device_indexs audio_tag is_send_audio is_save is_append save_max_duration
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            log4net.GlobalContext.Properties["LogDir"] = AppDomain.CurrentDomain.BaseDirectory;
            log4net.Config.XmlConfigurator.Configure();
            Settings settings = Settings.getInstance();
            if (settings.mConfig == null || !settings.checkArgs(args))
            {
                LogUtil.Error("录音进程参数错误，退出！");
                return;
            }
            // Only "true", in any case, turns on test mode, and MainForm then adds no client
            // connection.
            settings.IsTest = "true".Equals(args[1], StringComparison.OrdinalIgnoreCase);
            Application.EnableVisualStyles();
            Application.Run(new MainForm(settings));
            //结束所有采集线程
            Environment.Exit(0);
        }
    }
}
