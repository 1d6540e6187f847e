/*
 * Funnels the service's logging into the log4net logger named RecordServiceLogger: Debug, Error
 * and Info pass an exception along only when one is given, and Warn takes just a message. A
 * separate private path writes timestamped lines straight to a file under mPath. It creates the
 * folder and file on first use and renames the file to a dated backup once it grows past MAX_SIZE.
 * That path caches the file's FileInfo and full name in static fields on its first write, so
 * setLogPath only changes the live file name if it is called before then.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace com.milefen.dorvatro.util
{
    class LogUtil
    {
        private const String LOG_FILE = "dorvatro_record_service.log";
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes. debug compares the file length with this after each
        /// write, so rotation happens after the line that crosses the limit.
        /// </summary>
        private const long MAX_SIZE = 10 * 1024 * 1024;

        /// <summary>
        /// Joined to file names by plain concatenation, so it must end in a separator; the default
        /// puts the log file directly in C:\.
        /// </summary>
        private static String mPath = "C:\\";
        
        private static FileInfo mLogFileInfo = null;
        private static String mLogPathName = null;

        // 使用log4net记录日志
        public static log4net.ILog log = log4net.LogManager.GetLogger("RecordServiceLogger");

        public static void Debug(object message, Exception ex = null)
        {
            // A null exception selects the one-argument log4net overload.
            if (ex == null)
            {
                log.Debug(message);
            }
            else
            {
                log.Debug(message, ex);
            }
        }

        public static void Error(object message, Exception ex = null)
        {
            if (ex == null)
            {
                log.Error(message);
            }
            else
            {
                log.Error(message, ex);
            }
        }

        public static void Info(object message, Exception ex = null)
        {
            if (ex == null)
            {
                log.Info(message);
            }
            else
            {
                log.Info(message, ex);
            }
        }
       

        public static void Warn(object message)
        {
            log.Warn(message);
        }

        private static void setLogPath(String path)
        {
            mPath = path;
        }

        private static void debug(String message)
        {
            FileStream ostream = null;
            long size = 0;
            try
            {
                // The file is opened for writing and the stream moved to its end, so each call
                // appends. The three separate try blocks let a failed write still close the
                // stream, and a failed close still run the size check.
                if (ostream == null)
                {
                    ostream = initLogFileInfo().OpenWrite();
                    ostream.Seek(0, SeekOrigin.End);
                }
                String logMessage = getDate() + " " + DateTime.Now.ToLongTimeString() + " " + message + "\r\n";
                byte[] bMessage = System.Text.Encoding.Default.GetBytes(logMessage);

                ostream.Write(bMessage, 0, bMessage.Length);

                ostream.Flush();

                size = ostream.Length;

                Console.Out.WriteLine(message);

            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e);
            }
            try
            {
                if (ostream != null)
                {
                    ostream.Close();
                    ostream = null;
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e);
            }

            try
            {

                if (size > MAX_SIZE)
                {
                    moveToBackup();
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e);
            }
        }

        private static FileInfo initLogFileInfo()
        {
            if (mLogFileInfo == null)
            {
                mLogPathName = mPath + LOG_FILE;
                if (!Directory.Exists(mPath))
                {
                    Directory.CreateDirectory(mPath);
                }
                mLogFileInfo = new FileInfo(mLogPathName);
            }
            // When the file is missing, for example after moveToBackup renamed it, an empty one is
            // created and a fresh FileInfo is taken.
            if (!mLogFileInfo.Exists)
            {
                File.Create(mLogPathName).Close();
                mLogFileInfo = new FileInfo(mLogPathName);
            }
            return mLogFileInfo;
        }

        private static void moveToBackup()
        {
            String backupFilePath = mPath + getDate() + "_dorvatro_record_service.log";
            // File.Move throws when that day's backup name is already taken. debug catches the
            // exception and prints it, and the live file keeps growing.
            File.Move(mLogPathName, backupFilePath);
        }

        public static String getDateTime()
        {
            return getDate() + " " + DateTime.Now.ToLongTimeString();
        }

        public static String getDate()
        {
            // Month and day are not zero-padded, so month 3, day 5 gives year-3-5.
            return DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day;
        }

    }
}
