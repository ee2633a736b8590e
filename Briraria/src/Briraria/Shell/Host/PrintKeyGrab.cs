/*
 * Installs X11 passive grabs on the root window for the key mapped to the Print keysym, so its
 * presses go to this client rather than other applications, and removes them later. TryArm opens a
 * display connection, grabs the key under many modifier and lock combinations and records success
 * in _status; ReleaseIfArmed ungrabs and closes the connection. Both do nothing off Linux or when
 * LinuxExamSession.IsMediaWindow is true, and both hold Gate, so the display handle and status
 * change together. Around the X calls a no-op error handler is installed and the previous handler
 * restored afterwards.
 */
using System.Runtime.InteropServices;
using Briraria.Shell.Resources;
using Briraria.Shell.Services;

namespace Briraria.Shell.Host;

internal static class PrintKeyGrab
{
    private const int GrabsInstalled = 1;
    private const uint ShiftMask = 1 << 0;
    private const uint LockMask = 1 << 1;
    private const uint ControlMask = 1 << 2;
    private const uint Mod1Mask = 1 << 3;
    private const uint Mod2Mask = 1 << 4;
    private const uint Mod4Mask = 1 << 6;
    /// <summary>
    /// Keysym of the Print key in the X11 keysym table.
    /// </summary>
    private const nuint PrintKeysym = 0xFF61;
    /// <summary>
    /// X11 AnyModifier; ReleaseIfArmed uses it to drop the grab for every modifier combination in
    /// one request.
    /// </summary>
    private const uint X11AnyModifier = 1 << 15;
    private static readonly object Gate = new();
    /// <summary>
    /// Returning 0 keeps X protocol errors, such as a grab already held by another client, away
    /// from the default Xlib handler, which ends the process; the static field also keeps the
    /// delegate alive while native code holds its pointer.
    /// </summary>
    private static readonly XErrorHandler AlwaysSuccessfulError = static (_, _) => 0;
    private static int _status;
    private static nint _display;

    [DllImport("libX11.so.6", EntryPoint = "XOpenDisplay")]
    private static extern nint XOpenDisplay(string? display);

    [DllImport("libX11.so.6", EntryPoint = "XDefaultRootWindow")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XSetErrorHandler")]
    private static extern nint XSetErrorHandler(XErrorHandler handler);

    /// <summary>
    /// Same native entry bound with an nint parameter so the handler pointer returned earlier can
    /// be passed back unchanged.
    /// </summary>
    [DllImport("libX11.so.6", EntryPoint = "XSetErrorHandler")]
    private static extern nint XRestoreErrorHandler(nint previous);

    [DllImport("libX11.so.6", EntryPoint = "XGrabKey")]
    private static extern int XGrabKey(
        nint display,
        int keycode,
        uint modifiers,
        nint grabWindow,
        int ownerEvents,
        int pointerMode,
        int keyboardMode);

    [DllImport("libX11.so.6", EntryPoint = "XKeysymToKeycode")]
    private static extern uint XKeysymToKeycode(nint display, nuint keysym);

    [DllImport("libX11.so.6", EntryPoint = "XFlush")]
    private static extern int XFlush(nint display);

    [DllImport("libX11.so.6", EntryPoint = "XSync")]
    private static extern int XSync(nint display, bool discard);

    [DllImport("libX11.so.6", EntryPoint = "XUngrabKey")]
    private static extern int XUngrabKey(
        nint display,
        int keycode,
        uint modifiers,
        nint grabWindow);

    [DllImport("libX11.so.6", EntryPoint = "XCloseDisplay")]
    private static extern int XCloseDisplay(nint display);

    public static bool TryArm()
    {
        if (!OperatingSystem.IsLinux() || LinuxExamSession.IsMediaWindow())
        {
            return false;
        }

        lock (Gate)
        {
            if (_status == GrabsInstalled)
            {
                return true;
            }

            InstallGrabs();
            return _status == GrabsInstalled;
        }
    }

    public static void ReleaseIfArmed()
    {
        if (!OperatingSystem.IsLinux()
            || LinuxExamSession.IsMediaWindow())
        {
            return;
        }

        lock (Gate)
        {
            var display = _display;
            // Fields are reset before any native call, so a later TryArm opens a fresh connection
            // even if ungrabbing fails.
            _display = 0;
            _status = 0;
            if (display == 0)
            {
                return;
            }

            var priorHandler = XSetErrorHandler(AlwaysSuccessfulError);
            try
            {
                var root = XDefaultRootWindow(display);
                // Keycode 0 is X11 AnyKey, so every key grab this connection holds on the root
                // window is removed.
                XUngrabKey(display, 0, X11AnyModifier, root);
                XFlush(display);
                // XSync waits for the server to process the requests, so their errors arrive while
                // the no-op handler is still installed and before the connection closes.
                XSync(display, false);
                XCloseDisplay(display);
            }
            catch (Exception)
            {
            }
            finally
            {
                XRestoreErrorHandler(priorHandler);
            }
        }
    }

    private static void InstallGrabs()
    {
        if (_display == 0)
        {
            // Without this environment variable there is no display to connect to, and _status
            // stays 0, so TryArm returns false.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(ProtectedStrings.S020())))
            {
                return;
            }

            // A null name makes Xlib pick the display from the environment.
            _display = XOpenDisplay(null);
            if (_display == 0)
            {
                return;
            }
        }

        var root = XDefaultRootWindow(_display);
        var priorHandler = XSetErrorHandler(AlwaysSuccessfulError);
        try
        {
            foreach (var modifier in new[] { 0u, ShiftMask, ControlMask, Mod1Mask, Mod4Mask, ShiftMask | ControlMask })
            {
                GrabPrintKey(_display, root, modifier);
            }

            XFlush(_display);
            XSync(_display, false);
            // Set even if single grabs failed, since the handler swallows their errors; it means
            // the requests were sent and synced.
            _status = GrabsInstalled;
        }
        finally
        {
            XRestoreErrorHandler(priorHandler);
        }
    }

    private static void GrabPrintKey(nint display, nint root, uint modifiers)
    {
        var keycode = (int)XKeysymToKeycode(display, PrintKeysym);
        // Keycode 0 means no key is mapped to Print, so nothing is grabbed although InstallGrabs
        // still marks the grabs installed.
        if (keycode == 0)
        {
            return;
        }

        // X grabs match the exact modifier state, so each combination is repeated with LockMask
        // and Mod2Mask set; six modifier sets times four lock states gives 24 grabs.
        foreach (var lockModifier in new[] { 0u, LockMask, Mod2Mask, LockMask | Mod2Mask })
        {
            // ownerEvents 0, and 1 for both modes is GrabModeAsync, so pointer and keyboard events
            // keep flowing during the grab.
            XGrabKey(display, keycode, modifiers | lockModifier, root, 0, 1, 1);
        }
    }

    /// <summary>
    /// Cdecl matches the calling convention Xlib uses to call error handlers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int XErrorHandler(nint display, nint eventPointer);
}
