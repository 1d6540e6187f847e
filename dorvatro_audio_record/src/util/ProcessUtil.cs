/*
 * Ends every other running process whose executable file name matches this program's, whatever
 * folder it was started from, and starts a program by path when the file exists. closeOtherProcess
 * compares names through getProcPath, which yields an empty string when a process's module cannot
 * be read.
 */
using System;
using System.Diagnostics;

namespace com.milefen.dorvatro.util
{
    class ProcessUtil
    {
        /// <summary>
        /// 结束其它进程(无论路径是否和本程序一样，名称相同就结束其它进程)
        /// </summary>
        public  static void closeOtherProcess()
        {
            // Any exception, including one from Kill on a process that has already exited or
            // cannot be ended, stops the scan silently and leaves the remaining processes
            // unchecked.
            try
            {
                // Reading MainModule of other processes can fail for access or bitness reasons;
                // getProcPath returns empty then, so such processes are skipped.
                string curProcPath = Process.GetCurrentProcess().MainModule.FileName;
                string curProcName = System.IO.Path.GetFileName(curProcPath);
                int curProcId = Process.GetCurrentProcess().Id;

                Process[] proArray = Process.GetProcesses();
                if (proArray == null || proArray.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < proArray.Length; i++)
                {
                    Process process = proArray[i];
                    // Only file names are compared, and == is case-sensitive, so "App.exe" and
                    // "app.exe" are treated as different programs.
                    if (System.IO.Path.GetFileName(getProcPath(process)) == curProcName)
                    {
                        // The id check keeps the current process from killing itself.
                        if (process.Id != curProcId)
                        {
                            LogUtil.log.Debug("check_process kill other:" + process.Id);
                            process.Kill();
                        }
                    }
                }
            }
            catch
            {

            }
        }

        private static string getProcPath(Process process)
        {
            string file = "";
            try
            {
                file = process.MainModule.FileName;
            }
            catch
            {
            }
            return file;
        }

        /// <summary>
        /// 打开进程
        /// </summary>
        /// <param name="fileName"></param>
        public static void StartProc(string fileName)
        {
            try
            {
                // A missing file returns without any log entry, while start failures are logged
                // and not rethrown.
                if (!System.IO.File.Exists(fileName))
                    return;
                Process.Start(fileName);
            }
            catch (Exception ex)
            {
                LogUtil.Error("process " + fileName + " start error", ex);
            }
        }
    }
}
