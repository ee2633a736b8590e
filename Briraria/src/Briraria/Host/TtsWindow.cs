/*
 * Builds a small window that sets the text-to-speech playback speed as a whole-number percentage
 * from 1 to 100 and starts or stops playback through NowLivePlaybackApi. The speed can change in
 * three ways: the long-press minus and plus buttons, the reset button, and typed text in the box.
 * Typed text is committed after a 400 ms pause, on Enter, or when the box loses focus. Every
 * accepted change updates _speed, rewrites the box, calls the owner's callback and then passes
 * _speed / 100 to SetSpeed. A playback-state subscription opened in the constructor is released
 * when the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;

namespace Briraria.Host;

/// <summary>
/// TTS 재생 배속과 재생/정지 버튼을 담은 작은 보조 창.
/// </summary>
internal sealed class TtsWindow : Window
{
    /// <summary>
    /// Speed is kept as an integer percentage in this range, so 100 becomes a rate of 1.0 and 10
    /// becomes 0.1 when divided by 100f.
    /// </summary>
    private const int SpeedMin = 1;
    private const int SpeedMax = 100;
    private const int SpeedStep = 10;
    private const string PlayingText = "Playing.";
    private const string StoppedText = "Stopped.";

    private readonly Action<int> _onSpeedChanged;
    private readonly TextBox _txtSpeed;
    private readonly TextBlock _statusText;
    /// <summary>
    /// Debounce timer for typed speed text: each keystroke restarts it, and a tick commits whatever
    /// the box holds at that moment.
    /// </summary>
    private readonly DispatcherTimer _speedApplyTimer;
    private int _speed;
    /// <summary>
    /// Set while code writes _txtSpeed.Text itself, so OnSpeedTextChanged ignores that write and
    /// does not restart the debounce timer.
    /// </summary>
    private bool _suppressTextChanged;

    public TtsWindow(int speed, Action<int> onSpeedChanged)
    {
        _speedApplyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _onSpeedChanged = onSpeedChanged;
        // An out-of-range starting value is clamped before it is shown in the box, for example 0
        // becomes 1 and 150 becomes 100.
        _speed = Math.Clamp(speed, SpeedMin, SpeedMax);

        Title = UiText.TtsWindowTitle();
        Width = 520;
        Height = 280;
        MinWidth = 420;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromUInt32(0xFF_F6_F5_F1u));
        RequestedThemeVariant = ThemeVariant.Light;

        var primary = new SolidColorBrush(Color.FromUInt32(0xFF_0B_24_20u));
        var border = new SolidColorBrush(Color.FromUInt32(0xFF_C5_D2_CBu));

        var statusLabel = new TextBlock
        {
            FontSize = 15,
            Foreground = primary,
            TextWrapping = TextWrapping.Wrap,
            Text = UiText.TtsDescription(),
        };

        _statusText = new TextBlock
        {
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF_5A_6B_65u)),
            Text = UiText.TtsStopped(),
        };

        _txtSpeed = new TextBox
        {
            FontSize = 16,
            Foreground = primary,
            Background = new SolidColorBrush(Color.FromUInt32(0xFF_F6_F5_F1u)),
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Width = 44,
            MinWidth = 44,
            Height = 36,
            MinHeight = 36,
            MaxHeight = 36,
            Padding = new Thickness(0),
            MaxLength = 3,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Text = _speed.ToString(),
        };
        // These buttons get no Click handler. Speed changes from them come only through
        // LongPressRepeater, using the delta it passes.
        var decrease = MakeButton(UiText.SpeedDown(), null);
        var increase = MakeButton(UiText.SpeedUp(), null);
        Ui.Login.LongPressRepeater.Attach(decrease, d => Adjust(-d));
        Ui.Login.LongPressRepeater.Attach(increase, d => Adjust(d));

        var speedRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0),
            Children =
            {
                MakeLabel(UiText.SpeedLabel(), primary),
                decrease, _txtSpeed, increase,
                MakeButton(UiText.SpeedReset(), () => Adjust(0)),
            },
        };

        // The handlers are attached only after _txtSpeed has its initial Text, so setting that
        // text does not start the debounce timer.
        _speedApplyTimer.Tick += OnSpeedApplyTimerTick;
        _txtSpeed.TextChanged += OnSpeedTextChanged;
        _txtSpeed.KeyDown += OnSpeedTextKeyDown;
        _txtSpeed.LostFocus += OnSpeedTextLostFocus;

        var playButton = MakeFooterButton(UiText.Play(), OnPlayClicked);
        var stopButton = MakeFooterButton(UiText.Stop(), OnStopClicked);
        var footerActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0),
            Children =
            {
                playButton,
                stopButton,
            },
        };

        var closeButton = MakeFooterButton(UiText.Close(), Close);
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;
        var footerBorder = new Border
        {
            Padding = new Thickness(20, 12),
            BorderBrush = border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = closeButton,
        };
        DockPanel.SetDock(footerBorder, Dock.Bottom);

        Content = new DockPanel
        {
            Children =
            {
                footerBorder,
                new StackPanel
                {
                    Margin = new Thickness(20),
                    Children = { statusLabel, speedRow, footerActions, _statusText },
                },
            },
        };

        const Briraria.Host.Contracts.ExamSessionControl sessionControls =
            Briraria.Host.Contracts.ExamSessionControl.BlockClipboard
            | Briraria.Host.Contracts.ExamSessionControl.BlockScreenshot
            | Briraria.Host.Contracts.ExamSessionControl.BlockTaskSwitch
            | Briraria.Host.Contracts.ExamSessionControl.ExcludeFromCapture
            | Briraria.Host.Contracts.ExamSessionControl.DetectRemoteDesktop
            | Briraria.Host.Contracts.ExamSessionControl.DetectVirtualMachine
            | Briraria.Host.Contracts.ExamSessionControl.DetectDebugger;
        // The constant includes ExcludeFromCapture, so this check is always true and
        // CaptureGuard.Apply is called for this window.
        if (sessionControls.HasFlag(Briraria.Host.Contracts.ExamSessionControl.ExcludeFromCapture))
            CaptureGuard.Apply(this, true);

        // This subscription is released in OnClosed; without that, the playback API would still
        // hold SyncStatusText after the window closes.
        NowLivePlaybackApi.OnPlaybackStateChanged(SyncStatusText);
        Closed += OnClosed;
    }

    /// <summary>
    /// Called on playback-state changes, possibly off the UI thread, so the label update is posted
    /// to the dispatcher.
    /// </summary>
    private void SyncStatusText()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The label is only changed when it currently shows the playing text, so an error
            // message shown after a failed play is left in place.
            if (_statusText.Text != UiText.TtsPlaying()) return;

            _statusText.Text = UiText.TtsStopped();
        });
    }

    // --- 배속 조절 ---

    private void Adjust(int delta)
    {
        // A delta of 0 comes from the reset button and sets the speed to SpeedStep (10). Otherwise
        // the new value is clamped: from 95, +10 gives 105, which becomes 100.
        int next = delta == 0 ? SpeedStep : Math.Clamp(_speed + delta, SpeedMin, SpeedMax);
        // At a limit, for example 100 with +10, nothing changes, so the callback and SetSpeed are
        // skipped.
        if (next == _speed) return;
        _speed = next;
        SyncSpeedTextIfSettled();
        _onSpeedChanged(_speed);
        NowLivePlaybackApi.SetSpeed(_speed / 100f);
    }

    private void OnSpeedTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Programmatic writes end here, so normalizing the text below cannot cause itself to run
        // again.
        if (_suppressTextChanged) return;

        // The text is rewritten to at most three digits, and the caret moves to its end so typing
        // continues after the kept digits.
        string normalized = NormalizeSpeedText(_txtSpeed.Text);
        if (normalized != _txtSpeed.Text)
        {
            _suppressTextChanged = true;
            _txtSpeed.Text = normalized;
            _txtSpeed.CaretIndex = normalized.Length;
            _suppressTextChanged = false;
        }

        // Restarting on each change means a commit happens only 400 ms after the last keystroke.
        _speedApplyTimer.Stop();
        _speedApplyTimer.Start();
    }

    private void OnSpeedTextKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter or Return commits at once. Other keys go through normal editing and the
        // debounce timer.
        if (e.Key != Key.Return && e.Key != Key.Enter) return;

        // The timer is stopped before the commit so a pending tick does not commit the same text
        // again.
        e.Handled = true;
        _speedApplyTimer.Stop();
        CommitSpeedText();
    }

    private void OnSpeedTextLostFocus(object? sender, FocusChangedEventArgs e)
    {
        _speedApplyTimer.Stop();
        CommitSpeedText();
    }

    private void CommitSpeedText()
    {
        // Empty or unparsable text is not committed, and the box is set back to the current
        // _speed.
        if (!int.TryParse(_txtSpeed.Text, out int parsed))
        {
            SyncSpeedTextIfSettled();
            return;
        }

        // Parsed values are clamped, so "0" becomes 1. MaxLength and normalization allow up to
        // 999, which becomes 100.
        Commit(Math.Clamp(parsed, SpeedMin, SpeedMax));
    }

    private void Commit(int speed)
    {
        // The same speed in a different form, for example "050" while _speed is 50, only rewrites
        // the box to "50" without notifying anyone.
        if (speed == _speed)
        {
            SyncSpeedTextIfSettled();
            return;
        }

        _speed = speed;
        SyncSpeedTextIfSettled();
        _onSpeedChanged(_speed);
        NowLivePlaybackApi.SetSpeed(_speed / 100f);
    }

    /// <summary>
    /// Writes _speed into the box only when the text differs. The flag stops this write from
    /// restarting the debounce timer.
    /// </summary>
    private void SyncSpeedTextIfSettled()
    {
        string text = _speed.ToString();
        if (_txtSpeed.Text == text) return;

        _suppressTextChanged = true;
        _txtSpeed.Text = text;
        _suppressTextChanged = false;
    }

    private static string NormalizeSpeedText(string? text)
    {
        // Null or empty text gives an empty string, which CommitSpeedText later treats as
        // unparsable.
        if (string.IsNullOrEmpty(text)) return string.Empty;

        // Three characters match MaxLength. Non-digits are dropped and scanning stops at the third
        // digit, so "1a2b34" becomes "123".
        Span<char> buffer = stackalloc char[3];
        int count = 0;
        foreach (char ch in text)
        {
            if (!char.IsDigit(ch)) continue;

            buffer[count++] = ch;
            if (count == buffer.Length) break;
        }

        return new string(buffer[..count]);
    }

    private void OnSpeedApplyTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped first so it fires only once for each pause in typing.
        _speedApplyTimer.Stop();
        CommitSpeedText();
    }

    // --- 공용 빌더 ---

    private static TextBlock MakeLabel(string text, IBrush brush) => new()
    {
        Text = text, FontSize = 15, Foreground = brush, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>작은 버튼을 만든다. click이 null이면 클릭 처리기를 연결하지 않는다.</summary>
    private static Button MakeButton(string text, Action? click = null)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            },
            MinWidth = text.Length == 1 ? 36 : 72,
            MinHeight = 36,
            Padding = new Thickness(12, 0),
            Background = new SolidColorBrush(Color.FromUInt32(0xFF_F6_F5_F1u)),
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF_0B_24_20u)),
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF_C5_D2_CBu)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
        };
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    private static Button MakeFooterButton(string text, Action click)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            },
            MinWidth = 88,
            MinHeight = 36,
            Padding = new Thickness(12, 0),
            Background = new SolidColorBrush(Color.FromUInt32(0xFF_F6_F5_F1u)),
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF_0B_24_20u)),
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF_C5_D2_CBu)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
        };
        button.Click += (_, _) => click();
        return button;
    }

    private void OnPlayClicked()
    {
        // Playback starts at the current speed fraction, and the status label shows the playing
        // text only when TryPlay succeeds.
        if (NowLivePlaybackApi.TryPlay(_speed / 100f, out string? error))
        {
            _statusText.Text = UiText.TtsPlaying();
            return;
        }

        // When TryPlay returns no error text, the API's last error is shown instead.
        _statusText.Text = error ?? NowLivePlaybackApi.GetLastError();
    }

    private void OnStopClicked()
    {
        // The label is set to stopped whether or not anything was playing.
        NowLivePlaybackApi.StopIfPlaying();
        _statusText.Text = UiText.TtsStopped();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Pairs with the subscription made in the constructor.
        NowLivePlaybackApi.UnSubscribePlaybackState(SyncStatusText);
    }
}
