/*
 * Feeds every file in an input folder through a WctController as separate channels and writes each
 * channel's results to a WavStream of the same name in an output folder. Once the controller
 * reports mInited, each pass reads 1280 bytes from every file at a shared offset. It sends each
 * chunk with the file's index as the channel and the pass number as the id, then moves the offset
 * on. Results arrive through the static callback, which picks the output stream by channel id, so
 * channel ids coming back from the controller must match a file index.
 */
using com.milefen.dorvatro.record.control;
using com.milefen.dorvatro.util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace com.milefen.dorvatro.record.util.wct
{
    public class WctTest
    {
        private static List<com.milefen.dorvatro.wctEngine.CTEngineWorker> workers = new List<com.milefen.dorvatro.wctEngine.CTEngineWorker>();
        private static WavStream[] saves = null;
        private static int[] outLens = null;
        private static int buffer_size = 1280;
        private static int nAlreadyWriteBytes = 0;

        public void test()
        {
            DirectoryInfo dirinfo = new DirectoryInfo("D:\\test\\wct\\in");
            FileInfo[] files = dirinfo.GetFiles();
            int nCount = files.Length;

            string mPath = Process.GetCurrentProcess().MainModule.FileName;
            string curDir = new FileInfo(mPath).Directory.ToString();

            WctController mWctController = new WctController(nCount);
            mWctController.onAudioDataCallBack += mWctController_mAudioDataCallBack;

            saves = new WavStream[nCount + 1];
            outLens = new int[nCount];
            for (int i = 0; i < nCount; i++)
            {
                saves[i] = new WavStream(string.Format("D:\\test\\wct\\out\\{0}", files[i].Name), true);
            }

            bool bRun = true;
            long msgId = 0;
            bool finishAll = false;
            while (bRun)
            {
                if (mWctController.mInited)
                {
                    Thread.Sleep(1);
                    finishAll = true;
                    for (var i = 0; i < nCount; i++)
                    {
                        // One shared offset is used for all files; a file that is too short is
                        // skipped, and the offset advances until every file is done.
                        if ((nAlreadyWriteBytes) >= files[i].Length)
                        {
                            continue;
                        }
                        finishAll = false;

                        byte[] readData = ReadData(files[i].FullName, nAlreadyWriteBytes, buffer_size);
                        AudioEventArgs audioEvent = new AudioEventArgs();
                        audioEvent.mData = readData;
                        audioEvent.mChannelId = i;
                        audioEvent.id = msgId;
                        // A null array means ReadData failed for that file. The chunk is skipped,
                        // but the offset still advances for the next pass.
                        if (audioEvent.mData == null)
                        {
                            continue;
                        }
                        else
                            mWctController.toWct(audioEvent);
                       
                    }
                    if (!finishAll)
                    {
                        nAlreadyWriteBytes += buffer_size;
                        msgId ++;
                        Console.WriteLine(" time: " + (nAlreadyWriteBytes / 32) + " id =" + msgId);
                    }
                }
            }

            System.Console.Write("end");
        }

        private static void mWctController_mAudioDataCallBack(object sender, AudioEventArgs e)
        {
            // The channel id picks the output stream, and only mDataLength bytes of mData are
            // written.
            saves[e.mChannelId].Write(e.mData, e.mDataLength);
        }

        public static byte[] ReadData(string filename, long offsetpost, int size)
        {
            try
            {
                // Opens the file again on each call. The returned array is always size bytes long,
                // and when fewer bytes remain its tail stays zero, so the last chunk of a file is
                // padded with zeros.
                FileStream fs = new FileStream(filename, FileMode.Open);
                byte[] data = new byte[size];
                fs.Position = offsetpost; //设置fs的起始位置为offsetpost
                fs.Read(data, 0, size);
                fs.Close();
                return data;
            }
            catch (Exception)
            {
            }
            // Any failure, such as a missing or locked file, yields null.
            return null;
        }
    }
}
