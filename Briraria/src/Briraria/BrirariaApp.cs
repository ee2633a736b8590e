/*
 * Reads and changes the volume and mute state of the system default output device through
 * CoreAudio property calls. It also builds and shows a notice listing the apps and sample fonts
 * captured by a session snapshot. Finally, it plays 16-bit PCM audio by piping it to the standard
 * input of an external WASAPI player process. The CoreAudio helpers first look up the default
 * device and then probe a fixed list of selector and scope pairs until one answers. The player
 * runs one background writer thread per playback, which it starts, pauses and stops through shared
 * flags and a gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using NAudio.Wave;
using Briraria.Host.Contracts;

namespace Briraria;

/// <summary>
/// Every public method starts by looking up the default output device. Each one returns false when
/// no device is found, so callers cannot tell a missing device apart from a property that would not
/// read or write.
/// </summary>
internal static class CoreAudioNative
{
    /// <summary>
    /// Selector and scope codes passed as property addresses. SystemObject is the object asked for
    /// the default output device; the other codes are used as given.
    /// </summary>
    private const uint SystemObject = 1;
    private const uint DefaultOutputDevice = 1682929012;
    private const uint ScopeGlobal = 1735159650;
    private const uint ScopeOutput = 1869968496;
    private const uint VirtualMainVolume = 1986885219;
    private const uint VolumeScalar = 1987013741;
    private const uint Mute = 1836414053;

    /// <summary>
    /// Returns false with volume 0 when there is no default device or none of the three volume
    /// properties can be read. On success, the value is clamped to 0..1.
    /// </summary>
    internal static bool ReadOutputVolume(out float volume)
    {
        volume = 0;

        if (!TryGetDefaultOutputDevice(out var deviceId)
            ||
            !TryGetVolume(deviceId, out _, out _, out volume))
        {
            return false;
        }

        volume = Math.Clamp(volume, 0, 1);

        return true;
    }

    /// <summary>
    /// Success depends only on reading the volume. If the mute property cannot be read, the method
    /// still returns true and reports isMuted as false.
    /// </summary>
    internal static bool ReadOutputVolumeState(out float volume, out bool isMuted)
    {
        volume = 0;
        isMuted = false;

        if (!TryGetDefaultOutputDevice(out var deviceId)
            ||
            !TryGetVolume(deviceId, out _, out _, out volume))
        {
            return false;
        }

        volume = Math.Clamp(volume, 0, 1);

        if (TryGetMute(deviceId, out _, out var muteValue))
        {
            isMuted = muteValue != 0;
        }

        return true;
    }

    /// <summary>
    /// Writes volume and mute separately and returns true if either write succeeds, so a true
    /// result does not mean both were applied.
    /// </summary>
    internal static bool TrySetOutputMuteState(float volume, bool isMuted)
    {
        if (!TryGetDefaultOutputDevice(out var deviceId))
        {
            return false;
        }

        volume = Math.Clamp(volume, 0, 1);

        var volumeChanged = false;
        // When the current volume already matches, AreClose short-circuits the write and the
        // volume counts as changed without calling TrySetScalar.
        if (TryGetVolume(deviceId, out var selector, out var scope, out var currentVolume))
        {
            volumeChanged = VolumeMath.AreClose(currentVolume, volume)
                            ||
                            TrySetScalar(deviceId, selector, scope, volume);
        }
        else
        {
            // No volume property could be read, so each selector is tried blindly in the output
            // scope, stopping at the first write that succeeds.
            volumeChanged = TrySetScalar(deviceId, VirtualMainVolume, ScopeOutput, volume)
                            ||
                            TrySetScalar(deviceId, VolumeScalar, ScopeOutput, volume);
        }

        var muteChanged = false;
        // The mute value is always written when a scope answers, even if it already holds the
        // requested value.
        if (TryGetMute(deviceId, out var muteScope, out _))
        {
            muteChanged = TrySetScalar(deviceId, Mute, muteScope, isMuted ? 1u : 0u);
        }
        else
        {
            muteChanged = TrySetScalar(deviceId, Mute, ScopeOutput, isMuted ? 1u : 0u)
                          ||
                          TrySetScalar(deviceId, Mute, ScopeGlobal, isMuted ? 1u : 0u);
        }

        return volumeChanged || muteChanged;
    }

    /// <summary>
    /// With unmuteWhenRaised, a muted device is unmuted before any volume above 0 is written. For
    /// example, a target of 0.4 on a muted device clears mute first. The result of the unmute write
    /// is ignored.
    /// </summary>
    internal static bool TrySetOutputVolume(float volume, bool unmuteWhenRaised)
    {
        if (!TryGetDefaultOutputDevice(out var deviceId))
        {
            return false;
        }

        volume = Math.Clamp(volume, 0, 1);
        if (unmuteWhenRaised
            &&
            volume > 0
            &&
            TryGetMute(deviceId, out var muteScope, out var currentMute)
            &&
            currentMute != 0)
        {
            TrySetScalar(deviceId, Mute, muteScope, 0u);
        }

        if (TryGetVolume(deviceId, out var selector, out var scope, out var currentVolume))
        {
            return VolumeMath.AreClose(currentVolume, volume) || TrySetScalar(deviceId, selector, scope, volume);
        }

        return TrySetScalar(deviceId, VirtualMainVolume, ScopeOutput, volume) ||
               TrySetScalar(deviceId, VolumeScalar, ScopeOutput, volume);
    }

    /// <summary>
    /// Probes three pairs in a fixed order: the virtual main volume in the output scope, then the
    /// same selector in the global scope, then the volume scalar in the output scope. It returns
    /// whichever pair answered first, so later writes go to the same property.
    /// </summary>
    private static bool TryGetVolume(uint deviceId, out uint selector, out uint scope, out float volume)
    {
        if (TryGetScalar(deviceId, VirtualMainVolume, ScopeOutput, out volume))
        {
            selector = VirtualMainVolume;
            scope = ScopeOutput;
            return true;
        }

        if (TryGetScalar(deviceId, VirtualMainVolume, ScopeGlobal, out volume))
        {
            selector = VirtualMainVolume;
            scope = ScopeGlobal;
            return true;
        }

        if (TryGetScalar(deviceId, VolumeScalar, ScopeOutput, out volume))
        {
            selector = VolumeScalar;
            scope = ScopeOutput;
            return true;
        }

        selector = 0;
        scope = 0;
        volume = 0;
        return false;
    }

    /// <summary>
    /// Same probing as TryGetVolume, but for mute, trying the output scope before the global scope.
    /// </summary>
    private static bool TryGetMute(uint deviceId, out uint scope, out uint value)
    {
        if (TryGetScalar(deviceId, Mute, ScopeOutput, out value))
        {
            scope = ScopeOutput;
            return true;
        }

        if (TryGetScalar(deviceId, Mute, ScopeGlobal, out value))
        {
            scope = ScopeGlobal;
            return true;
        }

        scope = 0;
        value = 0;
        return false;
    }

    /// <summary>
    /// A zero id is treated as no device even when the property read itself succeeds.
    /// </summary>
    private static bool TryGetDefaultOutputDevice(out uint deviceId)
    {
        deviceId = 0;
        return TryGetScalar(SystemObject, DefaultOutputDevice, ScopeGlobal, out deviceId) &&
               deviceId != 0;
    }

    /// <summary>
    /// Reinterprets the four bytes read as a float. The uint overload below differs only in the
    /// conversion.
    /// </summary>
    private static bool TryGetScalar(uint objectId, uint selector, uint scope, out float value)
    {
        value = 0;
        if (!TryGetProperty(objectId, selector, scope, out var buffer))
        {
            return false;
        }

        value = BitConverter.ToSingle(buffer);
        return true;
    }

    private static bool TryGetScalar(uint objectId, uint selector, uint scope, out uint value)
    {
        value = 0;
        if (!TryGetProperty(objectId, selector, scope, out var buffer))
        {
            return false;
        }

        value = BitConverter.ToUInt32(buffer);
        return true;
    }

    /// <summary>
    /// Every property read here is four bytes wide. The buffer is pinned so the native call can
    /// write into it, and the handle is freed in finally even if the call throws.
    /// </summary>
    private static bool TryGetProperty(uint objectId, uint selector, uint scope, out byte[] buffer)
    {
        buffer = new byte[4];
        var address = Address(selector, scope);
        var bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            // size goes in as the buffer capacity and comes back as the byte count written. A
            // reply shorter than four bytes counts as a failure even when the status is 0.
            uint size = (uint)buffer.Length;
            return AudioObjectGetPropertyData(
                           objectId,
                           ref address,
                           0,
                           nint.Zero,
                           ref size,
                           bufferHandle.AddrOfPinnedObject()) ==
                       0 &&
                   size >= 4;
        }
        finally
        {
            bufferHandle.Free();
        }
    }

    /// <summary>
    /// Sends the float's bytes in machine byte order, the same layout TryGetScalar reads back.
    /// </summary>
    private static bool TrySetScalar(uint objectId, uint selector, uint scope, float value)
    {
        var buffer = BitConverter.GetBytes(value);
        return TrySetProperty(objectId, selector, scope, buffer);
    }

    private static bool TrySetScalar(uint objectId, uint selector, uint scope, uint value)
    {
        var buffer = BitConverter.GetBytes(value);
        return TrySetProperty(objectId, selector, scope, buffer);
    }

    /// <summary>
    /// Pins the buffer for the duration of the native call only. Any nonzero status is reported as
    /// false without further detail.
    /// </summary>
    private static bool TrySetProperty(uint objectId, uint selector, uint scope, byte[] buffer)
    {
        var address = Address(selector, scope);
        var bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            return AudioObjectSetPropertyData(
                objectId,
                ref address,
                0,
                nint.Zero,
                (uint)buffer.Length,
                bufferHandle.AddrOfPinnedObject()) == 0;
        }
        finally
        {
            bufferHandle.Free();
        }
    }

    /// <summary>
    /// Element is always 0, so every read and write targets the same element of the chosen selector
    /// and scope.
    /// </summary>
    private static AudioObjectPropertyAddress Address(uint selector, uint scope)
    {
        return new AudioObjectPropertyAddress
        {
            Selector = selector,
            Scope = scope,
            Element = 0,
        };
    }

    /// <summary>
    /// P/Invoke into the CoreAudio library. A return value of 0 is what this class treats as
    /// success; no qualifier data is ever passed.
    /// </summary>
    [DllImport("CoreAudio", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AudioObjectGetPropertyData(
        uint objectId,
        ref AudioObjectPropertyAddress address,
        uint qualifierDataSize,
        nint qualifierData,
        ref uint dataSize,
        nint data);

    [DllImport("CoreAudio", CallingConvention = CallingConvention.Cdecl)]
    private static extern int AudioObjectSetPropertyData(
        uint objectId,
        ref AudioObjectPropertyAddress address,
        uint qualifierDataSize,
        nint qualifierData,
        uint dataSize,
        nint data);

    /// <summary>
    /// Field order must match the native address layout, because the struct is passed by reference
    /// to both imports.
    /// </summary>
    private struct AudioObjectPropertyAddress
    {
        public uint Selector;
        public uint Scope;
        public uint Element;
    }
}

/// <summary>
/// Fixed-size light-theme window showing a notice message above the support-id line, with a Close
/// button docked at the bottom.
/// </summary>
internal sealed class SessionNoticeWindow : Window
{
    /// <summary>
    /// A fixed flag set cast from a number. The constructor tests it once to choose how the window
    /// is placed.
    /// </summary>
    private const ExamSessionControl NoticeSessionControl = (ExamSessionControl)0xF484;

    private readonly TextBlock _messageText;
    private readonly TextBlock _supportIdText;

    /// <summary>
    /// Builds the layout in code, fills it through ApplyContent, and then centers itself through
    /// Platform only if the constant includes UseLegacyNoticeWindow.
    /// </summary>
    public SessionNoticeWindow(SessionNotices.NoticeContent notice)
    {
        Title = Strings.AppName();
        Width = 640;
        Height = 460;
        MinWidth = 420;
        MinHeight = 280;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromUInt32(0xFFF6F5F1));
        RequestedThemeVariant = ThemeVariant.Light;

        _messageText =
            new TextBlock
            {
                FontSize = 15,
                Foreground = new SolidColorBrush(Color.FromUInt32(0xFF0B2420)),
                TextWrapping = TextWrapping.Wrap,
            };

        _supportIdText =
            new TextBlock
            {
                FontSize = 16,
                Margin = new Avalonia.Thickness(0, 16, 0, 0),
                Foreground = new SolidColorBrush(Color.FromUInt32(0xFF0B2420)),
                Text = Strings.ExamSupportId(),
                TextWrapping = TextWrapping.Wrap,
            };

        var closeButton =
            new Button
            {
                Content = new TextBlock
                {
                    Text = Strings.Close(),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                },
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                MinWidth = 96,
                MinHeight = 36,
                Padding = new Avalonia.Thickness(16, 0),
                Background = new SolidColorBrush(Color.FromUInt32(0xFFF6F5F1)),
                Foreground = new SolidColorBrush(Color.FromUInt32(0xFF0B2420)),
                BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF2D3C4B)),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(8),
            };

        closeButton.Click += OnCloseButtonClick;

        var footer =
            new Border
            {
                Padding = new Avalonia.Thickness(20, 12),
                BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF2D3C4B)),
                BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
                Child = closeButton,
            };

        // The footer must be docked before it is added, because the DockPanel's last child, the
        // ScrollViewer, fills the remaining space.
        DockPanel.SetDock(footer, Dock.Bottom);

        var root =
            new DockPanel
            {
                Children =
                {
                    footer,
                    new ScrollViewer
                    {
                        Padding = new Avalonia.Thickness(20),
                        Content =
                            new StackPanel
                            {
                                Children =
                                {
                                    _messageText,
                                    _supportIdText,
                                },
                            },
                    },
                },
            };

        Content = root;
        ApplyContent(notice);

        if (NoticeSessionControl.HasFlag(ExamSessionControl.UseLegacyNoticeWindow))
        {
            Platform.CenterTopLevel(this, showInTaskbar: true);
        }
    }

    /// <summary>
    /// Can be called again on an open window to swap in new content. The support-id line uses the
    /// sample font family, or the default font when none is given.
    /// </summary>
    public void ApplyContent(SessionNotices.NoticeContent notice)
    {
        _messageText.Text = notice.Message;
        _supportIdText.FontFamily = string.IsNullOrEmpty(notice.SampleFamily)
            ? FontFamily.Default
            : new FontFamily(notice.SampleFamily);
    }

    private void OnCloseButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        Close();
    }
}

/// <summary>
/// Turns a SessionMonitor snapshot into the text and font shown by SessionNoticeWindow.
/// </summary>
internal static class SessionNotices
{
    /// <summary>
    /// Uses the snapshot passed in, or captures a new one. The active-app list comes first, then
    /// the sample-font prefix, then the background-app list. Each list is blank-line separated, and
    /// the lines are joined with the platform newline.
    /// </summary>
    public static NoticeContent FromSnapshot(SessionMonitor.Snapshot? captured = null)
    {
        SessionMonitor.Snapshot snapshot = captured ?? SessionMonitor.Capture();
        var reasons = new List<string>
        {
            Strings.ExamBlockingNoticePrefix(),
            string.Empty,
            snapshot.IsBlocking ? Strings.ExamBlockingAudioSegment() : Strings.ExamBlockingMediaSegment(),
            string.Empty,
            Strings.ExamReasonPrefix(),
        };

        AppendReasons(
            reasons,
            DescribeRestrictedApps(snapshot.ActiveApps));
        reasons.Add(Strings.ExamSampleFontPrefix());
        AppendReasons(
            reasons,
            DescribeRestrictedApps(snapshot.BackgroundApps));

        // A non-blocking snapshot also gets the unknown-reason line after both lists.
        if (!snapshot.IsBlocking)
        {
            reasons.Add(Strings.ExamUnknownReason());
        }

        var formattedReasons = string.Join(Environment.NewLine, reasons);
        return new NoticeContent(
            formattedReasons,
            DescribeSampleFonts(snapshot.PrimaryFont, snapshot.FallbackFont));
    }

    /// <summary>
    /// Adds a leading blank line, then each value followed by a blank line. An empty list becomes a
    /// single dash-prefix line, so every section is present even with nothing to show.
    /// </summary>
    private static void AppendReasons(List<string> reasons, List<string> values)
    {
        reasons.Add(string.Empty);
        if (values.Count == 0)
        {
            reasons.Add(Strings.ExamNoticeListDashPrefix());
            reasons.Add(string.Empty);
            return;
        }

        foreach (var value in values)
        {
            reasons.Add(value);
            reasons.Add(string.Empty);
        }
    }

    /// <summary>
    /// Keeps only windows whose Kind equals the app window kind string. Titles are deduplicated
    /// case-insensitively and kept in first-seen order, so "Editor" and "EDITOR" appear once.
    /// </summary>
    private static List<string> DescribeRestrictedApps(SessionMonitor.WindowInfo[] apps)
    {
        var values = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var app in apps)
        {
            if (app.Kind != Strings.ExamAppWindowKind())
            {
                continue;
            }

            var title = TrimWindowTitle(app.Title);
            if (seen.Add(title))
            {
                values.Add(title);
            }
        }

        return values;
    }

    /// <summary>
    /// Returns the text between the first and last single quote. For example, "Open 'Notes' now"
    /// gives "Notes". A title with no quote, or only one, is returned unchanged.
    /// </summary>
    private static string TrimWindowTitle(string title)
    {
        var first = title.IndexOf('\'', StringComparison.Ordinal);
        var last = title.LastIndexOf('\'');
        if (first < 0 || last <= first)
        {
            return title;
        }

        return title[(first + 1)..last];
    }

    /// <summary>
    /// Lists the primary family and then the fallback, skipping the fallback when its name matches
    /// the primary exactly, case included. It returns null when neither is present, which makes
    /// ApplyContent use the default font.
    /// </summary>
    private static string? DescribeSampleFonts(SessionMonitor.SampleFont? primary, SessionMonitor.SampleFont? fallback)
    {
        var values = new List<string>();

        if (primary.HasValue)
        {
            values.Add(primary.Value.FamilyName);
        }
        if (fallback.HasValue
            &&
            (!primary.HasValue || !string.Equals(fallback.Value.FamilyName, primary.Value.FamilyName, StringComparison.Ordinal)))
        {
            values.Add(fallback.Value.FamilyName);
        }

        return values.Count != 0 ? string.Join(Strings.ExamSampleFontSeparator(), values) : null;
    }

    /// <summary>
    /// Message is the full notice text; SampleFamily is the joined font list or null.
    /// </summary>
    internal readonly record struct NoticeContent(string Message, string? SampleFamily);
}

/// <summary>
/// Does not use a WASAPI API directly. Each Play starts an external player process and feeds it raw
/// 16-bit PCM on standard input from a background thread.
/// </summary>
internal sealed class WasapiSoundLevelPlayer : IWavePlayer
{
    /// <summary>
    /// Starts open. Pause closes it so the writer thread blocks before its next read; Play and Stop
    /// reopen it.
    /// </summary>
    private readonly ManualResetEventSlim _pauseGate = new(true);
    private IWaveProvider? _source;
    private Process? _process;
    private Thread? _writerThread;
    private WaveFormat? _outputFormat;
    /// <summary>
    /// Volatile because the writer thread reads it for every chunk, so a change applies from the
    /// next chunk of roughly 100 ms. The setter clamps values to 0..1.
    /// </summary>
    private volatile float _volume = 1.0f;
    /// <summary>
    /// An int so it can be used with Interlocked and Volatile. 1 means a stop was requested, and
    /// that also suppresses PlaybackStopped.
    /// </summary>
    private int _stopRequested;
    private int _playbackState;

    public float Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// Stored as an int that both threads assign, then cast back to the NAudio enum.
    /// </summary>
    public PlaybackState PlaybackState => (PlaybackState)_playbackState;

    public WaveFormat OutputWaveFormat => _outputFormat ?? throw new InvalidOperationException("IWavePlayer.Init is not called yet");

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider source)
    {
        _source = Playback.WaveProviderFactory.EnsurePcm16(source);
        _outputFormat = _source.WaveFormat;
    }

    /// <summary>
    /// Only has an effect while playing. The writer finishes its current chunk and then waits at
    /// the gate.
    /// </summary>
    public void Pause()
    {
        if (_playbackState != (int)PlaybackState.Playing)
        {
            return;
        }

        _pauseGate.Reset();

        _playbackState = (int)PlaybackState.Paused;
    }

    /// <summary>
    /// Resuming from Pause only reopens the gate. Otherwise Play starts a new process and writer,
    /// then blocks until the first chunk has been written, the source turns out to be empty, or
    /// startup fails.
    /// </summary>
    public void Play()
    {
        if (_playbackState == (int)PlaybackState.Paused)
        {
            _playbackState = (int)PlaybackState.Playing;
            _pauseGate.Set();
            return;
        }

        if (_source is null || _outputFormat is null)
        {
            throw new InvalidOperationException("IWavePlayer.Init is not called yet");
        }

        // One writer thread per instance; another Play while playing is ignored. Once it has
        // ended, after Stop or at the end of the source, Play starts over.
        if (_writerThread is { IsAlive: true })
        {
            return;
        }

        // The stop flag is cleared before the new thread starts, so a Stop from the previous run
        // does not end this one at once.
        Interlocked.Exchange(ref _stopRequested, 0);
        _process?.Dispose();

        var process = Process.Start(CreateProcessStartInfo(
            ResolveWasapiPlayerExecutable() ?? throw new InvalidOperationException("WASAPI player executable could not be found."),
            _outputFormat));
        if (process is null)
        {
            throw new InvalidOperationException("Could not start WASAPI player process.");
        }
        _process = process;
        // Both redirected outputs are read asynchronously, which drains the pipes so the player
        // does not block on writing to them.
        ConfigureProcessOutput(process);

        // The writer completes this with null once audio is flowing or the source ends, or with
        // the exception that stopped it.
        var readyToPlay = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _playbackState = (int)PlaybackState.Playing;
        _writerThread = new Thread(() => WriteAudio(readyToPlay)) { IsBackground = true, Name = "Briraria WASAPI Interval Player", Priority = ThreadPriority.AboveNormal };
        _writerThread.Start();

        // If nothing is written within 3 seconds, playback is stopped and Play throws. A startup
        // exception from the writer is rethrown on the caller's thread after Stop.
        if (!readyToPlay.Task.Wait(TimeSpan.FromSeconds(3)))
        {
            Stop();
            throw new InvalidOperationException("WASAPI player did not become ready within 3 seconds.");
        }

        var startupException = readyToPlay.Task.Result;
        if (startupException is not null)
        {
            Stop();
            throw startupException;
        }
    }

    /// <summary>
    /// Sets the stop flag, then opens the gate so a paused writer can see the flag and exit. It
    /// kills the player's whole process tree and ignores failures, since the process may already
    /// have exited.
    /// </summary>
    public void Stop()
    {
        Interlocked.Exchange(ref _stopRequested, 1);
        _pauseGate.Set();
        var process = _process;
        if (process is not null)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception)
            {
            }
        }

        var thread = _writerThread;
        // The join is skipped on the writer thread itself, for example when a PlaybackStopped
        // handler calls Stop, because joining itself would wait out the full 2-second timeout.
        // Otherwise it waits at most 2 seconds.
        if (thread is not null && !ReferenceEquals(thread, Thread.CurrentThread))
        {
            thread.Join(TimeSpan.FromSeconds(2));
        }

        _playbackState = (int)PlaybackState.Stopped;
    }

    /// <summary>
    /// Stop runs first so the writer thread no longer uses the gate or the process before they are
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _pauseGate.Dispose();
        _process?.Dispose();
        _process = null;
    }

    /// <summary>
    /// Prefers the loopback executable and falls back to the plain player. Returns null if neither
    /// path resolves, and Play then throws.
    /// </summary>
    internal static string? ResolveWasapiPlayerExecutable()
    {
        return NativeLibAccess.GetProcessPath(OsName.WasapiLoopbackExecutable) ??
               NativeLibAccess.GetProcessPath(OsName.WasapiPlayerExecutable);
    }

    /// <summary>
    /// Builds a windowless, redirected start with sample rate and channel count taken from the
    /// format, using invariant culture so the numbers never get locale separators.
    /// </summary>
    internal static ProcessStartInfo CreateProcessStartInfo(string executablePath, WaveFormat format)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Only the loopback executable gets the "player" subcommand in front of the shared
        // options; it is matched by exact, case-sensitive file name.
        if (string.Equals(Path.GetFileName(executablePath), OsName.WasapiLoopbackExecutable, StringComparison.Ordinal))
        {
            startInfo.ArgumentList.Add("player");
        }

        startInfo.ArgumentList.Add("--defaults");
        startInfo.ArgumentList.Add("--multimedia");
        startInfo.ArgumentList.Add("--low-latency");
        startInfo.ArgumentList.Add("--rate");
        startInfo.ArgumentList.Add(format.SampleRate.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--channels");
        startInfo.ArgumentList.Add(format.Channels.ToString(CultureInfo.InvariantCulture));
        // Init converts every source to 16-bit PCM, little-endian like the samples it writes.
        startInfo.ArgumentList.Add("--format");
        startInfo.ArgumentList.Add("s16le");

        return startInfo;
    }

    internal static void ApplyVolume(Span<byte> buffer, float volume)
    {
        Playback.PcmVolume.Apply(buffer, volume);
    }

    /// <summary>
    /// Runs on the writer thread. It reads chunks from the source, applies the volume and writes
    /// them to the player's standard input until the source ends or Stop is requested.
    /// </summary>
    private void WriteAudio(TaskCompletionSource<Exception?> readyToPlay)
    {
        var localReadyToPlay = false;
        try
        {
            var process = _process ?? throw new InvalidOperationException("Could not start WASAPI player process.");
            var source = _source ?? throw new InvalidOperationException("IWavePlayer.Init is not called yet");
            var stream = process.StandardInput.BaseStream;
            var buffer = new byte[CalculateWriteSize(source.WaveFormat)];

            while (Volatile.Read(ref _stopRequested) == 0)
            {
                // The flag is checked again after the gate, because Stop opens the gate only so
                // this thread can leave.
                _pauseGate.Wait();
                if (Volatile.Read(ref _stopRequested) != 0)
                {
                    break;
                }

                var read = source.Read(buffer);
                if (read <= 0)
                {
                    break;
                }

                // Drops a trailing partial frame so the player never receives a split sample. For
                // example, with a BlockAlign of 4, a read of 4410 bytes is cut to 4408 and the
                // last 2 bytes are discarded.
                var blockAlign = source.WaveFormat.BlockAlign;
                if (blockAlign > 1)
                {
                    read -= read % blockAlign;
                }

                if (read <= 0)
                {
                    break;
                }

                Playback.PcmVolume.Apply(buffer.AsSpan(0, read), _volume);
                stream.Write(buffer, 0, read);
                // Only the first chunk is flushed at once, which is what lets Play return quickly
                // instead of waiting on stream buffering.
                if (!localReadyToPlay)
                {
                    stream.Flush();
                    localReadyToPlay = true;
                    readyToPlay.TrySetResult(null);
                }
            }

            // At a natural end, closing standard input signals end of data, and the thread waits
            // for the player to finish the buffered audio. After Stop the process has already been
            // killed, so this step is skipped.
            if (Volatile.Read(ref _stopRequested) == 0)
            {
                try
                {
                    process.StandardInput.Close();
                }
                catch (Exception)
                {
                }

                try
                {
                    if (!process.HasExited)
                    {
                        process.WaitForExit();
                    }
                }
                catch (Exception)
                {
                }
            }

            // An empty source still completes the startup signal with null, so Play returns rather
            // than timing out.
            if (!localReadyToPlay)
            {
                readyToPlay.TrySetResult(null);
            }
        }
        catch (Exception ex)
        {
            // Failures go to Play through the signal. If Play has already returned, TrySetResult
            // does nothing and the exception is dropped.
            readyToPlay.TrySetResult(ex);
        }
        finally
        {
            // PlaybackStopped is raised only after audio was actually written and no Stop was
            // requested, so it reports natural ends and write failures but not explicit stops.
            _playbackState = (int)PlaybackState.Stopped;
            if (localReadyToPlay && Volatile.Read(ref _stopRequested) == 0)
            {
                PlaybackStopped?.Invoke(this, new StoppedEventArgs());
            }
        }
    }

    /// <summary>
    /// Aims for one tenth of a second, rounded down to whole frames, and never less than one frame.
    /// For 44100 Hz stereo 16-bit, 176400 bytes per second gives 17640, which is already a multiple
    /// of 4.
    /// </summary>
    private static int CalculateWriteSize(WaveFormat format)
    {
        var bytesPerSecond = format.AverageBytesPerSecond;
        var preferredSize = Math.Max(format.BlockAlign, bytesPerSecond / 10);
        var blockSize = Math.Max(1, format.BlockAlign);
        preferredSize -= preferredSize % blockSize;
        return Math.Max(blockSize, preferredSize);
    }

    /// <summary>
    /// Must be called after Process.Start, and once per process.
    /// </summary>
    private static void ConfigureProcessOutput(Process process)
    {
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }
}
