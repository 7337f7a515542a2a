using System;
using System.Collections.Generic;
using System.Threading;

namespace BrilaLix.Common
{
    /// <summary>
    /// Runs queued work one item at a time, in order, on a background thread. Work queued
    /// before Start waits for it; Stop lets the queued work finish, then ends the thread.
    /// </summary>
    public class SerialWorkQueue
    {
        public delegate void Work();

        private readonly Queue<Work> mQueue = new Queue<Work>();
        private Thread mThread;
        private bool mStopping;

        public void Start()
        {
            mThread = new Thread(Run) { IsBackground = true };
            mThread.Start();
        }

        public void Enqueue(Work work)
        {
            lock (mQueue)
            {
                mQueue.Enqueue(work);
                Monitor.Pulse(mQueue);
            }
        }

        public void Stop()
        {
            lock (mQueue)
            {
                mStopping = true;
                Monitor.Pulse(mQueue);
            }
        }

        /// <summary>
        /// Waits until the thread has ended; returns at once when it was never started.
        /// </summary>
        public void Join()
        {
            mThread?.Join();
        }

        private void Run()
        {
            while (true)
            {
                Work work;
                lock (mQueue)
                {
                    while (mQueue.Count == 0 && !mStopping)
                    {
                        Monitor.Wait(mQueue);
                    }
                    if (mQueue.Count == 0)
                    {
                        return;
                    }
                    work = mQueue.Dequeue();
                }
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Logger.Error("Queued work failed: " + ex);
                }
            }
        }
    }
}
