/*
 * Reads the parent process ID of the running process through native Windows calls and reports
 * whether a given process ID still belongs to a running process. GetParentProcessId opens the
 * current process for query access and asks ntdll for its basic information block. It returns the
 * parent ID from that block and maps every failure to -1. IsParentAlive opens the given ID and
 * compares its exit code with STILL_ACTIVE. Each opened handle is closed in a finally block, so no
 * handle outlives a call.
 */
using System;
using System.Runtime.InteropServices;

namespace HwKey
{
    /// <summary>
    /// Process lifetime monitoring
    /// Monitors parent process to ensure keys are only released during active process lifetime.
    /// </summary>
    public static class ProcessMonitor
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr hProcess, out int lpExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns an NTSTATUS code in which 0 means success; the struct is filled in place through
        /// the ref argument.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, 
            ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// Field order and pointer-sized types must match the native layout, because the native
        /// call writes by offset and its length comes from Marshal.SizeOf of this struct; the six
        /// IntPtr fields give 24 bytes on 32-bit and 48 on 64-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            /// <summary>
            /// Only this field is read; it holds the parent's process ID.
            /// </summary>
            public IntPtr InheritedFromUniqueProcessId;
        }

        private const int PROCESS_QUERY_INFORMATION = 0x0400;
        private const int STILL_ACTIVE = 259;
        /// <summary>
        /// Information class 0 selects the basic information block that PROCESS_BASIC_INFORMATION
        /// mirrors.
        /// </summary>
        private const int ProcessBasicInformation = 0;

        /// <summary>
        /// Get parent process ID using native Windows APIs
        /// </summary>
        public static int GetParentProcessId()
        {
            try
            {
                using (var currentProcess = System.Diagnostics.Process.GetCurrentProcess())
                {
                    int parentId = GetParentProcessIdNative(currentProcess.Id);
                    // Zero or a negative value from the native helper means the ID could not be
                    // read, and callers get -1 for that case as they do for any exception.
                    return parentId > 0 ? parentId : -1;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Get parent process ID using native NtQueryInformationProcess
        /// </summary>
        private static int GetParentProcessIdNative(int processId)
        {
            IntPtr processHandle = IntPtr.Zero;
            try
            {
                processHandle = OpenProcess(PROCESS_QUERY_INFORMATION, false, processId);
                if (processHandle == IntPtr.Zero)
                {
                    // 0 is the failure value on every path of this helper, and GetParentProcessId
                    // turns it into -1.
                    return 0;
                }

                var pbi = new PROCESS_BASIC_INFORMATION();
                int returnLength;
                int status = NtQueryInformationProcess(processHandle, ProcessBasicInformation, 
                    ref pbi, Marshal.SizeOf(pbi), out returnLength);

                if (status == 0)
                {
                    // ToInt32 throws if the pointer-sized value does not fit in an int; the catch
                    // below then returns 0.
                    return pbi.InheritedFromUniqueProcessId.ToInt32();
                }

                return 0;
            }
            catch
            {
                return 0;
            }
            finally
            {
                if (processHandle != IntPtr.Zero)
                {
                    CloseHandle(processHandle);
                }
            }
        }

        /// <summary>
        /// Check if parent process is still alive
        /// Returns false if the parent process is known not to be running
        /// </summary>
        public static bool IsParentAlive(int parentPid)
        {
            // IDs of zero or below, including the -1 failure value from GetParentProcessId, and
            // the ID 4 are reported as not alive without any native call.
            if (parentPid <= 0 || parentPid == 4)
            {
                return false;
            }

            IntPtr processHandle = IntPtr.Zero;
            try
            {
                processHandle = OpenProcess(PROCESS_QUERY_INFORMATION, false, parentPid);
                
                if (processHandle == IntPtr.Zero)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    
                    // ERROR_INVALID_PARAMETER (87) usually means process doesn't exist
                    if (lastError == 87)
                    {
                        return false;
                    }
                    
                    // Any other open failure, such as a lack of access rights, counts as alive.
                    return true; // Process exists but cannot be opened, assume alive
                }

                int exitCode;
                if (GetExitCodeProcess(processHandle, out exitCode))
                {
                    // The exit code equals STILL_ACTIVE while the process runs; any other code
                    // means it has ended.
                    return exitCode == STILL_ACTIVE;
                }
                
                return false;
            }
            catch
            {
                return false; // Fail-closed
            }
            finally
            {
                if (processHandle != IntPtr.Zero)
                {
                    CloseHandle(processHandle);
                }
            }
        }
    }
}
