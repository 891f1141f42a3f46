using System;
using System.Diagnostics;
using System.IO;

namespace HwKey
{
    /// <summary>
    /// Caller verification
    /// Serves only the app that ships HwKey: the process that started HwKey must run
    /// an executable from HwKey's own folder.
    /// </summary>
    public static class ParentVerifier
    {
        /// <summary>
        /// Check that the parent process is the app that ships HwKey
        /// Returns false if there is no parent or it cannot be verified (fail-closed)
        /// </summary>
        public static bool VerifyParentProcess()
        {
            try
            {
                int parentPid = ProcessMonitor.GetParentProcessId();
                // A pid of zero or less counts as no parent, so the caller is refused.
                if (parentPid <= 0)
                {
                    return false;
                }

                using (var parent = Process.GetProcessById(parentPid))
                {
                    // Reading another process's module can throw, for instance once that process
                    // has exited. The catch below turns this into a refusal.
                    string parentPath = parent.MainModule?.FileName;
                    if (string.IsNullOrEmpty(parentPath))
                    {
                        return false;
                    }

                    string parentDir = Path.GetDirectoryName(parentPath);
                    // BaseDirectory ends with a separator and GetDirectoryName gives none, so the
                    // separator is trimmed before the two are compared.
                    string ownDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

                    // Windows paths are case-insensitive
                    return string.Equals(parentDir, ownDir, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false; // Fail-closed
            }
        }
    }
}
