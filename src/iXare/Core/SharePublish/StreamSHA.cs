/*
 * Computes a ShareEntity's whole-file hash and per-piece hashes. CalculateHash is the synchronous,
 * static path. Constructing an instance starts a background thread that runs the same method.
 * CalculateHash passes the file stream and PieceLength to Hash.CalculateHash, which fills a
 * segment list, and stores both results with ShareEntity.UpdateSHA. When sequenceProcess is set,
 * one static Mutex shared by all instances makes those threads hash one file at a time. An
 * optional IHashCompleteNotify is told when the work ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Dalrarel.Tools;
using Dalrarel.iXare.Tools;
using System.Threading;

namespace Dalrarel.iXare.Core.SharePublish
{
    class StreamSHA : GeneralThread
    {
        IHashCompleteNotify hashCompleted;
        ShareEntity shareEntity;
        bool sequenceProcess;
        static Mutex processMutex = new Mutex();

        internal StreamSHA(ShareEntity shareEntity, bool sequenceProcess)
            : this(shareEntity, sequenceProcess, null)
        {
        }

        internal StreamSHA(ShareEntity se, bool sp, IHashCompleteNotify hcn)
            : base(false)
        {
            this.shareEntity = se;
            this.sequenceProcess = sp;
            this.hashCompleted = hcn;
            // The thread is started from the constructor, so every field it reads must already be
            // assigned above.
            StartThread();
        }

        protected override void OnBeforeThreadStart(ref bool runAsBackgroundThread)
        {
            runAsBackgroundThread = true;
        }

        protected override void OnThreadRunning()
        {
            // WaitOne and ReleaseMutex both run on this worker thread, as a Mutex requires; other
            // sequenced threads block here until the current hash ends.
            if (sequenceProcess) processMutex.WaitOne();
            try
            {
                CalculateHash(shareEntity);
            }
            catch (Exception err)
            {
                // Errors such as an unreadable file are logged, not rethrown, and the finally
                // block still releases the mutex and notifies.
                IXareLog.Log(Module.System, LogType.Error, err);
            }
            finally
            {
                threadRunning = false;
                if (sequenceProcess) processMutex.ReleaseMutex();
                // The callback runs even when hashing failed, so FileHash may be unset or stale at
                // that point.
                if (hashCompleted != null) hashCompleted.HashCompleted(shareEntity);
            }
        }

        internal static void CalculateHash(ShareEntity se)
        {
            List<string> segments = new List<string>();
            // The stream is closed once hashing ends; errors from opening or reading propagate to
            // the caller.
            using (FileStream fs = se.EntityInfo.OpenRead())
            {
                string hash = Dalrarel.iXare.Tools.Hash.CalculateHash(fs, se.PieceLength, segments);
                IXareLog.Log(Module.System, LogType.Hint, string.Format("FileHash({0}):{1}", se.EntityInfo.FullName, hash));
                se.UpdateSHA(hash, segments.ToArray());
            }
        }
    }
}
