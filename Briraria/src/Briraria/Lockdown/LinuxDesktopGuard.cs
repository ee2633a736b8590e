/*
 * Provides the Linux desktop measures for the lockdown: a one-time check of whether the host
 * already applied protection, which turns most measures off, and a check for the command-line
 * tools they need. It also clears X11 and Wayland selections and uses wmctrl to hide or restore
 * the active window in the task switcher. Tools are found through LinuxToolLocator and run with a
 * short timeout. On X11, selections are cleared by a background thread with its own display
 * connection, and the tools are used while that thread is not ready or has failed.
 */
using Briraria.Desktop.Platform;
using Briraria.Host.Contracts;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Briraria.Lockdown;

internal static class LinuxDesktopGuard
{
    /// <summary>
    /// 0 = not ready, 1 = display open and waiting for signals, 2 = failed; only 1 lets
    /// TryClaimSelections succeed.
    /// </summary>
    private static int s_shieldState;
    /// <summary>
    /// Set once, so the shield thread is started at most once per process.
    /// </summary>
    private static int s_shieldStarted;
    /// <summary>
    /// Turned off for good after the first failed Wayland primary-selection clear, so that clear is
    /// not tried again.
    /// </summary>
    private static bool s_pasteCheckEnabled = true;
    /// <summary>
    /// Each Set wakes the shield thread for one round; being auto-reset, several Sets before it
    /// wakes still give one round.
    /// </summary>
    private static readonly AutoResetEvent s_shieldSignal = new(false);
    /// <summary>
    /// Read once, when the type is initialized.
    /// </summary>
    private static readonly bool s_protectionAppliedByHost = ReadHostProtection();

    internal static bool IsHostProtected()
    {
        return s_protectionAppliedByHost;
    }

    [DllImport("libX11.so.6", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint XOpenDisplay(string? displayName);

    [DllImport("libX11.so.6", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint XInternAtom(
        nint display,
        string atomName,
        bool onlyIfExists);

    [DllImport("libX11.so.6", CallingConvention = CallingConvention.Cdecl)]
    private static extern int XSetSelectionOwner(
        nint display,
        nint selection,
        nint owner,
        nint time);

    [DllImport("libX11.so.6", CallingConvention = CallingConvention.Cdecl)]
    private static extern int XFlush(nint display);

    public static string? FindTool(string name)
    {
        return LinuxToolLocator.Find(name);
    }

    public static bool HasTool(string name)
    {
        return FindTool(name) is not null;
    }

    /// <summary>
    /// Returns the first missing requirement as a StudentFault string, or null. The checks run in
    /// order: wmctrl, then wl-copy or xclip, then env when under Wayland. Nothing is required off
    /// Linux or when the host protects the session.
    /// </summary>
    public static string? CheckPrerequisites()
    {
        if (!OperatingSystem.IsLinux() || IsHostProtected())
        {
            return null;
        }

        if (!HasTool("wmctrl"))
        {
            return StudentFault.LinuxHidePrograms;
        }

        if (!HasTool("wl-copy") && !HasTool("xclip"))
        {
            return StudentFault.LinuxClipboardTool;
        }

        return !string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")) &&
            !HasTool("env")
                ? StudentFault.LinuxWaylandClipboard
                : null;
    }

    /// <summary>
    /// With DISPLAY set, the X11 shield is tried first, and the tools run only when it is not
    /// ready; wl-copy is preferred over xclip. With WAYLAND_DISPLAY set, wl-copy also runs through
    /// env, separately from the X11 path, so both paths can run in one call.
    /// </summary>
    public static void ClearSelections()
    {
        if (!OperatingSystem.IsLinux() || IsHostProtected())
        {
            return;
        }

        // The call that starts the shield thread may find it not yet ready and then falls back to
        // the tools.
        if (!string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("DISPLAY")) &&
            !TryClaimSelections())
        {
            if (HasTool("wl-copy"))
            {
                RunTool("wl-copy", ["--clear"]);
                RunTool("wl-copy",
                  ["--primary", "--clear"]);
            }
            else if (HasTool("xclip"))
            {
                // Closed input gives each selection empty content.
                RunTool("xclip", ["-selection", "clipboard", "-i"]);
                RunTool("xclip",
                  ["-selection", "primary", "-i"]);
            }
        }

        if (!string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")) &&
            HasTool("env"))
        {
            RunTool("env", ["wl-copy", "--clear"]);
            // Only the primary clear through env stops after its first failure; the clipboard
            // clear runs every time.
            if (s_pasteCheckEnabled &&
                !RunTool("env",
                    ["wl-copy", "--primary", "--clear"]))
            {
                s_pasteCheckEnabled = false;
            }
        }
    }

    public static void RestoreWindow(nint handle)
    {
        Desktop.Platform.LinuxFocusProxy.Stabilize(handle);
    }

    public static void HideTaskSwitcher()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        if (!IsHostProtected() &&
            !string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("DISPLAY")))
        {
            // Keeps the active window, the exam window while it is locked, out of the task
            // switcher and the pager.
            RunTool("wmctrl", ["-r", ":ACTIVE:", "-b", "add,skip_taskbar,skip_pager"]);
        }
    }

    public static void RestoreTaskSwitcher()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        if (!IsHostProtected() &&
            !string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("DISPLAY")))
        {
            RunTool("wmctrl", ["-r", ":ACTIVE:", "-b", "remove,skip_taskbar,skip_pager"]);
        }
    }

    /// <summary>
    /// Returns true only when the tool is found, starts and exits with code 0 within 300 ms.
    /// Otherwise its process tree is killed and given 200 ms more, and false is returned. Any
    /// exception also gives false.
    /// </summary>
    private static bool RunTool(
        string name,
        string[] arguments)
    {
        var path = FindTool(name);
        if (path is null)
        {
            return false;
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            // Standard input is closed at once, so a tool that reads it sees end of input and does
            // not wait.
            process.StandardInput.Close();
            if (!process.WaitForExit(300))
            {
                try
                {
                    process.Kill(true);
                }
                catch (Exception)
                {
                }

                _ = process.WaitForExit(200);
                return false;
            }

            return process.ExitCode == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts the shield thread on first use and signals it once it is ready. Returns false while
    /// the thread is starting or after it has failed, leaving the caller to use the tools.
    /// </summary>
    private static bool TryClaimSelections()
    {
        if (Interlocked.Exchange(ref s_shieldStarted, 1) == 0)
        {
            new Thread(RunSelectionShield)
            {
                IsBackground = true,
                Name = "Briraria.X11SelectionShield"
            }.Start();
        }

        if (Volatile.Read(in s_shieldState) != 1)
        {
            return false;
        }

        _ = s_shieldSignal.Set();
        return true;
    }

    /// <summary>
    /// Opens its own display connection and then loops for good. On each signal it sets the owner
    /// of the selection with atom 1, and of CLIPBOARD if that atom was interned, to 0, then
    /// flushes. A failed open or any exception sets state 2 permanently. The thread is a background
    /// thread, so the endless wait does not keep the process alive.
    /// </summary>
    private static void RunSelectionShield()
    {
        try
        {
            var display = XOpenDisplay(null);
            if (display == 0)
            {
                Volatile.Write(ref s_shieldState, 2);
                return;
            }

            var clipboard = XInternAtom(display, "CLIPBOARD", false);
            Volatile.Write(ref s_shieldState, 1);
            while (s_shieldSignal.WaitOne())
            {
                _ = XSetSelectionOwner(display, 1, 0, 0);
                if (clipboard != 0)
                {
                    _ = XSetSelectionOwner(display, clipboard, 0, 0);
                }
                _ = XFlush(display);
            }
        }
        catch (Exception)
        {
            Volatile.Write(ref s_shieldState, 2);
        }
    }

    /// <summary>
    /// Uses reflection to look up a public static property by name in the assembly that defines
    /// ExamSessionControl; a missing type or property, a non-bool value or any exception yields
    /// false.
    /// </summary>
    private static bool ReadHostProtection()
    {
        try
        {
            System.Reflection.PropertyInfo? property =
                typeof(ExamSessionControl).Assembly
                    .GetType("Briraria.Host.ExamingProtection")?
                    .GetProperty(
                        "IsTakeScreenshotPreventionApplied",
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public);
            return property?.GetValue(null) is bool applied &&
                   applied;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
