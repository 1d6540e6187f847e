using System;
using System.IO;

namespace com.milefen.dorvatro.util
{
    public class FileCleanerUtility
    {
        /// <summary>
        /// Deletes the files under dir (and its sub-folders) last written more than days days ago.
        /// Runs on a pool thread: every error is caught and logged.
        /// </summary>
        public static void CleanOldFiles(string dir, int days)
        {
            try
            {
                if (String.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    LogUtil.Info("CleanOldFiles: no folder " + dir);
                    return;
                }
                DateTime limit = DateTime.Now.AddDays(-days);
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        if (File.GetLastWriteTime(file) < limit)
                        {
                            File.Delete(file);
                            LogUtil.Info("CleanOldFiles delete " + file);
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.Error("CleanOldFiles delete " + file + " error", e);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("CleanOldFiles error", e);
            }
        }
    }
}
