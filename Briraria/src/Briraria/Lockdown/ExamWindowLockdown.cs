/*
 * Locks an Avalonia exam window into a fixed presentation and keeps it there. Start subscribes to
 * window, screen, key and closing events. Each Apply call turns a set of ExamSessionControl flags
 * into several settings: window state, topmost, the activation and task-switcher timers, capture
 * and task-manager policy, and input protection for each OS. Apply returns a fault string when
 * protection cannot be taken. Property and screen events feed a debounced bounds check and a state
 * restorer, and both run later on the UI dispatcher. Release undoes the window and protection
 * changes once; the first close is cancelled so that a foreground thread can restore the
 * task-manager policy before the window really closes.
 */
using Briraria.Desktop.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Briraria.Host.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Lockdown;

/// <summary>
/// Apply can be called again with new flags; topmost, activation, task-switcher hiding and input
/// protection each follow the latest flags and switch off when their flag is absent.
/// </summary>
internal sealed class ExamWindowLockdown : IDisposable
{
    private Window _window;
    /// <summary>
    /// Invoked whenever this class itself changes WindowState or Topmost, including delayed
    /// restores, so the caller can react to the new presentation.
    /// </summary>
    private readonly Action? _presentationChanged;
    /// <summary>
    /// Fires every 100 ms to re-assert activation on non-Windows systems while ReducedActivation is
    /// set.
    /// </summary>
    private readonly DispatcherTimer _activationTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100)
    };
    /// <summary>
    /// Fires every second to re-hide the window from the task switcher while HiddenFromTaskSwitcher
    /// is set.
    /// </summary>
    private readonly DispatcherTimer _taskSwitcherTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    private WindowsKeyboardHook? _keyboardHook;
    /// <summary>
    /// Panel handle from the macOS lock; 0 means none is held and ReleaseMacPanel has nothing to
    /// unlock.
    /// </summary>
    private nint _macPanelHandle;
    private LinuxKeyboardGrab? _linuxProtection;
    /// <summary>
    /// State the window must keep, FullScreen or Maximized; null turns off both the bounds check
    /// and the state restorer.
    /// </summary>
    private WindowState? _enforcedState;
    /// <summary>
    /// True while this class is changing WindowState itself or has a restore already posted, so
    /// OnPropertyChanged does not react to it.
    /// </summary>
    private bool _restoringState;
    /// <summary>
    /// Process-wide, so the ProcessExit cleanup is registered only once, whatever the number of
    /// instances.
    /// </summary>
    private static int s_processExitHooked;
    /// <summary>
    /// 0 = open, 1 = shutdown worker running, 2 = cleanup finished and the next Closing is allowed
    /// through.
    /// </summary>
    private int _closeState = 0;
    private int _released;
    /// <summary>
    /// Pixels a window may fall short of the screen area in each dimension and still count as
    /// covering it.
    /// </summary>
    private const int SizeTolerance = 48;
    /// <summary>
    /// 1 while an immediate bounds check is posted but not yet run, so repeated requests collapse
    /// into one.
    /// </summary>
    private int _boundsCheckQueued;
    private IDisposable? _boundsCheckTimer;
    /// <summary>
    /// Rectangles and start time of the mismatch being watched; a change in either rectangle
    /// restarts the 700 ms wait.
    /// </summary>
    private Avalonia.PixelRect _pendingScreenArea;
    private Avalonia.PixelRect _pendingWindowRect;
    private long _pendingSinceTicks;
    private bool _mismatchPending;
    /// <summary>
    /// Set once ForceBounds has run for the current mismatch; after that, further corrections wait
    /// until 5000 ms have passed.
    /// </summary>
    private bool _correctionApplied;
    /// <summary>
    /// Remembers whether hiding is in force, so RestoreTaskSwitcher runs only when something was
    /// hidden.
    /// </summary>
    private bool _hiddenFromTaskSwitcher;
    /// <summary>
    /// Each flag is set while a Linux background task for its timer is running, so later ticks do
    /// not start overlapping tasks.
    /// </summary>
    private int _activationRunning;
    private int _taskSwitcherRunning;

    public ExamWindowLockdown(
        Window window,
        Action? presentationChanged = null)
    {
        _window = window;
        _presentationChanged = presentationChanged;
    }

    /// <summary>
    /// Only subscribes handlers; nothing on the window changes until Apply runs. Returns this so
    /// construction and Start can be chained.
    /// </summary>
    public ExamWindowLockdown Start()
    {
        _activationTimer.Tick += this.OnActivationTick;
        _taskSwitcherTimer.Tick += OnTaskSwitcherTick;
        _window.PropertyChanged += this.OnPropertyChanged;
        _window.Screens.Changed += this.OnScreensChanged;
        // Tunnel routing with handledEventsToo lets OnKeyDown see Ctrl+Alt+Delete first, even if a
        // child control marks it handled.
        _window.AddHandler(
            InputElement.KeyDownEvent,
            this.OnKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        _window.Closing += this.OnClosing;

        HookProcessExit();
        return this;
    }

    private static void HookProcessExit()
    {
        if (Interlocked.Exchange(ref s_processExitHooked, 1) != 0)
        {
            return;
        }

        // Runs on process exit even when Dispose was never called, putting minimized windows,
        // keyboard hooks and the task-manager policy back.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            Briraria.Bootstrap.WindowShield.RestoreMinimized(IntPtr.Zero);
            WindowsKeyboardHook.StopAll();
            TaskManagerPolicy.Restore();
        };
    }

    /// <summary>
    /// The first close request is cancelled and starts the shutdown; ShutdownWorker then sets state
    /// 2 and closes again, and that second Closing passes through.
    /// </summary>
    private void OnClosing(
        object? sender,
        WindowClosingEventArgs e)
    {
        if (Volatile.Read(in _closeState) == 2)
        {
            return;
        }

        e.Cancel = true;
        // Only the request that moves the state from 0 to 1 starts the shutdown; requests made
        // while the worker runs are cancelled and ignored.
        if (Interlocked.CompareExchange(ref _closeState, 1, 0) != 0)
        {
            return;
        }

        Briraria.Bootstrap.WindowShield.RestoreMinimized(IntPtr.Zero);
        Release();

        // As a foreground thread it keeps the process alive until TaskManagerPolicy.Restore
        // finishes, even if the UI exits first.
        new Thread(ShutdownWorker)
        {
            IsBackground = false,
            Name = "Briraria.ExamLockdownShutdown"
        }.Start();

        // The window is hidden while the worker runs, on Windows and macOS only; a failing Hide is
        // ignored.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            try
            {
                _window.Hide();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Sets the window settings first, then capture and task-manager policy, and input protection
    /// last; the result is ApplyProtection's fault string, which is null when protection is held or
    /// not asked for.
    /// </summary>
    public string? Apply(
        ExamSessionControl controls,
        ExamSessionControl? brokerControls = null)
    {
        ApplyWindowState(controls);
        ApplyTopmost(controls);
        ApplyActivation(controls);
        ApplyTaskSwitcher(controls);

        var prePresentation = controls.HasFlag(ExamSessionControl.ApplyingPrePresentationControls);
        // The return value of CaptureGuard.Apply is passed straight to CaptureWarning.Note; both get the pre-presentation flag.
        CaptureWarning.Note(CaptureGuard.Apply(_window, prePresentation));
        CaptureGuard.Apply(
            prePresentation && !controls.HasFlag(ExamSessionControl.LockingInput));

        // Task-manager policy is applied only under EnforcingOpenPolicy and when the host has not
        // applied protection itself; brokerControls, when given, decides the windowed check
        // instead of controls.
        if (controls.HasFlag(ExamSessionControl.EnforcingOpenPolicy) && !LinuxDesktopGuard.IsHostProtected())
        {
            TaskManagerPolicy.Apply(
                LocksCommandKeys(controls),
                controls.HasFlag(ExamSessionControl.AllowExamClipboardBroker),
                IsWindowedOnWindows(brokerControls ?? controls));
        }

        return ApplyProtection(controls);
    }

    public void Dispose()
    {
        _window.Screens.Changed -= this.OnScreensChanged;
        _window.PropertyChanged -= this.OnPropertyChanged;
        _window.RemoveHandler(InputElement.KeyDownEvent, this.OnKeyDown);
        _window.Closing -= this.OnClosing;
        _activationTimer.Tick -= this.OnActivationTick;
        _taskSwitcherTimer.Tick -= OnTaskSwitcherTick;
        Release();
        // In state 1 the shutdown worker restores the policy itself, so Dispose leaves it alone.
        if (Volatile.Read(in _closeState) != 1)
        {
            TaskManagerPolicy.Restore();
        }
    }

    /// <summary>
    /// Runs once per instance, and later calls return at once. _enforcedState is cleared before the
    /// return to Normal below, so CheckBounds and the restorer do not push the window back.
    /// </summary>
    private void Release()
    {
        if (Interlocked.Exchange(ref _released, 1) != 0)
        {
            return;
        }

        _enforcedState = null;
        _activationTimer.Stop();
        _taskSwitcherTimer.Stop();
        ForegroundKeeper.SetActive(false);

        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            try
            {
                CaptureGuard.Apply(_window, false);
                if (_window.Topmost)
                {
                    _window.Topmost = false;
                }

                if (_window.WindowState != WindowState.Normal)
                {
                    _window.WindowState = WindowState.Normal;
                }
            }
            catch (Exception)
            {
            }
        }

        // Task-switcher hiding is undone only if this instance had turned it on.
        if (_hiddenFromTaskSwitcher)
        {
            _hiddenFromTaskSwitcher = false;
            RestoreTaskSwitcher();
        }

        CaptureGuard.Apply(false);
        ReleaseProtection();
    }

    private static bool LocksCommandKeys(
        ExamSessionControl controls)
    {
        return controls.HasFlag(ExamSessionControl.LockingCommandKeys);
    }

    /// <summary>
    /// True on Windows when the session is not FullscreenSecure, which is also when
    /// ApplyWindowState picks Maximized.
    /// </summary>
    private static bool IsWindowedOnWindows(
        ExamSessionControl controls)
    {
        return OperatingSystem.IsWindows() &&
               !controls.HasFlag(ExamSessionControl.FullscreenSecure);
    }

    /// <summary>
    /// Acts only on Ctrl+Alt+Delete, and marks it handled only when a Linux keyboard grab is held
    /// and reports that it swallows the combination; every other key and system passes through.
    /// </summary>
    private void OnKeyDown(
        object? sender,
        Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Delete ||
            !e.KeyModifiers
                .HasFlag(Avalonia.Input.KeyModifiers.Control) ||
            !e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Alt))
        {
            return;
        }

        if (_linuxProtection?.SwallowsCtrlAltDelete() == true)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// When the host already protects the session, nothing is enforced and the window is left as it
    /// is. Otherwise FullscreenSecure picks FullScreen, and without it the window is Maximized over
    /// the working area.
    /// </summary>
    private void ApplyWindowState(
        ExamSessionControl controls)
    {
        if (LinuxDesktopGuard.IsHostProtected())
        {
            _enforcedState = null;
            return;
        }

        var state = controls.HasFlag(
                      ExamSessionControl.FullscreenSecure)
            ? WindowState.FullScreen
            : WindowState.Maximized;
        _enforcedState = state;

        if (_window.WindowDecorations != WindowDecorations.None)
        {
            _window.WindowDecorations = WindowDecorations.None;
        }

        // Resizing is left as it is on Linux; ForceBounds turns it on there before it sets the
        // size.
        if (!OperatingSystem.IsLinux() && _window.CanResize)
        {
            _window.CanResize = false;
        }

        if (_window.CanMinimize)
        {
            _window.CanMinimize = false;
        }

        if (_window.WindowState != state)
        {
            _window.WindowState = state;
            _presentationChanged?.Invoke();
        }

        // Queued even when the state already matches, since a window can be in the right state and
        // still not fill the screen.
        QueueBoundsCheck();
    }

    /// <summary>
    /// A screen change drops any watched mismatch, so the wait starts over with the new geometry.
    /// </summary>
    private void OnScreensChanged(
        object? sender,
        EventArgs e)
    {
        _mismatchPending = false;
        _correctionApplied = false;
        QueueBoundsCheck();
    }

    /// <summary>
    /// Posts at most one immediate check at Background priority; RunBoundsCheck clears the flag
    /// before it runs the check.
    /// </summary>
    private void QueueBoundsCheck()
    {
        if (Interlocked.Exchange(ref _boundsCheckQueued, 1) != 0)
        {
            return;
        }

        Dispatcher.UIThread.Post(
            RunBoundsCheck,
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Compares the window's pixel rectangle with its screen: the bounds for FullScreen and the
    /// working area for Maximized. ForceBounds corrects the window only after the same mismatch has
    /// lasted 700 ms, and after a correction it retries only once 5000 ms have passed since then.
    /// </summary>
    private void CheckBounds()
    {
        if (_enforcedState is not { } state)
        {
            return;
        }

        // Falls back to the primary screen when the window's own screen cannot be found.
        var screen = _window.Screens?.ScreenFromWindow(_window) ??
                  _window.Screens?.Primary;
        if (screen == null || screen.Scaling <= 0)
        {
            return;
        }

        // Skips the check while the window's render scaling and the screen's differ by more than
        // 0.01, e.g. partway through a move from a 1.0 screen to a 1.5 one, since the pixel sizes
        // would not line up.
        var scaling = _window.RenderScaling > 0
            ? _window.RenderScaling
            : screen.Scaling;
        if (scaling <= 0 || Math.Abs(scaling - screen.Scaling) > 0.01)
        {
            return;
        }

        var screenArea = state == WindowState.FullScreen
            ? screen.Bounds
            : screen.WorkingArea;
        // Screens smaller than 200 px and windows whose size cannot be read yet are ignored.
        if (screenArea.Width < 200 ||
            screenArea.Height < 200 ||
            !this.TryGetWindowRect(scaling, out var windowRect))
        {
            return;
        }

        var now = Environment.TickCount64;
        // Covering clears the watched mismatch, so a later mismatch starts its wait from zero.
        if (Covers(windowRect, screenArea))
        {
            _mismatchPending = false;
            _correctionApplied = false;
            return;
        }

        // The first time a mismatch is seen, or when either rectangle changes, only record it,
        // restart the clock and check again once the 700 ms are up.
        if (!(_mismatchPending &&
              _pendingScreenArea.Equals(screenArea) &&
              _pendingWindowRect.Equals(windowRect)))
        {
            _mismatchPending = true;
            _correctionApplied = false;
            _pendingScreenArea = screenArea;
            _pendingWindowRect = windowRect;
            _pendingSinceTicks = now;
            QueueBoundsCheck(700);
            return;
        }

        // Same mismatch, but younger than 700 ms: e.g. seen 450 ms ago, so the check is queued
        // again in 250 ms.
        if (now - _pendingSinceTicks < 700)
        {
            QueueBoundsCheck(700 - (now - _pendingSinceTicks));
            return;
        }

        // Already corrected once: e.g. corrected 1200 ms ago, so the next attempt waits another
        // 3800 ms.
        if (_correctionApplied && now - _pendingSinceTicks < 5000)
        {
            QueueBoundsCheck(5000 - (now - _pendingSinceTicks));
            return;
        }

        _correctionApplied = true;
        // From here _pendingSinceTicks marks the time of the correction, which the 5000 ms wait
        // counts from.
        _pendingSinceTicks = now;
        this.ForceBounds(screenArea, scaling, state);
        // Checks the result, so a size the window manager refused is seen and tried again.
        QueueBoundsCheck(700);
    }

    private void QueueBoundsCheck(long delayMilliseconds)
    {
        // One delayed check waits at a time; a newer one replaces it.
        _boundsCheckTimer?.Dispose();
        // When it fires, the timer calls the undelayed QueueBoundsCheck, so the check still goes
        // through the posted-once path.
        _boundsCheckTimer = DispatcherTimer.RunOnce(QueueBoundsCheck, TimeSpan.FromMilliseconds(delayMilliseconds));
    }

    /// <summary>
    /// Builds a pixel rectangle from the window position and its client size times scaling, e.g.
    /// 1280×720 at 1.5 gives 1920×1080. A client size under 100 in either dimension counts as not
    /// ready.
    /// </summary>
    private bool TryGetWindowRect(
        double scaling,
        out Avalonia.PixelRect rect)
    {
        rect = default;
        var clientSize = _window.ClientSize;
        if (clientSize.Width < 100 || clientSize.Height < 100)
        {
            return false;
        }

        rect = new Avalonia.PixelRect(
            _window.Position.X,
            _window.Position.Y,
            (int)Math.Round(clientSize.Width * scaling),
            (int)Math.Round(clientSize.Height * scaling));
        return rect.Width > 0 && rect.Height > 0;
    }

    /// <summary>
    /// Only a shortfall counts, so a window larger than the area, or at another position, still
    /// covers it; e.g. 1900×1040 in 1920×1080 falls short by 20 and 40, both within 48.
    /// </summary>
    private static bool Covers(
        Avalonia.PixelRect windowRect,
        Avalonia.PixelRect screenArea)
    {
        return screenArea.Width - windowRect.Width <= SizeTolerance &&
               screenArea.Height - windowRect.Height <= SizeTolerance;
    }

    /// <summary>
    /// Drops the window to Normal, places and sizes it in device-independent units (pixels divided
    /// by scaling), and then re-enters the enforced state. _restoringState keeps OnPropertyChanged
    /// from treating the brief Normal state as a violation.
    /// </summary>
    private void ForceBounds(
        Avalonia.PixelRect area,
        double scaling,
        WindowState state)
    {
        _restoringState = true;
        try
        {
            if (OperatingSystem.IsLinux())
            {
                _window.CanResize = true;
            }

            if (_window.WindowState != WindowState.Normal)
            {
                _window.WindowState = WindowState.Normal;
            }

            _window.Position = new Avalonia.PixelPoint(area.X, area.Y);
            _window.Width = area.Width / scaling;
            _window.Height = area.Height / scaling;
            _window.WindowState = state;
        }
        finally
        {
            _restoringState = false;
        }
    }

    /// <summary>
    /// Reacts only when WindowState moves away from a state Apply enforced. _restoringState is set
    /// before posting, so further changes before the restore runs do not post it again.
    /// </summary>
    private void OnPropertyChanged(
        object? sender,
        AvaloniaPropertyChangedEventArgs e)
    {
        if (Volatile.Read(in _released) != 0 ||
            e.Property != Window.WindowStateProperty ||
            _restoringState ||
            _enforcedState is not { } state ||
            _window.WindowState == state)
        {
            return;
        }

        _restoringState = true;
        Dispatcher.UIThread.Post(
            RestoreEnforcedState,
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Topmost follows AlwaysOnTop unless the host protects the session; the callback fires only on
    /// an actual change.
    /// </summary>
    private void ApplyTopmost(
        ExamSessionControl controls)
    {
        var topmost = controls.HasFlag(ExamSessionControl.AlwaysOnTop) &&
             !LinuxDesktopGuard.IsHostProtected();
        if (_window.Topmost != topmost)
        {
            _window.Topmost = topmost;
            _presentationChanged?.Invoke();
        }
    }

    private void ApplyActivation(
        ExamSessionControl controls)
    {
        var reduced = controls.HasFlag(ExamSessionControl.ReducedActivation) &&
             !LinuxDesktopGuard.IsHostProtected();
        if (OperatingSystem.IsWindows())
        {
            // Windows uses ForegroundKeeper for this instead of the timer.
            ForegroundKeeper.SetActive(reduced);
            SetRunning(_activationTimer, false);
        }
        else
        {
            SetRunning(_activationTimer, reduced);
        }
    }

    /// <summary>
    /// Undoes HideFromTaskSwitcher for each system; on Linux, wmctrl acts on whichever window is
    /// active at that moment.
    /// </summary>
    private void RestoreTaskSwitcher()
    {
        if (OperatingSystem.IsWindows())
        {
            Briraria.Bootstrap.WindowShield.RestoreMinimized(GetHandle());
            return;
        }

        if (OperatingSystem.IsMacOS())
        {
            SeatGuard.MacKiosk.ResetAuxiliary();
            SeatGuard.MacKiosk.InvokeAuxiliaryAction();
            return;
        }

        if (OperatingSystem.IsLinux())
        {
            LinuxDesktopGuard.RestoreTaskSwitcher();
            LinuxDesktopGuard.RestoreWindow(GetHandle());
        }
    }

    /// <summary>
    /// Returns 0 when Avalonia gives no platform handle.
    /// </summary>
    private nint GetHandle()
    {
        return _window.TryGetPlatformHandle()?.Handle ?? 0;
    }

    /// <summary>
    /// Turning hiding off restores the task switcher at once; turning it on only starts the 1 s
    /// timer, so the first hide happens on the timer's first tick.
    /// </summary>
    private void ApplyTaskSwitcher(
        ExamSessionControl controls)
    {
        var hidden = controls.HasFlag(ExamSessionControl.HiddenFromTaskSwitcher) &&
             !LinuxDesktopGuard.IsHostProtected();
        if (_hiddenFromTaskSwitcher && !hidden)
        {
            RestoreTaskSwitcher();
        }

        _hiddenFromTaskSwitcher = hidden;
        SetRunning(_taskSwitcherTimer, hidden);
    }

    /// <summary>
    /// strict follows LockingCommandKeys. The Windows hook's enabled state is set both before and
    /// after protection is taken, since EnableProtection may install a new hook.
    /// </summary>
    private string? ApplyProtection(
        ExamSessionControl controls)
    {
        var strict = controls.HasFlag(
            ExamSessionControl.LockingCommandKeys);
        _keyboardHook?.SetEnabled(strict);
        // Without LockingInput every protection is dropped and no fault is reported.
        if (!controls.HasFlag(ExamSessionControl.LockingInput))
        {
            ReleaseProtection();
            return null;
        }

        // A Linux grab held with the other strictness is dropped here, so that it is taken again
        // below with the right one.
        if (_linuxProtection is not null && _linuxProtection.IsHeld() && _linuxProtection.IsStrict() != strict)
        {
            _linuxProtection.Dispose();
            _linuxProtection = null;
        }

        if (this.IsProtectionActive(strict))
        {
            // Non-strict Linux also turns off the input method, both when the grab is already held
            // and after it is taken.
            if (OperatingSystem.IsLinux() && !strict)
            {
                LinuxKeyboardGrab.DisableInputMethod(_window);
            }

            return null;
        }

        var fault = EnableProtection(strict);
        _keyboardHook?.SetEnabled(strict);
        if (OperatingSystem.IsLinux() && !strict)
        {
            LinuxKeyboardGrab.DisableInputMethod(_window);
        }
        return fault;
    }

    private static void SetRunning(
        DispatcherTimer timer,
        bool running)
    {
        if (running)
        {
            if (!timer.IsEnabled)
            {
                timer.Start();
            }
        }
        else if (timer.IsEnabled)
        {
            timer.Stop();
        }
    }

    /// <summary>
    /// Windows counts an installed hook as active, and macOS asks the kiosk lock. Linux needs a
    /// held grab of the same strictness and, when not strict, also needs CheckPrerequisites to
    /// report no missing tool. Other systems never count as active.
    /// </summary>
    private bool IsProtectionActive(
        bool strict)
    {
        if (OperatingSystem.IsWindows())
        {
            return _keyboardHook != null;
        }

        if (OperatingSystem.IsMacOS())
        {
            return SeatGuard.MacKiosk.IsLocked();
        }

        if (OperatingSystem.IsLinux())
        {
            return _linuxProtection is { } && _linuxProtection.IsHeld() &&
                   _linuxProtection.IsStrict() == strict && (strict || LinuxDesktopGuard.CheckPrerequisites() is null);
        }

        return false;
    }

    /// <summary>
    /// Returns a StudentFault string when protection cannot be taken and null on success; on macOS
    /// an existing lock is kept and no new panel handle is taken.
    /// </summary>
    private string? EnableProtection(
        bool strict)
    {
        if (OperatingSystem.IsWindows())
        {
            _keyboardHook ??= WindowsKeyboardHook.Install();
            return _keyboardHook == null
                ? StudentFault.KeyboardWindows
                : null;
        }

        if (OperatingSystem.IsMacOS())
        {
            return SeatGuard.MacKiosk.IsLocked()
                ? null
                : !SeatGuard.MacKiosk.TryLock(out _macPanelHandle, strict)
                    ? StudentFault.MacAboveApps
                    : null;
        }

        return OperatingSystem.IsLinux()
            ? LinuxKeyboardGrab.Acquire(_window, ref _linuxProtection, strict)
            : StudentFault.OsCannotLock;
    }

    /// <summary>
    /// Each field is cleared after it is disposed, so calling this again does nothing more.
    /// </summary>
    private void ReleaseProtection()
    {
        _keyboardHook?.Dispose();
        _keyboardHook = null;
        _linuxProtection?.Dispose();
        _linuxProtection = null;
        ReleaseMacPanel();
    }

    /// <summary>
    /// Exceptions are swallowed, so a timer tick never throws.
    /// </summary>
    private void ReassertActivation()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                ForegroundKeeper.Reassert();
            }
            else if (OperatingSystem.IsMacOS())
            {
                SeatGuard.MacKiosk.BringToFront();
            }
            else if (OperatingSystem.IsLinux() &&
                Interlocked.CompareExchange(ref _activationRunning, 1, 0) == 0)
            {
                Task.Run(ReassertActivationLinux);
            }
        }
        catch (Exception)
        {
        }
    }

    private void HideFromTaskSwitcher()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                Briraria.Bootstrap.WindowShield.MinimizeOthers();
            }
            else if (OperatingSystem.IsMacOS())
            {
                SeatGuard.MacKiosk.SuppressAuxiliary();
            }
            else if (OperatingSystem.IsLinux() &&
                Interlocked.CompareExchange(ref _taskSwitcherRunning, 1, 0) == 0)
            {
                Task.Run(HideFromTaskSwitcherLinux);
            }
        }
        catch (Exception)
        {
        }
    }

    private void ReleaseMacPanel()
    {
        if (OperatingSystem.IsMacOS() && _macPanelHandle != 0)
        {
            SeatGuard.MacKiosk.Unlock(_macPanelHandle);
            _macPanelHandle = 0;
        }
    }

    private void OnActivationTick(object? sender, EventArgs e)
    {
        ReassertActivation();
    }

    private void OnTaskSwitcherTick(object? sender, EventArgs e)
    {
        HideFromTaskSwitcher();
    }

    /// <summary>
    /// The finally block moves to state 2 and posts the close even if Restore throws, so the second
    /// close still happens.
    /// </summary>
    private void ShutdownWorker()
    {
        try
        {
            TaskManagerPolicy.Restore();
        }
        finally
        {
            Volatile.Write(ref _closeState, 2);
            Dispatcher.UIThread.Post(CloseWindow);
        }
    }

    private void CloseWindow()
    {
        try
        {
            _window.Close();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The flag is cleared before the check, so a check that CheckBounds queues for later can post
    /// again.
    /// </summary>
    private void RunBoundsCheck()
    {
        _boundsCheckQueued = 0;
        CheckBounds();
    }

    /// <summary>
    /// Runs later on the dispatcher and restores whatever _enforcedState holds by then; after
    /// Release it is null and nothing is restored. _restoringState is cleared in finally so that a
    /// failing set does not block later restores.
    /// </summary>
    private void RestoreEnforcedState()
    {
        var changed = false;
        try
        {
            if (_enforcedState is { } state && _window.WindowState != state)
            {
                _window.WindowState = state;
                changed = true;
            }
        }
        finally
        {
            _restoringState = false;
        }

        if (changed)
        {
            _presentationChanged?.Invoke();
        }
    }

    private void ReassertActivationLinux()
    {
        try
        {
            LinuxDesktopGuard.ClearSelections();
        }
        finally
        {
            // Cleared in finally, so the next tick can start a new run even after a failure.
            Interlocked.Exchange(ref _activationRunning, 0);
        }
    }

    private void HideFromTaskSwitcherLinux()
    {
        try
        {
            LinuxDesktopGuard.HideTaskSwitcher();
        }
        finally
        {
            Interlocked.Exchange(ref _taskSwitcherRunning, 0);
        }
    }
}
