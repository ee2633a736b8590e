using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Briraria.Shell.Host;

namespace Briraria
{
    /// <summary>
    /// Start-up: Xlib is used from several threads (key grab, focus proxy, selection shield), so it
    /// is put in thread-safe mode before the first connection opens. On macOS the program's imports
    /// from the CoreAudio and AudioToolbox frameworks are pointed at the frameworks' own paths.
    /// </summary>
    internal static class PlatformStartup
    {
        public static void Prepare()
        {
            if (OperatingSystem.IsMacOS())
                NativeLibrary.SetDllImportResolver(typeof(PlatformStartup).Assembly, ResolveFramework);
            if (!OperatingSystem.IsLinux()) return;
            try
            {
                XInitThreads();
            }
            catch (Exception)
            {
                // No Xlib on this machine: nothing to prepare.
            }
        }

        /// <summary>
        /// macOS finds a system framework only by its full path; any other name, or a framework
        /// that does not load, is left to the default search.
        /// </summary>
        private static nint ResolveFramework(string name, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath) =>
            name is "CoreAudio" or "AudioToolbox" && NativeLibrary.TryLoad($"/System/Library/Frameworks/{name}.framework/{name}", out var handle)
                ? handle
                : 0;

        [DllImport("libX11.so.6")]
        private static extern int XInitThreads();
    }

    /// <summary>
    /// Keeps a window out of screenshots and screen recording: per window on Windows
    /// (display affinity) and macOS (sharing type), and through the Print-key grab on Linux.
    /// </summary>
    internal static class CaptureGuard
    {
        private const uint WdaNone = 0x0;
        private const uint WdaExcludeFromCapture = 0x11;

        /// <summary>
        /// Returns whether the window's capture state now is what was asked.
        /// </summary>
        public static bool Apply(Window window, bool on)
        {
            var handle = window.TryGetPlatformHandle()?.Handle ?? 0;
            if (handle == 0) return false;
            try
            {
                if (OperatingSystem.IsWindows())
                    return SetWindowDisplayAffinity(handle, on ? WdaExcludeFromCapture : WdaNone);
                if (OperatingSystem.IsMacOS())
                {
                    // NSWindowSharingNone is 0, NSWindowSharingReadOnly 1.
                    SendSharingType(handle, GetSelector("setSharingType:"), on ? 0 : 1);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return !on;
        }

        /// <summary>
        /// The part that needs no window: the screenshot keys on Linux.
        /// </summary>
        public static void Apply(bool on)
        {
            if (on) PrintKeyGrab.TryArm();
            else PrintKeyGrab.ReleaseIfArmed();
        }

        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
        private static extern nint GetSelector(string name);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern void SendSharingType(nint receiver, nint selector, nint sharingType);
    }

    /// <summary>
    /// Notes when a window could not be kept out of capture as asked.
    /// </summary>
    internal static class CaptureWarning
    {
        public static void Note(bool applied)
        {
            if (!applied) Trace.TraceWarning("The exam window's capture state could not be set.");
        }
    }
}

namespace Briraria.Desktop.Platform
{
    /// <summary>
    /// Windows: keeps the exam window in the foreground while on, bringing it back every 100 ms,
    /// and brings it back once on request.
    /// </summary>
    internal static class ForegroundKeeper
    {
        private static volatile bool s_on;
        private static Timer? s_timer;

        public static void SetActive(bool on)
        {
            s_on = on;
            if (!on)
            {
                s_timer?.Dispose();
                s_timer = null;
            }
            else if (OperatingSystem.IsWindows())
            {
                s_timer ??= new Timer(_ => Reassert(), null, 0, 100);
            }
        }

        public static void Reassert()
        {
            if (!s_on || !OperatingSystem.IsWindows()) return;
            // Runs every 100 ms while on, so the process object is let go each time.
            using var process = Process.GetCurrentProcess();
            var own = process.MainWindowHandle;
            if (own != 0 && GetForegroundWindow() != own) SetForegroundWindow(own);
        }

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint window);
    }

    /// <summary>
    /// Windows: the policy of what may be opened while the exam runs. Task Manager is turned off
    /// through the user's system policy, and the previous value is put back at shutdown.
    /// </summary>
    internal static class TaskManagerPolicy
    {
        private const string PolicyKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string TaskManager = "DisableTaskMgr";
        private static readonly object Gate = new();
        private static bool s_active;
        private static object? s_previous;

        public static void Apply(bool locksCommandKeys, bool allowClipboardBroker, bool windowedOnWindows)
        {
            if (!OperatingSystem.IsWindows()) return;
            lock (Gate)
            {
                if (s_active) return;
                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(PolicyKey);
                    s_previous = key.GetValue(TaskManager);
                    key.SetValue(TaskManager, 1, Microsoft.Win32.RegistryValueKind.DWord);
                    s_active = true;
                }
                catch (Exception)
                {
                    // Without the right to set the policy the exam goes on without it.
                }
            }
        }

        public static void Restore()
        {
            if (!OperatingSystem.IsWindows()) return;
            lock (Gate)
            {
                if (!s_active) return;
                s_active = false;
                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(PolicyKey);
                    if (s_previous is null) key.DeleteValue(TaskManager, throwOnMissingValue: false);
                    else key.SetValue(TaskManager, s_previous);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
