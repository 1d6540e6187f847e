using System;
using System.Diagnostics;
using System.IO;

namespace com.milefen.dorvatro.util
{
    public class ProcessHelper
    {
        /// <summary>
        /// Starts the program at path. args is a whole command line that starts with path (the
        /// Windows convention), so only what follows the path is passed as the arguments.
        /// </summary>
        public static void startProcByPath(string path, string args)
        {
            try
            {
                string arguments = args.StartsWith(path) ? args.Substring(path.Length).Trim() : args;
                LogUtil.Debug("startProcByPath " + path + " " + arguments);
                // the path's separators as this system writes them (the caller joins with '\\')
                Process.Start(path.Replace('\\', Path.DirectorySeparatorChar), arguments);
            }
            catch (Exception e)
            {
                LogUtil.Error("startProcByPath " + path + " error", e);
            }
        }
    }
}
