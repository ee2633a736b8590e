/*
 * Forces keyboard focus onto an Avalonia window on Linux through Xlib and, where available, the
 * wmctrl tool. Apply opens its own X display connection and runs a fixed sequence under a no-op
 * error handler: mark the window as accepting input, write its id into a root-window property,
 * focus either the window or a child whose class is FocusProxy, flush, then call Stabilize.
 * Stabilize runs wmctrl on a background task to activate the window. A static flag lets only one
 * wmctrl run be in flight at a time. The previous error handler and the display connection are
 * restored or closed in every case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Briraria.Host.Contracts;

namespace Briraria.Desktop.Platform;

internal static class LinuxFocusProxy
{
    /// <summary>
    /// Bit in WMHints.flags that says the input field is set, per the Xlib hint flags.
    /// </summary>
    internal const long InputHint = 1L;
    private const int RevertToParent = 2;
    private const int CurrentTime = 0;
    private const string WindowName = "FocusProxy";
    /// <summary>
    /// Zero when idle and one while a wmctrl run started by Stabilize has not finished; swapped
    /// atomically.
    /// </summary>
    private static int _stabilizing;

    /// <summary>
    /// Returning zero makes Xlib skip its default handling of errors. Holding the delegate in a
    /// static field keeps it reachable while native code holds the pointer.
    /// </summary>
    private static readonly ErrorHandler IgnoreError = (_, _) => 0;

    [DllImport("libX11.so.6", EntryPoint = "XOpenDisplay")]
    private static extern nint XOpenDisplay(string? displayName);

    [DllImport("libX11.so.6", EntryPoint = "XCloseDisplay")]
    private static extern int XCloseDisplay(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XFlush")]
    private static extern int XFlush(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XGetWMHints")]
    private static extern nint XGetWMHints(nint display, nint window);

    [DllImport("libX11.so.6", EntryPoint = "XSetWMHints")]
    private static extern int XSetWMHints(nint display, nint window, ref WMHints hints);

    [DllImport("libX11.so.6", EntryPoint = "XFree")]
    private static extern int XFree(nint data);

    [DllImport("libX11.so.6", EntryPoint = "XSetInputFocus")]
    private static extern int XSetInputFocus(nint display, nint focus, int revertTo, nint time);

    [DllImport("libX11.so.6", EntryPoint = "XDefaultRootWindow")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XInternAtom")]
    private static extern nint XInternAtom(nint display, string atomName, bool onlyIfExists);

    [DllImport("libX11.so.6", EntryPoint = "XChangeProperty")]
    private static extern int XChangeProperty(nint display, nint window, nint property, nint type, int format, int mode, ref nint data, int elementCount);

    [DllImport("libX11.so.6", EntryPoint = "XQueryTree")]
    private static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out uint count);

    [DllImport("libX11.so.6", EntryPoint = "XGetClassHint")]
    private static extern int XGetClassHint(nint display, nint window, out ClassHint hint);

    [DllImport("libX11.so.6", EntryPoint = "XSetErrorHandler")]
    private static extern nint XSetErrorHandler(ErrorHandler handler);

    [DllImport("libX11.so.6", EntryPoint = "XSetErrorHandler")]
    private static extern nint XSetErrorHandler(nint handler);

    public static void Apply(Window window)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        var target = window.TryGetPlatformHandle();
        var windowHandle = target?.Handle ?? 0;
        // Only X11 handles are usable here; a handle of another kind, or a zero handle, ends the
        // call with nothing changed.
        if (windowHandle == 0 || !string.Equals(target!.HandleDescriptor, "XID", StringComparison.Ordinal))
        {
            return;
        }

        var display = XOpenDisplay(null);
        if (display == 0)
        {
            return;
        }

        // Installed before any request so X errors raised by the calls below are ignored rather
        // than ending the process; the old handler is put back in finally.
        var previousErrorHandler = XSetErrorHandler(IgnoreError);
        try
        {
            SetInputHint(display, windowHandle);
            PublishOnRoot(display, windowHandle);
            // The focus target is a FocusProxy child when one is found, otherwise the window
            // itself.
            XSetInputFocus(display, AdvertiseChildren(display, windowHandle), RevertToParent, CurrentTime);
            // Xlib buffers requests, so flushing sends them to the server before wmctrl is
            // started.
            XFlush(display);
            Stabilize(windowHandle);
        }
        catch (Exception)
        {
        }
        finally
        {
            XSetErrorHandler(previousErrorHandler);
            try { XCloseDisplay(display); }
            catch (Exception) { }
        }
    }

    public static void Stabilize(nint windowHandle)
    {
        if (!OperatingSystem.IsLinux() || LinuxUsb.Active || windowHandle == 0)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            return;
        }

        // If the flag was already one, another run is in flight and this call does nothing; the
        // task's finally block resets it.
        if (Interlocked.Exchange(ref _stabilizing, 1) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                var path = Lockdown.LinuxToolLocator.Find("wmctrl");
                if (path is null)
                {
                    return;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true
                };
                startInfo.ArgumentList.Add("-i");
                startInfo.ArgumentList.Add("-a");
                // The handle is cut to 32 bits and written as eight hex digits, so 0x3a00007
                // becomes 0x03a00007.
                startInfo.ArgumentList.Add("0x" + unchecked((uint)windowHandle).ToString("x8"));
                using var process = Process.Start(startInfo);
                if (process is null)
                {
                    return;
                }
                // Closing stdin right away means wmctrl cannot block waiting for input.
                process.StandardInput.Close();
                using var cancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(300));
                // A run still going after 300 ms is cancelled, and the process and its children
                // are killed.
                try { await process.WaitForExitAsync(cancellation.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { try { process.Kill(true); } catch (Exception) { } }
            }
            catch (Exception)
            {
            }
            finally
            {
                Interlocked.Exchange(ref _stabilizing, 0);
            }
        });
    }

    internal static void SetInputHint(nint display, nint window)
    {
        if (display == 0 || window == 0)
        {
            return;
        }

        var existingHints = XGetWMHints(display, window);
        // Existing hints are copied so the other fields survive the update. With no hints, the
        // copy starts from all-zero fields.
        var hints = existingHints == 0 ? default : Marshal.PtrToStructure<WMHints>(existingHints);
        if (existingHints != 0)
        {
            // The struct was allocated by Xlib, so it is freed once copied.
            XFree(existingHints);
        }

        hints = FocusInput(hints);
        XSetWMHints(display, window, ref hints);
    }

    internal static void PublishOnRoot(nint display, nint window)
    {
        if (display == 0 || window == 0)
        {
            return;
        }

        var root = XDefaultRootWindow(display);
        var net = XInternAtom(display, "_NET_WM_STATE", false);
        var above = XInternAtom(display, "_NET_WM_STATE_ABOVE", false);
        if (root == 0 || net == 0 || above == 0)
        {
            return;
        }
        var value = window;
        // Writes the window id as one 32-bit item, with _NET_WM_STATE_ABOVE as the property type.
        // Mode 0 replaces any value the property held.
        XChangeProperty(display, root, net, above, 32, 0, ref value, 1);
    }

    internal static WMHints FocusInput(WMHints hints)
    {
        // Sets the InputHint bit without clearing other flags, so an incoming value of 4 becomes
        // 5.
        hints.flags = (nint)(hints.flags.ToInt64() | 1);
        hints.input = 1;
        return hints;
    }

    /// <summary>
    /// Returns the handle of the first child whose class is exactly FocusProxy and is nonzero; with
    /// no match, or with no children, the given group value is returned.
    /// </summary>
    internal static nint InitialGroup(nint group, IEnumerable<(nint handle, string? classValue)> children)
    {
        foreach (var (handle, classValue) in children)
        {
            if (string.Equals(classValue, WindowName, StringComparison.Ordinal) && handle != 0)
            {
                return handle;
            }
        }

        return group;
    }

    internal static nint AdvertiseChildren(nint display, nint window)
    {
        // A failed query or a window with no children leaves the window itself as the focus
        // target.
        if (XQueryTree(display, window, out _, out _, out var children, out var count) == 0 || children == 0 || count == 0)
        {
            return window;
        }

        try
        {
            // At most the first 32 children are checked; for 40 children, only indexes 0 to 31 are
            // read.
            var first = (int)Math.Min(count, 32u);
            var observed = new List<(nint handle, string? classValue)>(first);
            for (var index = 0; index < first; index++)
            {
                var child = Marshal.ReadIntPtr(children, index * IntPtr.Size);
                observed.Add((child, ClassName(display, child)));
            }

            return InitialGroup(window, observed);
        }
        finally
        {
            // The child array comes from Xlib and is freed even if a class lookup throws.
            XFree(children);
        }
    }

    private static string? ClassName(nint display, nint window)
    {
        if (window == 0 || XGetClassHint(display, window, out var value) == 0)
        {
            return null;
        }

        // The class string is copied into managed memory before both Xlib strings are freed.
        try { return value.res_class == 0 ? null : Marshal.PtrToStringAnsi(value.res_class); }
        finally
        {
            if (value.res_name != 0) { XFree(value.res_name); }
            if (value.res_class != 0) { XFree(value.res_class); }
        }
    }

    /// <summary>
    /// Laid out like Xlib's XWMHints, where long and pointer-sized fields map to nint, so it can be
    /// marshalled to and from native memory.
    /// </summary>
    internal struct WMHints
    {
        public nint flags;
        public int input;
        public int initial_state;
        public nint icon_pixmap;
        public nint icon_window;
        public int icon_x;
        public int icon_y;
        public nint icon_mask;
        public nint window_group;
    }

    private struct ClassHint
    {
        public nint res_name;
        public nint res_class;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ErrorHandler(nint display, nint errorEvent);
}
