/*
 * Lets a thread wait on its own handles and also wake when an external stop handle is signaled.
 * WatchForParent uses the parent process as that stop handle, and a process handle is signaled
 * when the process exits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace lanberex.MailServers.OnDemand
{
    public class WatchExternalStop
    {
        private WaitHandle externalStop;

        public WatchExternalStop(WaitHandle stop)
        {
            externalStop = stop;
        }

        public int WaitAny(List<WaitHandle> handles)
        {
            // This overload waits until a handle or the stop handle is signaled.
            return WaitAny(handles, Timeout.Infinite);
        }

        //
        // Returns the index of the first triggered handle in handles
        // An index equal to handles.Count means the externalStop event was triggered
        // Throws on errors
        //
        public int WaitAny(List<WaitHandle> handles, int timeout)
        {
            // Append our external interrupt at the end of the current list
            handles.Add(externalStop);
            // The stop handle's index equals the caller's original handles.Count, so that result
            // means stop, and WaitHandle.WaitTimeout means the timeout passed. WaitAny accepts at
            // most 64 handles, so callers may pass at most 63. The caller's list is changed for
            // the length of the wait.
            int retValue = WaitHandle.WaitAny(handles.ToArray(), timeout);
            // Remove our external interrupt from the list
            handles.RemoveAt(handles.Count - 1);

            return retValue;
        }

        public bool WaitAll(List<WaitHandle> handles)
        {
            return WaitAll(handles, Timeout.Infinite);
        }

        public bool WaitAll(List<WaitHandle> handles, int timeout)
        {
            // Waits for each handle in turn; the external interrupt, or the timeout, ends the wait with false
            Stopwatch elapsed = Stopwatch.StartNew();
            foreach (WaitHandle handle in handles)
            {
                int left = timeout == Timeout.Infinite ? Timeout.Infinite : System.Math.Max(0, timeout - (int)elapsed.ElapsedMilliseconds);
                if (WaitHandle.WaitAny(new WaitHandle[] { handle, externalStop }, left) != 0)
                    return false;
            }

            return true;
        }
    }

    internal class ProcessWaitHandle : WaitHandle
    {
        private readonly Process process;

        public ProcessWaitHandle(Process process)
        {
            this.process = process;
            if (process != null)
            {
                // ownsHandle is false, so disposing this wait handle leaves the process handle
                // open; the process field keeps the Process that owns it. A null process leaves
                // the handle unset.
                SafeWaitHandle = new SafeWaitHandle(process.Handle, false);
            }
        }
    }

    internal class WatchForParent : WatchExternalStop
    {
        private static WaitHandle GetParentHandle()
        {
            return new ProcessWaitHandle(ParentProcessUtilities.GetParentProcess());
        }

        public WatchForParent() : base(GetParentHandle())
        {

        }
    }
}
