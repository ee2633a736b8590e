/*
 * Plays the login sound clip and reports when it finishes. Play first stops any earlier playback,
 * then tries an NAudio player wrapped in NativeSession. If that fails, Windows reports NoSpeaker,
 * while other systems fall back to an external player process. The current session, process and
 * temp file are shared static state guarded by Sync. Stop clears that state under the lock and
 * releases the resources outside it. Completed fires only when the playback that ends is still the
 * current one, so playback that was stopped or replaced raises nothing.
 */
using Briraria.Host.Contracts;
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Briraria.Ui.Login;

internal static class LoginSpeaker
{
  /// <summary>
  /// Reads the WAV clip from a read-only in-memory stream. On Windows, volume is applied by a
  /// VolumeAwareWaveProvider16 between the reader and the driver; elsewhere the driver's own Volume
  /// is used.
  /// </summary>
  private sealed class NativeSession : IDisposable
  {
    private readonly IWavePlayer _player;
    private readonly WaveFileReader _reader;
    private readonly MemoryStream _source;
    private readonly Playback.VolumeAwareWaveProvider16? _forced;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so only the first Dispose call releases resources
    /// when Stop and a completion race.
    /// </summary>
    private int _disposed;

    public NativeSession(byte[] data, float defaultVolume)
    {
      _source = new(data, writable: false);
      _reader = new(_source);
      IWaveProvider output = _reader;
      _forced = null;
      if (OperatingSystem.IsWindows())
      {
        _forced = new(_reader, defaultVolume);
        output = _forced;
      }
      // When the provider applies the gain, the driver gets 1f so the volume is not applied twice:
      // a defaultVolume of 0.5 scales the samples by 0.5 and leaves the driver at 1.
      _player = Playback.AudioDriverPolicy.Create(
        _forced == null ? defaultVolume : 1f);
      _player.PlaybackStopped += Complete;
      _player.Init(output);
    }

    public void SetVolume(float value)
    {
      value = Math.Clamp(value, 0f, 1f);
      if (_forced != null)
      {
        _forced.Volume = value;
        return;
      }
      _player.Volume = value;
    }

    public void Play() => _player.Play();

    public void Dispose()
    {
      // Exchange returns the previous value, so a second caller sees 1 and returns at once.
      if (Interlocked.Exchange(ref _disposed, 1) != 0)
      {
        return;
      }

      // Errors from stopping are swallowed so the three disposes below still run.
      try
      {
        _forced?.Volume = 0f;
        _player.Stop();
      }
      catch (Exception)
      {
      }

      _player.Dispose();
      _reader.Dispose();
      _source.Dispose();
    }

    private void Complete(object? _, StoppedEventArgs __)
    {
      // Runs on the thread pool rather than inside the player's PlaybackStopped handler, because
      // Stop disposes this same player. Owns returns false once Stop or a newer Play has replaced
      // this session, so Completed is raised only for the session still active.
      _ = ThreadPool.QueueUserWorkItem(state =>
      {
        if (!LoginSpeaker.Owns(this))
        {
          return;
        }
        LoginSpeaker.Stop();
        LoginSpeaker._completed?.Invoke();
      });
    }
  }

  /// <summary>
  /// Guards _active, _synthesis and _tempFile together; _completed is updated without the lock.
  /// </summary>
  private static readonly object Sync = new();
  private static Action? _completed;
  /// <summary>
  /// The current NativeSession, if any.
  /// </summary>
  private static IDisposable? _active;
  /// <summary>
  /// The external player process, published by Supervise.
  /// </summary>
  private static Process? _synthesis;
  /// <summary>
  /// The WAV copy an external player reads; Stop deletes it.
  /// </summary>
  private static string? _tempFile;

  public static string NoSpeaker => StudentFault.LoginNoSpeaker;

  public static event Action? Completed
  {
    add
    {
      // Lock-free add: combine with the observed value and publish it only if _completed is
      // unchanged; otherwise retry from the value another thread published.
      Action? observed = _completed;
      while (true)
      {
        Action? revised = (Action?)Delegate.Combine(observed, value);
        Action? published = Interlocked.CompareExchange(
          ref _completed, revised, observed);
        if (ReferenceEquals(published, observed))
        {
          return;
        }
        observed = published;
      }
    }
    remove
    {
      Action? observed = _completed;
      while (true)
      {
        Action? revised = (Action?)Delegate.Remove(observed, value);
        Action? published = Interlocked.CompareExchange(
          ref _completed, revised, observed);
        if (ReferenceEquals(published, observed))
        {
          return;
        }
        observed = published;
      }
    }
  }

  /// <summary>
  /// Returns true with a null error once playback has started. Any exception, such as a missing
  /// resource, clears partial state and yields NoSpeaker.
  /// </summary>
  public static bool Play(float volume, out string? error)
  {
    Stop();
    try
    {
      byte[] data = ProtectedPayload.Decrypt();
      if (Native(data, Math.Clamp(volume, 0f, 1f)))
      {
        error = null;
        return true;
      }
      // On Windows there is no fallback; elsewhere Macos returns null when an external player
      // started.
      error = OperatingSystem.IsWindows() ? NoSpeaker : Macos(data);
      return error == null;
    }
    catch (Exception)
    {
      Stop();
      error = NoSpeaker;
      return false;
    }
  }

  public static void SetVolume(float value)
  {
    value = Math.Clamp(value, 0f, 1f);
    lock (Sync)
    {
      if (_active is NativeSession session)
      {
        session.SetVolume(value);
      }
    }
  }

  /// <summary>
  /// Takes and clears the shared state under the lock, then disposes, kills and deletes outside it.
  /// Each step swallows its own errors so the later cleanup still runs.
  /// </summary>
  public static void Stop()
  {
    IDisposable? session;
    Process? process;
    string? temp;
    lock (Sync)
    {
      session = _active;
      process = _synthesis;
      temp = _tempFile;
      _active = null;
      _synthesis = null;
      _tempFile = null;
    }
    try { session?.Dispose(); }
    catch (Exception)
    {
    }
    if (process != null)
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
        // Process exit races are expected.
      }
      try { process.Dispose(); }
      catch (Exception)
      {
      }
    }
    if (temp != null)
    {
      try { File.Delete(temp); }
      catch (Exception)
      {
      }
    }
  }

  internal static void Activate(IDisposable session)
  {
    lock (Sync)
    {
      _active = session;
    }
  }

  internal static bool Owns(IDisposable session)
  {
    lock (Sync)
    {
      return ReferenceEquals(_active, session);
    }
  }

  /// <summary>
  /// macOS uses only afplay. Other systems try ffplay, then mpv, then mpg123, each only when found
  /// on PATH.
  /// </summary>
  private static string? Macos(byte[] data)
  {
    if (OperatingSystem.IsMacOS())
    {
      return PlayFile("/usr/bin/afplay", data)
        ? null
        : NoSpeaker;
    }
    if (Executable("ffplay") && Command("ffplay", data))
    {
      return null;
    }
    if (Executable("mpv") && PlayFile("mpv", data))
    {
      return null;
    }
    if (Executable("mpg123") && PlayFile("mpg123", data))
    {
      return null;
    }

    return NoSpeaker;
  }

  /// <summary>
  /// On any failure the partly built session is disposed and false is returned so Play can fall
  /// back.
  /// </summary>
  private static bool Native(byte[] data, float volume)
  {
    NativeSession? session = null;
    try
    {
      session = new(data, volume);
      session.Play();
      Activate(session);
      return true;
    }
    catch (Exception)
    {
      session?.Dispose();
      return false;
    }
  }

  private static bool Command(string executable, byte[] data)
  {
    Process? process = null;
    try
    {
      process = Process.Start(Startup(executable));
      if (process == null)
      {
        return false;
      }
      Observe(process);
      process.StandardInput.BaseStream.Write(data);
      // Closing stdin marks the end of input after the whole clip is written.
      process.StandardInput.Close();
      return Supervise(process, tempFile: null);
    }
    catch (Exception)
    {
      Terminate(process);
      return false;
    }
  }

  /// <summary>
  /// The ffplay options: -nodisp opens no window, -autoexit quits at the end of the clip, and -i
  /// pipe:0 reads the clip from stdin.
  /// </summary>
  private static ProcessStartInfo Startup(string executable)
  {
    return new ProcessStartInfo
    {
      FileName = executable,
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      UseShellExecute = false,
      CreateNoWindow = true,
      ArgumentList =
      {
        "-nodisp", "-autoexit", "-i", "pipe:0",
      },
    };
  }

  private static bool PlayFile(string executable, byte[] data)
  {
    string? temp = null;
    Process? process = null;
    try
    {
      // The GUID in "N" format makes the file name unique among concurrent plays.
      temp = Path.Combine(
        Path.GetTempPath(), "briraria-login-" + Guid.NewGuid().ToString("N") + ".wav");
      File.WriteAllBytes(temp, data);
      process = Process.Start(new ProcessStartInfo
      {
        FileName = executable,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
        ArgumentList = { temp },
      });
      if (process == null)
      {
        // The temp file is not yet in _tempFile, so it is deleted here rather than by Stop.
        File.Delete(temp);
        return false;
      }
      Observe(process);
      return Supervise(process, temp);
    }
    catch (Exception)
    {
      Terminate(process);
      if (temp != null)
      {
        try { File.Delete(temp); }
        catch (Exception)
        {
        }
      }
      return false;
    }
  }

  /// <summary>
  /// Publishes the process so Stop can end it. A player still running after 400 ms counts as
  /// started. An earlier exit counts as failure and clears the state; only the exit of a started
  /// player completes the playback.
  /// </summary>
  private static bool Supervise(Process process, string? tempFile)
  {
    // Asynchronous continuations keep SetResult from running Surrendered, and its Stop call,
    // inline on the thread that sets the verdict.
    TaskCompletionSource<bool> started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    // Awaits the verdict: WaitForExit can raise Exited itself, before the verdict is set.
    async void Surrendered(object? _, EventArgs __)
    {
      if (!await started.Task.ConfigureAwait(false))
      {
        return;
      }
      bool native;
      lock (Sync)
      {
        // A process that Stop has already cleared or replaced is not current, so it completes
        // nothing.
        native = ReferenceEquals(_synthesis, process);
      }
      if (!native)
      {
        return;
      }
      Stop();
      _completed?.Invoke();
    }

    // The handler is attached and the process published before the wait, so an exit inside the 400
    // ms window is still observed.
    process.EnableRaisingEvents = true;
    process.Exited += Surrendered;
    lock (Sync)
    {
      _synthesis = process;
      _tempFile = tempFile;
    }
    // WaitForExit returns true when the player exits within 400 ms, which makes the verdict false.
    // For example, a player that fails after 100 ms is treated as not started.
    started.SetResult(!process.WaitForExit(400));
    if (started.Task.Result)
    {
      return true;
    }

    // Clears _synthesis and deletes the temp file so the caller can try the next player.
    Stop();

    return false;
  }

  private static void Observe(Process process)
  {
    process.BeginOutputReadLine();
    process.BeginErrorReadLine();
  }

  private static void Terminate(Process? process)
  {
    if (process == null) return;
    try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
    catch (Exception)
    {
    }
    process.Dispose();
  }

  /// <summary>
  /// Checks only that a file with exactly this name exists in some PATH directory, and returns
  /// false when PATH is unset or empty.
  /// </summary>
  private static bool Executable(string name)
  {
    string? path = Environment.GetEnvironmentVariable("PATH");
    if (string.IsNullOrEmpty(path))
    {
      return false;
    }

    foreach (string entry in path.Split(
      Path.PathSeparator,
      StringSplitOptions.RemoveEmptyEntries))
    {
      if (File.Exists(Path.Combine(entry, name)))
      {
        return true;
      }
    }
    return false;
  }
}
