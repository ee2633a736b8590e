/*
 * Locks the keyboard on X11 by grabbing it for the exam window on a second Xlib connection, and a
 * background thread resends that connection's key events to the window. Acquire checks the display
 * and the window handle, disposes the caller's earlier protection and enters the shared
 * LinuxKeyboardLease. Only when the lease asks for an install does it drop any old connection,
 * grab, bind and start the pump. Dispose leaves the lease, tears the grab down when Leave returns
 * true, and turns back on an input method that DisableInputMethod turned off.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Briraria.Host.Contracts;
using Briraria.Lockdown;

namespace Briraria.Desktop.Platform;

/// <summary>
/// The Linux keyboard lock: an X11 keyboard grab on the exam window, held on a connection of its
/// own whose key events are replayed to the window, with the holder and the suspended input-method
/// state kept in <see cref="LinuxKeyboardLease"/>. strict is the allow-input-method mode.
/// </summary>
internal sealed class LinuxKeyboardGrab : IDisposable
{
    private const int GrabModeAsync = 1;
    private const int GrabSuccess = 0;
    private const int KeyPress = 2;
    private const int KeyRelease = 3;
    private const long KeyPressMask = 1L << 0;
    private const long KeyReleaseMask = 1L << 1;
    /// <summary>
    /// Byte offset of the window field in an XKeyEvent on a 64-bit system: the type, serial,
    /// send_event and display fields come first, each padded to 8 bytes.
    /// </summary>
    private const int WindowOffset = 32;

    /// <summary>
    /// One pump serves the whole process; s_stop is volatile so the pump thread sees StopPump's
    /// write without a lock.
    /// </summary>
    private static Thread? s_pump;
    private static volatile bool s_stop;

    private readonly bool _strict;
    /// <summary>
    /// Starts at 1 and is swapped to 0 once, so a second Dispose returns early instead of leaving
    /// the lease twice.
    /// </summary>
    private int _held = 1;

    private LinuxKeyboardGrab(bool strict)
    {
        _strict = strict;
    }

    public bool IsHeld() => Volatile.Read(ref _held) == 1 && LinuxKeyboardLease.ActiveGrab;

    public bool IsStrict() => _strict;

    /// <summary>Ctrl+Alt+Delete reaches the window only through the grab, so it is swallowed while held.</summary>
    public bool SwallowsCtrlAltDelete() => IsHeld();

    /// <summary>
    /// Without input methods: turns the window's input method off, remembering it for Dispose, and
    /// raises the window with the focus proxy.
    /// </summary>
    public static void DisableInputMethod(Window window)
    {
        // Remembered only when it was on, so Dispose re-enables it only if this call switched it
        // off.
        if (InputMethod.GetIsInputMethodEnabled(window))
        {
            LinuxKeyboardLease.RememberInput(window, true, null, 0);
            InputMethod.SetIsInputMethodEnabled(window, false);
        }

        LinuxFocusProxy.Apply(window);
    }

    public static string? Acquire(Window window, ref LinuxKeyboardGrab? protection, bool strict)
    {
        // With no DISPLAY there is no X server to grab on; WAYLAND_DISPLAY only decides which
        // fault is reported.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            return string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"))
                ? StudentFault.LinuxKeyboardNoDesktop
                : StudentFault.LinuxKeyboardWayland;
        }

        var handle = window.TryGetPlatformHandle();
        // XGrabKeyboard needs an X window id, so a zero handle or a handle of another descriptor
        // kind is refused before the lease is touched.
        if (handle is null || handle.Handle == 0 || handle.HandleDescriptor != "XID")
        {
            return StudentFault.LinuxKeyboardNoDesktop;
        }

        // The earlier protection leaves the lease before this call enters it, and protection stays
        // null if the grab below fails.
        protection?.Dispose();
        protection = null;
        LinuxKeyboardLease.Enter(strict, out var install, out var current);
        if (install)
        {
            if (current.Display != 0)
            {
                // The old pump is stopped before its display is closed, so it never reads from a
                // closed connection.
                StopPump();
                Release(current);
            }

            var display = XOpenDisplay(null);
            if (display == 0 || XGrabKeyboard(display, handle.Handle, true, GrabModeAsync, GrabModeAsync, 0) != GrabSuccess)
            {
                // On failure the display is closed and the lease is detached and left again, so a
                // later Acquire starts with no grab.
                if (display != 0) XCloseDisplay(display);
                LinuxKeyboardLease.Detach();
                LinuxKeyboardLease.Leave(out _);
                return StudentFault.LinuxGrabFailed;
            }

            XFlush(display);
            LinuxKeyboardLease.Bind(new LinuxKeyboardLease.Connection(display, XDefaultRootWindow(display), handle.Handle, true, true), strict);
            StartPump(display);
        }

        protection = new LinuxKeyboardGrab(strict);
        // Without input methods the desktop tools must be there too, so that their fault is shown.
        return strict ? null : LinuxDesktopGuard.CheckPrerequisites();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _held, 0) == 0) return;
        // Leave hands back the connection only when the grab must come down.
        if (LinuxKeyboardLease.Leave(out var connection))
        {
            StopPump();
            Release(connection);
        }

        // Posted so that the property is set on Avalonia's UI thread, whatever thread Dispose runs
        // on.
        if (LinuxKeyboardLease.TakeInput(out var host, out var ime, out _, out _) && host is Window window && ime is true)
        {
            Dispatcher.UIThread.Post(() => InputMethod.SetIsInputMethodEnabled(window, true));
        }
    }

    private static void Release(LinuxKeyboardLease.Connection connection)
    {
        // Ungrabs only a grabbed connection and closes only one it owns; the flush sends the
        // ungrab before any close.
        if (connection.Grabbed) XUngrabKeyboard(connection.Display, 0);
        XFlush(connection.Display);
        if (connection.CloseDisplay) XCloseDisplay(connection.Display);
    }

    /// <summary>
    /// The grab sends every key to this connection, so a pump hands each one on to the exam window.
    /// </summary>
    private static void StartPump(nint display)
    {
        s_stop = false;
        s_pump = new Thread(() => Pump(display)) { IsBackground = true, Name = "Briraria keyboard grab" };
        s_pump.Start();
    }

    private static void StopPump()
    {
        s_stop = true;
        s_pump?.Join(1000);
        s_pump = null;
    }

    private static void Pump(nint display)
    {
        // 192 bytes holds the XEvent union, 24 longs on a 64-bit system; the buffer is reused for
        // every event and freed when the loop ends.
        var xEvent = Marshal.AllocHGlobal(192);
        try
        {
            while (!s_stop)
            {
                // Polling XPending instead of blocking in XNextEvent lets the loop see s_stop
                // within about 5 ms.
                if (XPending(display) == 0)
                {
                    Thread.Sleep(5);
                    continue;
                }

                XNextEvent(display, xEvent);
                var type = Marshal.ReadInt32(xEvent);
                // Other event types are dropped, and so is a key when the lease gives no replay
                // target.
                if ((type != KeyPress && type != KeyRelease) || !LinuxKeyboardLease.TryBeginReplay(out var target, out var window))
                {
                    continue;
                }

                try
                {
                    // Readdresses the event to the exam window, then sends it on the target
                    // connection with the mask that matches its type.
                    Marshal.WriteIntPtr(xEvent, WindowOffset, window);
                    XSendEvent(target, window, true, type == KeyPress ? KeyPressMask : KeyReleaseMask, xEvent);
                    XFlush(target);
                }
                finally
                {
                    // Runs even if sending throws, so every successful TryBeginReplay is paired
                    // with one EndReplay.
                    LinuxKeyboardLease.EndReplay();
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(xEvent);
        }
    }

    [DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(string? name);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(nint display);

    [DllImport("libX11.so.6")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XGrabKeyboard(nint display, nint window, bool ownerEvents, int pointerMode, int keyboardMode, nint time);

    [DllImport("libX11.so.6")]
    private static extern int XUngrabKeyboard(nint display, nint time);

    [DllImport("libX11.so.6")]
    private static extern int XFlush(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XPending(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XNextEvent(nint display, nint xEvent);

    [DllImport("libX11.so.6")]
    private static extern int XSendEvent(nint display, nint window, bool propagate, long eventMask, nint xEvent);
}
