/*
 * Returns the Process that started the current one. On Windows the parent id comes from the native
 * basic process information, elsewhere from /proc/self/stat. When the parent has already exited,
 * or the Windows query fails, the result is null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace lanberex.MailServers.OnDemand
{
    /// <summary>
    /// Finds the process that started this one
    /// </summary>
    public static class ParentProcessUtilities
    {
        /// <summary>
        /// Mirrors PROCESS_BASIC_INFORMATION with pointer-sized fields, so the layout matches on
        /// both 32- and 64-bit processes. InheritedFromUniqueProcessId holds the parent's id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// The parent process of this one; null when it has ended
        /// </summary>
        public static Process GetParentProcess()
        {
            int parentId;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ProcessBasicInformation info = new ProcessBasicInformation();
                int returnLength;
                // Information class 0 asks for the basic process information. Any non-zero
                // NTSTATUS returns null.
                if (NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref info, Marshal.SizeOf(info), out returnLength) != 0)
                {
                    return null;
                }
                parentId = info.InheritedFromUniqueProcessId.ToInt32();
            }
            else
            {
                // /proc/self/stat: "pid (name) state ppid ...", the name may hold spaces
                string stat = File.ReadAllText("/proc/self/stat");
                // Example: for "123 (my app) S 45 ...", the text after ") " is "S 45 ...", so
                // element 1 gives 45. Searching for the last ')' keeps spaces or parentheses in
                // the name from shifting the fields.
                parentId = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, and that
                // case returns null.
                return Process.GetProcessById(parentId);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
