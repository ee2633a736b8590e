/*
 * Plays a wave provider through an IAudioBackend by pumping it from a dedicated background thread.
 * Init converts the source to 16-bit PCM. The first Play builds the backend for that format,
 * starts the worker, and waits up to three seconds for its first write or its failure. The worker
 * reads about 100 ms at a time, trims to whole frames, scales by the current volume and writes to
 * the backend. The gate, stop flag and state field are shared with the worker: Pause closes the
 * gate, and Stop sets the flag and reopens it.
 */
using NAudio.Wave;

namespace Briraria.Playback;

internal sealed class ThreadedWasapiAudioPlayer : IWavePlayer
{
    private readonly Func<WaveFormat, Linux.IAudioBackend> playerFactory;
    private readonly ManualResetEventSlim gate = new(initialState: true);
    private IWaveProvider? source;
    private Linux.IAudioBackend? player;
    private WaveFormat? outputFormat;
    private Thread? worker;
    private volatile float volume = 1f;
    private int stop;
    private int state;
    private int disposed;
    private EventHandler<StoppedEventArgs>? playbackStopped;

    internal ThreadedWasapiAudioPlayer(Func<WaveFormat, Linux.IAudioBackend> playerFactory)
    {
        this.playerFactory = playerFactory;
    }

    public float Volume
    {
        get => volume;
        set => volume = Math.Clamp(value, 0f, 1f);
    }

    public PlaybackState PlaybackState => (PlaybackState)state;
    public WaveFormat OutputWaveFormat => outputFormat ?? throw new InvalidOperationException(BrirariaStrings.WaveFormatInitializationRequired);

    public event EventHandler<StoppedEventArgs>? PlaybackStopped
    {
        add => playbackStopped += value;
        remove => playbackStopped -= value;
    }

    public void Init(IWaveProvider provider)
    {
        source = WaveProviderFactory.EnsurePcm16(provider);
        outputFormat = source.WaveFormat;
    }

    public void Pause()
    {
        if (state != (int)PlaybackState.Playing) return;
        gate.Reset();
        state = (int)PlaybackState.Paused;
    }

    public void Play()
    {
        // Resuming reopens the gate for the waiting worker, and no new thread is started.
        if (state == (int)PlaybackState.Paused)
        {
            state = (int)PlaybackState.Playing;
            gate.Set();
            return;
        }
        if (source is null || outputFormat is null) throw new InvalidOperationException(BrirariaStrings.WaveFormatInitializationRequired);
        if (worker is not null) return;

        player = playerFactory(outputFormat);
        // Completes with null once the first buffer is written or the source ends empty, or with
        // the worker's exception.
        var ready = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        state = (int)PlaybackState.Playing;
        worker = new Thread(() => Worker(ready))
        {
            IsBackground = true,
            Name = BrirariaStrings.WasapiAudioPlaybackThread,
            Priority = ThreadPriority.AboveNormal,
        };
        worker.Start();

        // Play blocks here until the worker signals; on timeout the worker is stopped and Play
        // throws.
        if (!ready.Task.Wait(TimeSpan.FromSeconds(3)))
        {
            Stop();
            throw new InvalidOperationException(BrirariaStrings.WasapiAudioStartupTimeout);
        }

        if (ready.Task.Result is { } startupFailure)
        {
            Stop();
            throw startupFailure;
        }
    }

    public void Stop()
    {
        Interlocked.Exchange(ref stop, 1);
        // Opening the gate wakes a paused worker so it sees the flag. When Stop runs after
        // Dispose, the gate is already disposed.
        try { gate.Set(); } catch (ObjectDisposedException) { }

        var currentWorker = worker;
        // When Stop runs on the worker thread itself, for example from a PlaybackStopped handler,
        // there is no join; otherwise it waits up to two seconds.
        if (currentWorker is not null && currentWorker != Thread.CurrentThread)
            currentWorker.Join(TimeSpan.FromSeconds(2));
        state = (int)PlaybackState.Stopped;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        Stop();
        player?.Dispose();
        player = null;
        gate.Dispose();
    }

    private void Worker(TaskCompletionSource<Exception?> ready)
    {
        var startedReadyCompletion = false;
        try
        {
            var provider = source ?? throw new InvalidOperationException(BrirariaStrings.WaveFormatInitializationRequired);
            var activePlayer = player ?? throw new InvalidOperationException(BrirariaStrings.WasapiPlayerUnavailable);
            var buffer = new byte[CreateReadBufferSize(provider.WaveFormat)];

            while (Volatile.Read(ref stop) == 0)
            {
                gate.Wait();
                if (Volatile.Read(ref stop) != 0) break;

                var read = provider.Read(buffer);
                if (read <= 0) break;

                var alignment = provider.WaveFormat.BlockAlign;
                // Trims to whole frames: with a BlockAlign of 4, 4098 read bytes become 4096.
                if (alignment > 1) read -= read % alignment;
                if (read <= 0) break;

                PcmVolume.Apply(buffer.AsSpan(0, read), volume);
                activePlayer.Write(buffer, read);
                if (!startedReadyCompletion)
                {
                    startedReadyCompletion = true;
                    ready.TrySetResult(null);
                }
            }

            // Outside pause/manual stop, draining preserves the final samples.
            if (Volatile.Read(ref stop) == 0)
                activePlayer.Drain();
            // If no data was ever written, Play is still released without an error.
            if (!startedReadyCompletion) ready.TrySetResult(null);
        }
        catch (Exception ex)
        {
            ready.TrySetResult(ex);
        }
        finally
        {
            state = (int)PlaybackState.Stopped;
            // The event fires only when playback had started and then ended without Stop.
            if (startedReadyCompletion && Volatile.Read(ref stop) == 0)
                playbackStopped?.Invoke(this, new StoppedEventArgs(null));
        }
    }

    private static int CreateReadBufferSize(WaveFormat format)
    {
        // About 100 ms, rounded down to whole frames and at least one frame: 11025 Hz mono 16-bit
        // gives 22050 / 10 = 2205, which is trimmed to 2204.
        var bytesPerHundredMs = format.AverageBytesPerSecond / 10;
        var size = Math.Max(format.BlockAlign, bytesPerHundredMs);
        var alignment = Math.Max(1, format.BlockAlign);
        size -= size % alignment;
        return Math.Max(alignment, size);
    }
}
