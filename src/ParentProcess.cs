using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SubPrint
{
    // The process that started this one
    static class ParentProcess
    {
        [StructLayout(LayoutKind.Sequential)]
        struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        // "pid (name) state ppid ..." gives name and ppid
        static string[] procStat(string pid)
        {
            string stat = File.ReadAllText("/proc/" + pid + "/stat");
            int open = stat.IndexOf('('), close = stat.LastIndexOf(')');
            return new string[] { stat.Substring(open + 1, close - open - 1), stat.Substring(close + 2).Split(' ')[1] };
        }

        public static string ProcessName
        {
            get
            {
                try
                {
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    {
                        return procStat(procStat("self")[1])[0];
                    }
                    ProcessBasicInformation info = new ProcessBasicInformation();
                    int returnLength;
                    NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref info, Marshal.SizeOf(info), out returnLength);
                    return Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32()).ProcessName;
                }
                catch (Exception ex) when (ex is IOException || ex is ArgumentException)
                {
                    // The parent has gone
                    return "";
                }
            }
        }
    }
}
