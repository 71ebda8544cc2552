using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace ImpositionActivation;

/// <summary>
/// Pinvoke declarations and helper methods for safe cross-process handling
/// during data-migration critical updates.
/// </summary>
internal static class WindowsProcessIdentity
{
    // -------------------------------------------------------------------
    // Pinvoke constants
    // -------------------------------------------------------------------

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint SYNCHRONIZE = 0x00100000;
    private const uint WAIT_OBJECT_0 = 0x00000000;
    private const uint WAIT_TIMEOUT = 0x00000102;

    private const uint PROCESS_TERMINATE = 0x0001;
    private const uint PROCESS_SUSPEND_RESUME = 0x0800;
    private const uint PROCESS_CREATE_THREAD = 0x0002;
    private const uint PROCESS_VM_OPERATION = 0x0008;
    private const uint PROCESS_VM_WRITE = 0x0020;
    private const uint PROCESS_VM_READ = 0x0010;
    private const uint PROCESS_DUP_HANDLE = 0x0040;
    private const uint PROCESS_SET_QUOTA = 0x0100;
    private const uint PROCESS_SET_INFORMATION = 0x0200;
    internal const uint PROCESS_ALL_ACCESS = 0x001F0FFF;

    // -------------------------------------------------------------------
    // Pinvoke declarations
    // -------------------------------------------------------------------

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(
        uint desiredAccess,
        bool inheritHandle,
        int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetProcessTimes(
        IntPtr hProcess,
        out long lpCreationFiletime,
        out long lpExitFiletime,
        out long lpKernelFiletime,
        out long lpUserFiletime);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        IntPtr hProcess,
        uint dwFlags,
        StringBuilder lpExeName,
        ref uint lpdwSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(
        IntPtr hHandle,
        uint dwMilliseconds);

    // -------------------------------------------------------------------
    // Process access helpers
    // -------------------------------------------------------------------

    /// <summary>
    /// Opens the process with PROCESS_QUERY_LIMITED_INFORMATION and
    /// PROCESS_TERMINATE and verifies its identity (PID + creation FILETIME +
    /// canonical EXE path match the expected ProcessIdentity).  Throws
    /// InvalidDataException if the identity does not match (PID reuse or path
    /// mismatch).  Returns the opened handle.
    /// </summary>
    internal static IntPtr OpenVerified(ProcessIdentity expected)
    {
        // With only query and terminate rights, the handle cannot be waited on; WaitForExit opens
        // its own handle with SYNCHRONIZE.
        uint accessFlags = PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_TERMINATE;
        return OpenVerified(expected, accessFlags);
    }

    /// <summary>
    /// Opens the process with the requested access rights and verifies its
    /// identity (PID + creation FILETIME + canonical EXE path match the
    /// expected ProcessIdentity).  Throws InvalidDataException if the identity
    /// does not match (PID reuse or path mismatch).  Returns the opened handle.
    /// </summary>
    internal static IntPtr OpenVerified(ProcessIdentity expected, uint desiredAccess)
    {
        IntPtr hProcess = OpenProcess(desiredAccess, false, expected.Pid);
        if (hProcess == IntPtr.Zero)
        {
            int err = Marshal.GetLastWin32Error();
            throw new System.ComponentModel.Win32Exception(
                err,
                "cannot open process " + expected.Pid);
        }

        try
        {
            VerifyHandle(hProcess, expected);
        }
        catch
        {
            // The handle is closed here only on failure. On success the caller owns it and must
            // call CloseHandle.
            CloseHandle(hProcess);
            throw;
        }

        return hProcess;
    }

    /// <summary>
    /// Verifies the identity of an already-opened process handle.  Checks
    /// creation FILETIME and the resolved EXE path (case-insensitive
    /// normalized comparison).
    /// </summary>
    internal static void VerifyHandle(IntPtr hProcess, ProcessIdentity expected)
    {
        long creationTime, exitTime, kernelTime, userTime;
        if (!GetProcessTimes(hProcess, out creationTime, out exitTime, out kernelTime, out userTime))
        {
            int err = Marshal.GetLastWin32Error();
            throw new System.ComponentModel.Win32Exception(
                err,
                "cannot get process times for PID " + expected.Pid);
        }

        // The creation time identifies one process instance. A reused PID belongs to a process
        // with a different creation time, so this check fires before the path comparison.
        if (creationTime != expected.CreationFiletime)
        {
            throw new InvalidDataException(
                "process creation FILETIME mismatch for PID " + expected.Pid +
                ": expected " + expected.CreationFiletime +
                ", got " + creationTime);
        }

        string actualPath = GetProcessImagePath(hProcess);
        // Both paths are normalized before a case-insensitive comparison, so differences in letter
        // case or relative segments do not cause a mismatch.
        string normalizedExpected = Path.GetFullPath(expected.ExePath);
        string normalizedActual = Path.GetFullPath(actualPath);

        if (!string.Equals(normalizedExpected, normalizedActual, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "EXE path mismatch for PID " + expected.Pid +
                ": expected " + normalizedExpected +
                ", got " + normalizedActual);
        }
    }

    /// <summary>
    /// Checks whether the expected process is still alive and its identity
    /// matches.  Uses PROCESS_QUERY_LIMITED_INFORMATION.
    ///
    /// Returns:
    ///   true  — process is alive and identity verified
    ///   false — process no longer exists
    /// Throws InvalidDataException on identity mismatch (PID reuse or path
    /// mismatch).
    /// </summary>
    internal static bool VerifyAlive(ProcessIdentity expected)
    {
        IntPtr hProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, expected.Pid);
        if (hProcess == IntPtr.Zero)
        {
            int err = Marshal.GetLastWin32Error();
            // ERROR_INVALID_PARAMETER (87) => PID unknown / no longer exists.
            if (err == 87) return false;
            throw new System.ComponentModel.Win32Exception(
                err,
                "cannot open process " + expected.Pid + " for verification");
        }

        try
        {
            VerifyHandle(hProcess, expected);
            // An exited process keeps its object, and its times, while another handle such as the
            // launcher's is open; a nonzero exit time means it no longer runs.
            long creationTime, exitTime, kernelTime, userTime;
            GetProcessTimes(hProcess, out creationTime, out exitTime, out kernelTime, out userTime);
            return exitTime == 0;
        }
        catch (InvalidDataException)
        {
            // Identity mismatch -- either PID reuse or path mismatch.
            throw;
        }
        finally
        {
            CloseHandle(hProcess);
        }
    }

    /// <summary>
    /// Waits for the expected process to exit, but only while its identity still
    /// matches.  If the expected process has already exited, PID reuse is
    /// detected and true is returned.
    ///
    /// Returns:
    ///   true  — process exited (or PID was reused with a different identity)
    ///   false — timeout waiting for the expected process to exit
    /// </summary>
    internal static bool WaitForExit(ProcessIdentity expected, TimeSpan timeout)
    {
        // Open with SYNCHRONIZE to wait for exit.
        IntPtr hProcess = OpenProcess(
            PROCESS_QUERY_LIMITED_INFORMATION | SYNCHRONIZE,
            false,
            expected.Pid);

        if (hProcess == IntPtr.Zero)
        {
            int err = Marshal.GetLastWin32Error();
            // If the process is already gone, treat as exited.
            if (err == 87) return true;
            throw new System.ComponentModel.Win32Exception(
                err,
                "cannot open old process " + expected.Pid);
        }

        try
        {
            // First verify the identity -- PID reuse means the old process is dead.
            try
            {
                // A Win32Exception from reading times or the image path propagates. Only an
                // identity mismatch counts as the old process being gone.
                VerifyHandle(hProcess, expected);
            }
            catch (InvalidDataException)
            {
                // PID reuse -- old process already gone.
                return true;
            }

            // Now wait for it to exit.
            double totalMs = timeout.TotalMilliseconds;
            // The timeout is clamped into the DWORD range and kept below uint.MaxValue, because
            // that value means wait forever. A negative timeout polls once with 0.
            uint timeoutMs = totalMs <= 0 ? 0 : totalMs >= uint.MaxValue ? uint.MaxValue - 1 : (uint)totalMs;
            uint result = WaitForSingleObject(hProcess, timeoutMs);

            if (result == WAIT_OBJECT_0)
            {
                // Process exited within the timeout.
                return true;
            }
            if (result == WAIT_TIMEOUT)
            {
                // Timeout waiting for the expected process to exit.
                return false;
            }

            // Any other result, such as WAIT_FAILED, is reported with the last Win32 error.
            throw new System.ComponentModel.Win32Exception(
                Marshal.GetLastWin32Error(),
                "cannot wait for old process " + expected.Pid);
        }
        finally
        {
            CloseHandle(hProcess);
        }
    }

    /// <summary>
    /// Gets the full path of the image file executed by the process.
    /// Uses QueryFullProcessImageName (Win32 native, requires
    /// PROCESS_QUERY_LIMITED_INFORMATION).
    /// </summary>
    internal static string GetProcessImagePath(IntPtr hProcess)
    {
        // The buffer holds 260 characters. A longer image path makes the query fail and throw. On
        // success, size holds the character count written.
        StringBuilder sb = new StringBuilder(260);
        uint size = (uint)sb.Capacity;

        if (!QueryFullProcessImageName(hProcess, 0, sb, ref size))
        {
            throw new System.ComponentModel.Win32Exception(
                Marshal.GetLastWin32Error(),
                "cannot query process image name");
        }

        return sb.ToString(0, (int)size);
    }

    /// <summary>
    /// Returns the creation FILETIME of a live process by its PID.
    /// </summary>
    internal static long GetCreationFiletime(int pid)
    {
        IntPtr hProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (hProcess == IntPtr.Zero)
            throw new System.ComponentModel.Win32Exception(
                Marshal.GetLastWin32Error(),
                "cannot open process " + pid);

        try
        {
            long creationTime, exitTime, kernelTime, userTime;
            if (!GetProcessTimes(hProcess, out creationTime, out exitTime, out kernelTime, out userTime))
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "cannot get process times for PID " + pid);
            return creationTime;
        }
        finally
        {
            CloseHandle(hProcess);
        }
    }

    // -------------------------------------------------------------------
    // Current process identity
    // -------------------------------------------------------------------

    /// <summary>
    /// Captures the identity of the current process using Windows API.
    /// </summary>
    internal static ProcessIdentity GetCurrentIdentity()
    {
        Process current = Process.GetCurrentProcess();
        // If the open fails, the creation time stays 0 and no error is raised. Calling
        // GetProcessTimes failures is likewise ignored, so verifying this identity later would
        // fail on the time check.
        long creationTime = 0;

        IntPtr hProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, current.Id);
        if (hProcess != IntPtr.Zero)
        {
            long exitTime, kernelTime, userTime;
            GetProcessTimes(hProcess, out creationTime, out exitTime, out kernelTime, out userTime);
            CloseHandle(hProcess);
        }

        return new ProcessIdentity
        {
            Pid = current.Id,
            CreationFiletime = creationTime,
            ExePath = current.MainModule.FileName
        };
    }
}
