/*
 * Enforces the maximum scan time on a background thread and stops all scanning threads once the
 * scan ends, is interrupted or runs out of time. Start stores the scanning manager and stop event
 * and starts the thread. The thread waits on the internal event, the external event when there is
 * one, and the configured timeout, records which fired in ExitStatus, and then calls
 * StopAllScanningThreads. StopTimeLimiter signals the internal event and waits up to ten seconds
 * for the thread; Dispose closes that event, so it belongs after StopTimeLimiter.
 */
using System;
using System.Linq;
using System.Threading;
using lanberex.Logging;
using lanberex.MailServers.Constants;

namespace lanberex.MailServers.OnDemand
{
    internal class TimeLimit : WatchForParent, IDisposable
    {
        /// <summary>
        /// Starts the time limiter.
        /// </summary>
        public void Start(ScanningManager scanningManager_, EventWaitHandle externalStopEvent)
        {
            try
            {
                this.scanningManager = scanningManager_;
                waitingThread = new Thread(ThreadWorker);
                waitingThread.Name = "TimeLimit::ThreadWorker";
                // Must be set before waitingThread.Start, because ThreadWorker reads it as soon as
                // it runs.
                this.externalStopEvent = externalStopEvent;
                waitingThread.Start();
            }
            catch (Exception ex)
            {
                logger.Fatal("TimeLimit::StartTimeLimiter", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Stops the time limiter.
        /// </summary>
        public void StopTimeLimiter()
        {
            try
            {
                internalStopEvent.Set();
                // Gives the worker ten seconds to finish stopping the scanning threads, then
                // returns whether or not it has finished.
                waitingThread.Join(10000);
            }
            catch (Exception ex)
            {
                logger.Fatal("TimeLimit::StopTimeLimiter", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Worker method for the time limiter's thread.
        /// </summary>
        private void ThreadWorker()
        {
            try
            {
                WaitHandle[] handleArray = new WaitHandle[1] { internalStopEvent };
                // With no external event the array keeps one handle, so only index 0 or a timeout
                // can come back.
                if (externalStopEvent != null)
                {
                    Array.Resize(ref handleArray, 2);
                    handleArray[1] = externalStopEvent;
                }
                logger.Trace("TimeLimit::ThreadWorker", "Waiting stop events, timeout {0}",
                    Settings.StopTimeSeconds);
                TimeSpan timeout;
                // Zero or a negative value, including the default -1, means no limit;
                // InfiniteTimeSpan converts to -1 milliseconds, the infinite-wait value. Example:
                // 3600 seconds is passed as 3,600,000 ms.
                if (Settings.StopTimeSeconds > 0)
                    timeout = TimeSpan.FromSeconds(Settings.StopTimeSeconds);
                else
                    timeout = Timeout.InfiniteTimeSpan;
                var list = handleArray.ToList();
                int handle = WaitAny(list, (int)timeout.TotalMilliseconds);
                // Index 0 means StopTimeLimiter was called; 1 and 2 both count as an outside stop
                // request. Any other result leaves exitStatus at -1.
                switch (handle)
                {
                    case 0:
                        exitStatus = Errors.ERROR_SUCCESS;
                        logger.Trace("TimeLimit::ThreadWorker", "All done. Exiting.");
                        break;
                    case 1:
                    case 2:
                        exitStatus = Errors.ERROR_INTERRUPTED;
                        logger.Trace("TimeLimit::ThreadWorker", "Externally asked to quit");
                        break;
                    case WaitHandle.WaitTimeout:
                        exitStatus = Errors.ERROR_TIMEOUT;
                        logger.Trace("TimeLimit::ThreadWorker", "Maximum scan time {0} elapsed",
                            Settings.StopTimeSeconds);
                        break;
                };
                // Reached after every handled outcome, so scanning stops whether the scan
                // finished, was interrupted or timed out.
                scanningManager.StopAllScanningThreads();
                logger.Trace("TimeLimit::ThreadWorker", "All threads stopped!");
            }
            catch (Exception ex)
            {
                logger.Fatal("TimeLimit::ThreadWorker", "Exception: [{0}], [{1}]", ex.Message, ex.ToString());
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the object's resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Release resources that are common for unmanaged and managed code.
        /// </summary>
        /// <param name="disposing">Specifies whether it totally disposes the object
        /// or is only called from the finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                internalStopEvent.Close();
            }

            this.disposed = true;
        }

        #endregion

        #region Local attributes

        protected bool disposed;

        /// <summary>
        /// Event set internally.
        /// </summary>
        ManualResetEvent internalStopEvent = new ManualResetEvent(false);
        Thread waitingThread;
        /// <summary>
        /// Stays -1 until the worker records a result.
        /// </summary>
        int exitStatus = -1;
        EventWaitHandle externalStopEvent;
        ScanningManager scanningManager;
        public int ExitStatus { get { return exitStatus; } }
        private static Logger logger = new Logger();
        #endregion
    }
}
