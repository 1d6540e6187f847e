using System;

namespace com.milefen.dorvatro.util
{
    class LogUtil
    {
        public static log4net.ILog log = log4net.LogManager.GetLogger("RecordProcLogger");  //用于多进程日志打印

        /// <summary>
        /// debug 调试日志
        /// </summary>
        /// <param name="message"></param>
        public static void Debug(String message)
        {
            log.Debug(message);
        }
        /// <summary>
        /// error 错误日志
        /// </summary>
        /// <param name="message"></param>
        public static void Error(String message, Exception ex)
        {
            log.Error(message, ex);
        }

        public static void Error(String message)
        {
            log.Error(message);
        }

        /// <summary>
        /// info 信息日志
        /// </summary>
        /// <param name="message"></param>
        public static void Info(String message)
        {
            log.Info(message);
        }

        /// <summary>
        /// warn 警告日志
        /// </summary>
        /// <param name="message"></param>

        public static void Warn(String message)
        {
            log.Warn(message);
        }

    }
}
