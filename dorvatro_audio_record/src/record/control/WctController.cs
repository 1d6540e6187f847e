using com.milefen.dorvatro.record.util.wct;
using com.milefen.dorvatro.util;
using System;
using System.Threading;

namespace com.milefen.dorvatro.record.control
{
    /// <summary>
    /// Feeds each channel to the WCT engine through its own ThreadWorker thread and hands on the
    /// engine's output as 1280-byte frames, with mChannelId the engine's stream index.
    /// </summary>
    public class WctController
    {
        public event EventHandler<AudioEventArgs> onAudioDataCallBack;
        public bool mInited = false;

        private CTEngine mEngine = new CTEngine();
        private ThreadWorker[] mWorkers;
        private WctResultDataManager mResultDataManager;
        // All workers share one engine instance, so engine calls are made one at a time.
        private object mEngineLock = new object();

        public WctController(int channelNum)
        {
            long ins = mEngine.createIns(AppDomain.CurrentDomain.BaseDirectory);
            if (ins == 0)
            {
                LogUtil.Error("wct engine create ins failed");
                return;
            }
            mResultDataManager = new WctResultDataManager(channelNum);
            mWorkers = new ThreadWorker[channelNum];
            for (int i = 0; i < channelNum; i++)
            {
                mWorkers[i] = new ThreadWorker(ins, i, channelNum);
                mWorkers[i].onWctCallBack += worker_onWctCallBack;
                new Thread(run) { IsBackground = true }.Start(mWorkers[i]);
            }
            mInited = true;
        }

        /// <summary>
        /// Queues a copy of the frame for its channel's worker; producers reuse their buffers.
        /// </summary>
        public void toWct(AudioEventArgs e)
        {
            if (!mInited) return;
            ThreadWorker worker = mWorkers[e.mChannelId];
            lock (worker.mQueue)
            {
                worker.mQueue.Enqueue(new AudioEventArgs((byte[])e.mData.Clone(), e.mChannelId, e.mMicId));
                Monitor.Pulse(worker.mQueue);
            }
        }

        private void run(object param)
        {
            ThreadWorker worker = (ThreadWorker)param;
            while (true)
            {
                AudioEventArgs data;
                lock (worker.mQueue)
                {
                    while (worker.mQueue.Count == 0) Monitor.Wait(worker.mQueue);
                    data = worker.mQueue.Dequeue();
                }
                try
                {
                    lock (mEngineLock)
                    {
                        worker.writeData(data);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Error("wct worker error", ex);
                }
            }
        }

        private void worker_onWctCallBack(object sender, AudioEventArgs e)
        {
            mResultDataManager.appendData(e.mChannelId, e.mData, e.mData.Length);
            AudioEventArgs frame;
            while (mResultDataManager.getAudioEventArgs(e.mChannelId, out frame))
            {
                frame.mDataLength = frame.mData.Length;
                onAudioDataCallBack?.Invoke(this, frame);
            }
        }
    }
}
