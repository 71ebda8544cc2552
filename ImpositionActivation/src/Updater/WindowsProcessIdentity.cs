using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Updater;

// Windows-only process identity verification using P/Invoke.
// Verifies that a process with a given PID has a specific EXE path.
internal static class WindowsProcessIdentity {
    private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(int access, bool inheritHandle, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    // Verifies a PID is alive and its main EXE path matches expectedExePath (if non-empty).
    // Uses Process.GetProcessById + MainModule.FileName for path resolution.
    internal static void Verify(int pid, string expectedExePath) {
        if (pid <= 0) throw new ArgumentException("PID must be positive");

        // Check liveness via GetProcessTimes
        IntPtr handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) {
            throw new Exception("cannot open process " + pid
                + " (err=" + Marshal.GetLastWin32Error() + ")");
        }
        try {
            long creation, exit, kernelTime, userTime;
            // A process that has exited keeps its object while another handle is open, so a
            // successful call alone does not show it alive; its exit time must still be zero.
            if (!GetProcessTimes(handle, out creation, out exit, out kernelTime, out userTime)) {
                throw new Exception("cannot get process times for PID " + pid);
            }
            if (exit != 0) throw new Exception("process " + pid + " has exited");

            // Resolve EXE path via Process.MainModule.FileName
            try {
                using Process proc = Process.GetProcessById(pid);
                // If the main module cannot be read, an empty path comes back, and GetFullPath
                // then throws, so the mismatch is reported through the outer catch.
                string actualPath = GetMainModuleFileName(proc);
                // With an empty expected path, only the process's existence and openability are
                // checked.
                if (!string.IsNullOrEmpty(expectedExePath)) {
                    string expectedNorm = System.IO.Path.GetFullPath(expectedExePath);
                    string actualNorm = System.IO.Path.GetFullPath(actualPath);
                    if (!string.Equals(expectedNorm, actualNorm, StringComparison.OrdinalIgnoreCase)) {
                        throw new Exception("EXE path mismatch: expected " + expectedNorm + ", got " + actualNorm);
                    }
                }
            } catch (Exception ex) {
                throw new Exception("cannot verify process EXE for PID " + pid + ": " + ex.Message);
            }
        } finally {
            // The handle is closed on every path, including both kinds of failure thrown above.
            CloseHandle(handle);
        }
    }

    private static string GetMainModuleFileName(Process proc) {
        try {
            return proc.MainModule.FileName;
        } catch {
            return "";
        }
    }
}
