/*
 * Keeps process-wide, lock-guarded state for one shared keyboard grab: a holder count, the bound
 * Connection, and the input mode it was bound for. A caller calls Enter to join and learn whether
 * it must install a connection itself, then Bind to record what it installed. Leave hands the
 * connection back only to the last holder, for teardown. RememberInput and TakeInput park and
 * return one set of suspended input objects, and TryBeginReplay with EndReplay lets only one
 * replay run at a time on the grabbed window.
 */
using System.Threading;

namespace Briraria.Host.Contracts;

internal static class LinuxKeyboardLease
{
    private static readonly Lock Gate = new();
    private static int _holders;
    /// <summary>
    /// The value -1 means nothing is bound, and 0 or 1 mirrors allowInputMethod, so Enter with the
    /// other mode asks for a reinstall.
    /// </summary>
    private static int _mode = -1;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked, because EndReplay clears it without
    /// taking Gate.
    /// </summary>
    private static int _replaying;
    private static Connection _connection;
    /// <summary>
    /// While this is set, later RememberInput calls are ignored, so the first saved set survives
    /// until TakeInput.
    /// </summary>
    private static bool _inputSuspended;
    private static object? _inputHost;
    private static object? _savedIme;
    private static object? _savedImeControl;
    private static nint _savedXic;
    public static bool ActiveGrab
    {
        get
        {
            lock (Gate)
                return _connection.Grabbed && _connection.Display != 0;
        }
    }
    public static void Enter(bool allowInputMethod, out bool install, out Connection connection)
    {
        var mode = allowInputMethod ? 1 : 0;
        lock (Gate)
        {
            _holders++;
            // For example, if a connection is bound with mode 0, Enter(true) returns install true;
            // the holder count rises either way.
            install = _connection.Display == 0 || _mode != mode;
            connection = _connection;
        }
    }
    public static void Bind(Connection connection, bool allowInputMethod)
    {
        lock (Gate)
        {
            _connection = connection;
            _mode = allowInputMethod ? 1 : 0;
        }
    }
    public static void Detach()
    {
        lock (Gate)
        {
            _connection = default;
            _mode = -1;
        }
    }
    public static bool Leave(out Connection connection)
    {
        lock (Gate)
        {
            // The guard keeps an unmatched Leave from driving the count below zero.
            if (_holders > 0)
                _holders--;
            if (_holders > 0)
            {
                connection = default;
                return false;
            }
            _holders = 0;
            connection = _connection;
            _connection = default;
            _mode = -1;
            // Only the last holder gets here, and it gets true only if a connection was bound, so
            // that caller owns its teardown.
            return connection.Display != 0;
        }
    }

    public static void RememberInput(object? host, object? ime, object? control, nint xic)
    {
        lock (Gate)
        {
            if (_inputSuspended)
                return;
            _inputSuspended = true;
            _inputHost = host;
            _savedIme = ime;
            _savedImeControl = control;
            _savedXic = xic;
        }
    }

    public static bool TakeInput(out object? host, out object? ime, out object? control, out nint xic)
    {
        lock (Gate)
        {
            if (!_inputSuspended)
            {
                host = null;
                ime = null;
                control = null;
                xic = 0;
                return false;
            }

            _inputSuspended = false;
            host = _inputHost;
            ime = _savedIme;
            control = _savedImeControl;
            xic = _savedXic;
            _inputHost = null;
            _savedIme = null;
            _savedImeControl = null;
            _savedXic = 0;
            return true;
        }
    }

    public static bool TryBeginReplay(out nint display, out nint window)
    {
        lock (Gate)
        {
            // Because of short-circuit evaluation, the flag is claimed only after the grab checks
            // pass, so a failed check leaves _replaying untouched.
            if (!_connection.Grabbed || _connection.Display == 0 || _connection.Window == 0 ||
                Interlocked.CompareExchange(ref _replaying, 1, 0) != 0)
            {
                display = 0;
                window = 0;
                return false;
            }
            display = _connection.Display;
            window = _connection.Window;
            return true;
        }
    }

    /// <summary>
    /// Until this runs after a successful TryBeginReplay, every later TryBeginReplay returns false.
    /// </summary>
    public static void EndReplay() => Interlocked.Exchange(ref _replaying, 0);

    internal readonly record struct Connection(nint Display, nint Root, nint Window, bool CloseDisplay, bool Grabbed);
}
