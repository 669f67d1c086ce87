/*
 * Runs the Node server inside a job object with kill-on-close set, so the server is terminated
 * when the job handle is closed on leaving Run. The server is kept running only while the user's
 * session stays unlocked and connected. Run creates the job, starts runtime\node.exe on server.mjs
 * with stdin redirected and NODE_OPTIONS and NODE_PATH removed, assigns it to the job, then pumps
 * messages for a hidden SessionWindow. The loop ends when the session locks or disconnects, which
 * sets Locked, or when the Exited handler posts ChildExited. After a lock, closing stdin gives
 * Node up to 5 s to exit on its own.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

internal static class StudioHost
{
    /// <summary>
    /// Registers for change notifications of this process's session only (flag 0); WndProc ends the
    /// message loop with Application.ExitThread, so it must be created on the thread that later
    /// calls Application.Run.
    /// </summary>
    private sealed class SessionWindow : NativeWindow, IDisposable
    {
        /// <summary>
        /// Message ID in the WM_APP range, so it can't collide with system messages.
        /// </summary>
        internal const int ChildExited = 0x8001;
        private const int WmSessionChange = 0x02B1;
        private const int SessionLock = 0x7;
        private const int ConsoleDisconnect = 0x2;
        private const int RemoteDisconnect = 0x4;
        private readonly int sessionId = Process.GetCurrentProcess().SessionId;
        public bool Locked { get; private set; }
        public SessionWindow()
        {
            // On failed registration the handle is destroyed before throwing, because a
            // constructor that throws never reaches Dispose.
            CreateHandle(new CreateParams { Caption = "BrataLia session monitor" });
            if (!WTSRegisterSessionNotification(Handle, 0))
            {
                int code = Marshal.GetLastWin32Error();
                DestroyHandle();
                throw new Win32Exception(code);
            }
        }
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmSessionChange)
            {
                // LParam carries the session ID, so changes in other sessions are ignored.
                if (message.LParam.ToInt32() == sessionId)
                {
                    int reason = message.WParam.ToInt32();
                    // Lock, console disconnect and remote disconnect all end the loop; other
                    // reasons such as unlock fall through to default handling.
                    if (reason == SessionLock || reason == ConsoleDisconnect || reason == RemoteDisconnect)
                    {
                        Locked = true;
                        Application.ExitThread();
                        return;
                    }
                }
            }
            if (message.Msg == ChildExited)
            {
                Application.ExitThread();
                return;
            }
            base.WndProc(ref message);
        }
        public void Dispose() { WTSUnRegisterSessionNotification(Handle); DestroyHandle(); }
    }
    /// <summary>
    /// Managed mirror of the native extended job limit structure; field order and sizes must match
    /// it, since Marshal.SizeOf(Limits) is passed as the buffer length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Basic
    {
        public long ProcessTime, JobTime;
        public uint Flags;
        public UIntPtr MinWorking, MaxWorking;
        public uint ActiveLimit;
        public UIntPtr Affinity;
        public uint Priority;
        public uint Scheduling;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct Io { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Limits
    {
        public Basic Basic;
        public Io Io;
        public UIntPtr ProcessMemory, JobMemory, PeakProcess, PeakJob;
    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int kind, ref Limits info, int bytes);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSRegisterSessionNotification(IntPtr window, int flags);
    [DllImport("wtsapi32.dll")]
    private static extern bool WTSUnRegisterSessionNotification(IntPtr window);
    [DllImport("user32.dll")]
    internal static extern bool PostMessage(IntPtr window, int msg, IntPtr wParam, IntPtr lParam);
    public static int Run(string root)
    {
        using (SafeFileHandle job = CreateJobObject(IntPtr.Zero, null))
        {
            Limits limits = new Limits();
            limits.Basic.Flags = 0x00002000; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
            // Class 9 sets extended limits; every other limit field stays zero, so only
            // kill-on-close applies. On failure Node is never started.
            if (job.IsInvalid || !SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf(typeof(Limits))))
                return 1;

            ProcessStartInfo child = new ProcessStartInfo(Path.Combine(root, "runtime", "node.exe"), "\"" + Path.Combine(root, "server.mjs") + "\" --windows-session");
            child.WorkingDirectory = root; child.UseShellExecute = false; child.CreateNoWindow = true;
            child.RedirectStandardInput = true;
            child.EnvironmentVariables.Remove("NODE_OPTIONS");
            child.EnvironmentVariables.Remove("NODE_PATH");
            using (SessionWindow monitor = new SessionWindow())
            using (Process process = Process.Start(child))
            {
                // On a failed assignment the child is killed at once, since outside the job
                // nothing would end it with the host.
                if (!AssignProcessToJobObject(job, process.Handle))
                {
                    if (!process.HasExited) process.Kill();
                    return 1;
                }
                IntPtr window = monitor.Handle;
                // Exited fires on a pool thread, so it only posts to the window; a posted message
                // waits in the queue, so an exit just before Application.Run still ends the loop.
                process.Exited += delegate { PostMessage(window, SessionWindow.ChildExited, IntPtr.Zero, IntPtr.Zero); };
                process.EnableRaisingEvents = true;
                if (!process.HasExited && !monitor.Locked) Application.Run();
                if (monitor.Locked && !process.HasExited)
                {
                    // Closing standard input asks Node to exit; the job still guarantees process cleanup.
                    process.StandardInput.Close();
                    // If Node hasn't exited within 5 s this returns 0, and disposing the job then
                    // terminates it.
                    if (!process.WaitForExit(5000)) return 0;
                }
                // Returns Node's exit code, or 1 when Node is still running.
                return process.HasExited ? process.ExitCode : 1;
            }
        }
    }
}
