/*
 * Opens a file for writing, creating its folder if needed, and adds raw byte blocks to it,
 * flushing after every block. Bytes are stored exactly as given, so any header must be part of
 * what the caller writes. Dispose closes the writer and then the file.
 */
using System;
using System.IO;
using NAudio.Wave;
using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.util
{
    class WavStream : IDisposable
    {
        private FileStream fs;
        private BinaryWriter bw;
        public string fileName { get; private set; }
        /// <summary>
        /// https://stackoverflow.com/questions/8754111/how-to-read-the-data-of-a-wav-file-into-a-byte-array
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="isAppend"></param>
        public WavStream(string fileName, bool isAppend)
        {
            this.fileName= fileName;
            // Path.GetDirectoryName is empty for a bare file name, which needs no folder.
            if (Path.GetDirectoryName(this.fileName) != "" && !Directory.Exists(Path.GetDirectoryName(this.fileName))) Directory.CreateDirectory(Path.GetDirectoryName(this.fileName));
            // Append keeps existing content, while Create truncates an existing file. Errors
            // opening the file are thrown to the caller.
            if (isAppend)
            {
                fs = File.Open(fileName, FileMode.Append);
            }
            else
            {
                fs = File.Open(fileName, FileMode.Create);
            }
            bw = new BinaryWriter(fs);
        }

        public void Write(byte[] buffer, int count)
        {
            try
            {
                bw.Write(buffer, 0, count);
                // Flushing both the writer and the stream after each block pushes the data out of
                // .NET buffers immediately, at the cost of one flush per call.
                bw.Flush();
                fs.Flush();
            }
            catch (Exception e)
            {
                // Write errors are logged and not rethrown, so the caller cannot tell that a block
                // was lost.
                LogUtil.log.Error("write buffer error", e);
            }
        }

        public void Dispose()
        {
            //Close and clear the object
            bw.Dispose();
            fs.Dispose();
        }
    }
}
