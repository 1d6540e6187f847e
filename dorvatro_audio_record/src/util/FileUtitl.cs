/*
 * Reads and writes whole text files, logging failures instead of throwing.
 */
using System;
using System.IO;

namespace com.milefen.dorvatro.util
{
    public class FileUtitl
    {
        /// <summary>
        /// Returns null both when the file is absent and when reading fails, so callers cannot tell
        /// the two cases apart. An existing empty file gives an empty string.
        /// </summary>
        public static string readFile(string fileName)
        {
            string text = null;
            try
            {
                if (File.Exists(fileName))
                {
                    text = File.ReadAllText(fileName);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("read file exception !", ex);
            }
            return text;
        }
        /// <summary>
        /// 保存配置文件到配置文件中
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static bool saveFile(string content, string fileName)
        {

            try
            {
                // File.Delete does not throw for a missing file, so the first save to a new path
                // still reaches the write.
                File.Delete(fileName);
                File.WriteAllText(fileName, content);
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Error("saveRemoteConfig error", ex);
            }
            return false;
        }
    }
}
