/*
 * Passes audio chunks from producer threads to a single thread-pool consumer through a
 * lock-guarded queue, raising QueueCallBack for each chunk in arrival order. The constructor
 * starts the consumer at once. Dispose clears the running flag and empties the queue, and the loop
 * exits on its next check.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using com.milefen.dorvatro.util;


namespace com.milefen.dorvatro.record.util.buffer
{
    //queue循环处理buffer
    public class QueueBufferHandler : IDisposable
    {
        public event EventHandler<BufferDequeueArgs> QueueCallBack;

        /// <summary>
        /// A plain Queue written by AppendData callers and read by the pool thread, under a lock on itself.
        /// </summary>
        private readonly Queue<AudioBuffer> _queueBuffer;

        private bool _running;
        private int _maxSize;


        public QueueBufferHandler(int maxsize= 45000)
        {
            _maxSize = maxsize;
            _queueBuffer = new Queue<AudioBuffer>(maxsize);
            _running = true;
            ThreadPool.QueueUserWorkItem(new WaitCallback(state => BufferHandle()));
        }

        public int AppendData(int mid, byte[] buffer)
        {
            if (_queueBuffer == null) return -1;
            lock (_queueBuffer)
            {
                // Once maxSize entries are waiting, every pending chunk is discarded before the
                // new one is added, so a stalled consumer loses its whole backlog, not only the
                // oldest item.
                if (_queueBuffer.Count >= _maxSize)
                    _queueBuffer.Clear();
                _queueBuffer.Enqueue(new AudioBuffer(mid, buffer));
            }
            return 0;
        }

        private void BufferHandle()
        {
            while (_running)
            {
                AudioBuffer buffer = null;
                lock (_queueBuffer)
                {
                    if (_queueBuffer.Count > 0) buffer = _queueBuffer.Dequeue();
                }
                // Sleeps 1 ms while the queue is empty rather than keeping a core busy.
                if (buffer == null) { Thread.Sleep(1); continue; }
                // The handler runs outside the lock, so producers are not blocked while it works.
                // The 1 ms pause after each item limits throughput to about a thousand chunks per
                // second at most.
                if (QueueCallBack != null) QueueCallBack(this, new BufferDequeueArgs(buffer));
                Thread.Sleep(1);
            }
        }

        public void Dispose()
        {
            _running = false;
            if (_queueBuffer != null)
            {
                lock (_queueBuffer) _queueBuffer.Clear();
            }
        }
    }

    public class AudioBuffer
    {
        public int Mid { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// Stores the caller's array itself, so the caller must not reuse that array before the
        /// consumer has handled it.
        /// </summary>
        public AudioBuffer(int mid, byte[] data)
        {
            this.Mid = mid;
            this.Data = data;
        }
    }

    public class BufferDequeueArgs : EventArgs
    {
        public BufferDequeueArgs(AudioBuffer audioBuffer)
        {
            AudioBuffer = audioBuffer;
        }

        public AudioBuffer AudioBuffer { get; set; }
    }
}
