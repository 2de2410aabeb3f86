/*
 * Starts child processes inside one Windows job object that is created on the first Start call and
 * given its extended limits before any process is assigned to it. Start and Dispose share the job
 * handle and a closed flag under one lock, so a start cannot overlap shutdown and no process is
 * started after Dispose. A child that cannot be assigned to the job is killed and disposed unless
 * it has already exited. OwnedChildProcesses holds a single group for the whole program and
 * disposes it on Shutdown or at process exit.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RenlaBex;

internal sealed class OwnedChildProcessGroup : IDisposable {
    private readonly object gate = new();
    private SafeFileHandle? job;
    private bool closed;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateJobObjectW(IntPtr attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int information, ref ExtendedLimits limits, uint length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);

    internal Process Start(ProcessStartInfo info) {
        lock (gate) {
            if (closed) {
                throw new OperationCanceledException("Application is closing");
            }
            // The job is created lazily. If configuring it fails, the handle is released and reset
            // to null, so the next Start creates the job again instead of using one without its
            // limits.
            if (job is null) {
                job = CreateJobObjectW(IntPtr.Zero, null);
                if (job.IsInvalid) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                ExtendedLimits limits = default;
                limits.Basic.LimitFlags = 0x2000;
                if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf<ExtendedLimits>())) {
                    int error = Marshal.GetLastWin32Error();
                    job.Dispose();
                    job = null;
                    throw new Win32Exception(error);
                }
            }
            // A null result from Process.Start is turned into an IOException, so callers always
            // get a running Process or an exception.
            Process child = Process.Start(info) ?? throw new IOException("Component did not start");
            if (AssignProcessToJobObject(job, child.Handle)) {
                return child;
            }
            // The error code is read right after the failed assignment, before HasExited or Kill
            // can replace the last Win32 error.
            int assignmentError = Marshal.GetLastWin32Error();
            // A child that has already exited is returned to the caller instead of raising the
            // assignment error.
            if (child.HasExited) {
                return child;
            }
            try {
                // Otherwise the unassigned child is killed. Its Process object is disposed even if
                // Kill throws, and then the assignment error is raised.
                child.Kill();
            }
            finally {
                child.Dispose();
            }
            throw new Win32Exception(assignmentError);
        }
    }

    /// <summary>
    /// A second call returns early. After the first call, Start throws OperationCanceledException.
    /// </summary>
    public void Dispose() {
        lock (gate) {
            if (closed) {
                return;
            }
            closed = true;
            job?.Dispose();
            job = null;
        }
    }

    /// <summary>
    /// These structs use sequential layout, and SizeOf&lt;ExtendedLimits&gt; supplies the length
    /// argument, so field order and types must follow the native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicLimits {
        public long PerProcess;
        public long PerJob;
        public uint LimitFlags;
        public nuint MinWorking;
        public nuint MaxWorking;
        public uint ActiveProcesses;
        public nuint Affinity;
        public uint Priority;
        public uint Scheduling;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters {
        public ulong ReadOps;
        public ulong WriteOps;
        public ulong OtherOps;
        public ulong ReadBytes;
        public ulong WriteBytes;
        public ulong OtherBytes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimits {
        public BasicLimits Basic;
        public IoCounters Io;
        public nuint ProcessMemory;
        public nuint JobMemory;
        public nuint PeakProcess;
        public nuint PeakJob;
    }
}

internal static class OwnedChildProcesses {
    private static readonly OwnedChildProcessGroup Group = new();
    static OwnedChildProcesses() {
        // The handler disposes the group even if Shutdown was never called. Dispose ignores any
        // call after the first.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Group.Dispose();
    }
    internal static Process Start(ProcessStartInfo info) => Group.Start(info);
    internal static void Shutdown() => Group.Dispose();
}
