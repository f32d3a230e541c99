/*
 * Base for classes that own one worker thread. StartThread asks the subclass whether the thread is
 * a background thread, sets threadRunning, then on the new thread calls OnThreadStart and, unless
 * cancelled, OnThreadRunning. Stopping only clears threadRunning; nothing waits for or interrupts
 * the thread.
 */
using System;
using System.Threading;

namespace Dalrarel.Tools
{
    /// <summary>
    /// 拥有一个工作线程的基类
    /// </summary>
    abstract class GeneralThread : IDisposable
    {
        /// <summary>
        /// Set before the thread is created, so the thread body sees true from its first check.
        /// </summary>
        protected bool threadRunning;

        /// <summary>
        /// 构造后立即启动线程
        /// </summary>
        protected GeneralThread()
            : this(true)
        {
        }

        /// <summary>
        /// startNow为false时，由子类调用StartThread启动线程
        /// </summary>
        protected GeneralThread(bool startNow)
        {
            if (startNow)
            {
                // When started here, StartThread runs inside the base constructor. The overridden
                // hooks then run before the subclass constructor body has assigned its fields.
                StartThread();
            }
        }

        protected void StartThread()
        {
            // Defaults to a foreground thread, which keeps the process alive until OnThreadRunning
            // returns.
            bool runAsBackgroundThread = false;
            OnBeforeThreadStart(ref runAsBackgroundThread);
            threadRunning = true;

            new Thread(() =>
            {
                bool cancel = false;
                OnThreadStart(ref cancel);
                if (!cancel)
                {
                    OnThreadRunning();
                }
            }) { IsBackground = runAsBackgroundThread }.Start();
        }

        protected void StopThread()
        {
            // Does not join or wake the thread.
            threadRunning = false;
        }

        protected virtual void OnBeforeThreadStart(ref bool runAsBackgroundThread)
        {
        }

        protected virtual void OnThreadStart(ref bool cancel)
        {
        }

        /// <summary>
        /// 线程主体
        /// </summary>
        protected abstract void OnThreadRunning();

        public virtual void Dispose()
        {
            StopThread();
        }
    }
}
