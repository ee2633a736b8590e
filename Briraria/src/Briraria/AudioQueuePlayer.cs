/*
 * Plays PCM audio from an NAudio wave provider through the AudioToolbox audio queue API, exposed
 * as an IWavePlayer. Play builds a native output queue, fills up to three buffers from the source
 * and starts it; the native callback then refills each buffer as it drains and enqueues it again.
 * A GCHandle to the player travels as the callback's user data, and _sync guards the queue handle
 * and buffer state shared by caller threads and the callback. Stop and Dispose both go through
 * Shutdown, which tears the queue down and frees the handle, while PlaybackStopped is raised once
 * every buffer finds the source empty.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace Briraria;

internal sealed class AudioQueuePlayer : IWavePlayer
{
	private const uint LinearPcmFormat = 0x6C70636D, SignedPackedFlags = 12;
	private readonly object _sync = new object();
	private readonly List<nint> _buffers = new List<nint>();
	private GCHandle _selfHandle;
	private AudioQueueOutputCallback _callback;
	private IWaveProvider _source;
	private WaveFormat _format;
	private nint _queue;
	private byte[] _scratch = Array.Empty<byte>();
	private volatile float _volume = 1f;
	private int _disposing, _activeBuffers, _stopped, _state;
	private const int BufferCount = 3;
	/// <summary>
	/// Out-of-range values are clamped, so 1.5 becomes 1 and -0.2 becomes 0; FillAndEnqueue reads
	/// the value for each refill, so a change is heard from the next buffer on.
	/// </summary>
	public float Volume { get { return _volume; } set { _volume = Math.Clamp(value, 0f, 1f); } }
	public PlaybackState PlaybackState { get { return (PlaybackState)_state; } }
	public WaveFormat OutputWaveFormat { get { return _format ?? throw new InvalidOperationException(a.eo.쨽쨻()); } }
	public event EventHandler<StoppedEventArgs> PlaybackStopped;
	/// <summary>
	/// CreateDescription always declares 16 bits per channel, so playback relies on the format
	/// stored here being 16-bit PCM; Init must run before Play.
	/// </summary>
	public void Init(IWaveProvider waveProvider) { _source = Playback.WaveProviderFactory.EnsurePcm16(waveProvider); _format = _source.WaveFormat; }
	public void Pause() 
	{
		lock (_sync)
		{
			// Pausing does nothing unless a live queue is playing.
			if (_state != (int)PlaybackState.Playing || _queue == nint.Zero) return;
			AudioQueuePause(_queue);
			_state = (int)PlaybackState.Paused;
		}
	}
	public void Play()
	{
		lock (_sync)
		{
			// A paused queue is resumed in place rather than rebuilt.
			if (_state == (int)PlaybackState.Paused)
			{
				if (_queue != nint.Zero && AudioQueueStart(_queue, nint.Zero) != 0) throw new InvalidOperationException(a.eo.쨽쨼());
				_state = (int)PlaybackState.Playing;
				return;
			}
			if (_source == null || _format == null) throw new InvalidOperationException(a.eo.쨽쨻());
			// A queue already exists and is not paused, so a second Play does nothing.
			if (_queue != nint.Zero) return;
			// A Play after Stop starts over, so the flags the last Shutdown set are cleared.
			_disposing = _stopped = _activeBuffers = 0;
			// The buffer field offsets read in FillAndEnqueue and OutputCallback assume a 64-bit
			// little-endian layout.
			if (nint.Size != 8 || !BitConverter.IsLittleEndian) throw new PlatformNotSupportedException();
			AudioStreamBasicDescription description = CreateDescription(_format);
			_selfHandle = GCHandle.Alloc(this);
			// A static reference keeps the delegate from being collected while native code holds
			// its function pointer; one delegate serves every player, since the user data picks
			// out the player.
			_callback = CallbackHolder.Callback ??= OutputCallback;
			int status = AudioQueueNewOutput(ref description, _callback, GCHandle.ToIntPtr(_selfHandle), nint.Zero, nint.Zero, 0, out _queue);
			if (status != 0 || _queue == nint.Zero) throw new InvalidOperationException(a.eo.쨽쨽() + status + a.eo.쨽쨾());
			// About a tenth of a second per buffer, rounded down to whole frames: at 11025 Hz
			// stereo 16-bit, 44100 / 10 = 4410 bytes, less 4410 % 4 = 2, gives 4408.
			int bufferSize = Math.Max(_format.BlockAlign, _format.AverageBytesPerSecond / 10);
			bufferSize -= bufferSize % Math.Max(1, _format.BlockAlign);
			for (int i = 0; i < BufferCount; i++)
			{
				if (AudioQueueAllocateBuffer(_queue, (uint)bufferSize, out nint buffer) != 0) throw new InvalidOperationException(a.eo.쨽쨿());
				_buffers.Add(buffer);
				// If the source runs dry early, fewer than three buffers are queued;
				// _activeBuffers counts only enqueued ones, and none at all means there is nothing
				// to play.
				if (!FillAndEnqueue(buffer, bufferSize)) break;
				_activeBuffers++;
			}
			if (_activeBuffers == 0) throw new InvalidOperationException(a.eo.쨽쩀());
		}
		int startStatus = AudioQueueStart(_queue, nint.Zero);
		if (startStatus != 0) throw new InvalidOperationException(a.eo.쨽쩁() + startStatus + a.eo.쨽쨾());
		_state = (int)PlaybackState.Playing;
	}
	public void Stop() => Shutdown();
	public void Dispose() => Shutdown();
	private bool FillAndEnqueue(nint buffer, int size)
	{
		// False tells the caller the buffer was not enqueued, because shutdown has begun or the
		// source has no whole frame left.
		if (_source == null || _format == null || Volatile.Read(ref _disposing) != 0) return false;
		int blockAlign = Math.Max(1, _format.BlockAlign);
		if (_scratch.Length < size) _scratch = new byte[size];
		// A partial frame is dropped, so a read of 4410 bytes with 4-byte frames keeps 4408.
		int read = _source.Read(_scratch.AsSpan(0, size)); read -= read % blockAlign;
		if (read <= 0) return false;
		Playback.PcmVolume.Apply(_scratch.AsSpan(0, read), _volume);
		// The native buffer record holds its capacity at offset 0, its data pointer at offset 8
		// and its filled byte count at offset 16.
		nint audioData = Marshal.ReadIntPtr(buffer, 8);
		Marshal.Copy(_scratch, 0, audioData, read);
		Marshal.WriteInt32(buffer, 16, read);
		if (AudioQueueEnqueueBuffer(_queue, buffer, 0, nint.Zero) != 0) throw new InvalidOperationException(a.eo.쨽쩂());
		return true;
	}
	private void Shutdown()
    {
		nint queue;
		GCHandle selfHandle;
		lock (_sync)
		{
			// Only the first call tears down; later calls just report Stopped.
			if (Interlocked.Exchange(ref _stopped, 1) != 0)
			{
				_state = (int)PlaybackState.Stopped;
				return;
			}
			// Set before the queue is stopped, so a callback that still gets in sees it and
			// returns without refilling.
			Interlocked.Exchange(ref _disposing, 1);
			queue = _queue;
			_queue = nint.Zero;
			selfHandle = _selfHandle;
			_selfHandle = default;
			// The buffers belong to the queue and are released when it is disposed.
			_buffers.Clear();
			_state = (int)PlaybackState.Stopped;
		}
		// Stopped outside the lock: a synchronous stop waits for a running callback, which may be
		// waiting on the lock itself. The handle is freed only once no callback can run.
		if (queue != nint.Zero)
		{
			AudioQueueStop(queue, 1);
			AudioQueueDispose(queue, 1);
		}
		if (selfHandle.IsAllocated) selfHandle.Free();
	}
	private static void OutputCallback(nint userData, nint queue, nint buffer)
    {
		AudioQueuePlayer player;
		// FromIntPtr throws on a freed handle, which means the player has already shut down.
		try { player = GCHandle.FromIntPtr(userData).Target as AudioQueuePlayer; } catch (InvalidOperationException) { return; }
		if (player == null) return;
		bool finished = false;
		lock (player._sync)
		{
			if (Volatile.Read(ref player._disposing) != 0 || player._queue == nint.Zero) return;
			int capacity = Marshal.ReadInt32(buffer);
			try
			{
				if (player.FillAndEnqueue(buffer, capacity)) return;
				// The source is empty, so this buffer leaves the rotation; playback ends when the
				// last active buffer comes back empty or a refill throws.
				player._activeBuffers--;
				finished = player._activeBuffers <= 0;
			}
			catch (Exception) { finished = true; }
		}
		if (finished)
		{
			player._state = (int)PlaybackState.Stopped;
			// Raised on the thread pool, off the audio callback thread and outside the lock, with
			// a null exception even when a refill threw.
			ThreadPool.QueueUserWorkItem(_ => player.PlaybackStopped?.Invoke(player, new StoppedEventArgs(null)));
		}
	}
	private static AudioStreamBasicDescription CreateDescription(WaveFormat format)
	{
		// Each packet is one frame of BlockAlign bytes, for example 4 bytes for 16-bit stereo.
		return new AudioStreamBasicDescription { SampleRate = format.SampleRate, FormatId = LinearPcmFormat, FormatFlags = SignedPackedFlags, BytesPerPacket = (uint)format.BlockAlign, FramesPerPacket = 1, BytesPerFrame = (uint)format.BlockAlign, ChannelsPerFrame = (uint)format.Channels, BitsPerChannel = 16 };
	}
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void AudioQueueOutputCallback(nint userData, nint queue, nint buffer);
	/// <summary>
	/// Field order and types follow the native stream description passed by reference to
	/// AudioQueueNewOutput.
	/// </summary>
	private struct AudioStreamBasicDescription { public double SampleRate; public uint FormatId, FormatFlags, BytesPerPacket, FramesPerPacket, BytesPerFrame, ChannelsPerFrame, BitsPerChannel, Reserved; }
	private static class CallbackHolder { public static AudioQueueOutputCallback Callback; }
	[DllImport("AudioToolbox", EntryPoint = "AudioQueueNewOutput", CallingConvention = CallingConvention.Cdecl)] private static extern int AudioQueueNewOutput(ref AudioStreamBasicDescription format, AudioQueueOutputCallback callback, nint userData, nint runLoop, nint runLoopMode, uint flags, out nint queue);
	[DllImport("AudioToolbox", EntryPoint = "AudioQueueAllocateBuffer", CallingConvention = CallingConvention.Cdecl)] private static extern int AudioQueueAllocateBuffer(nint queue, uint size, out nint buffer);
	[DllImport("AudioToolbox", EntryPoint = "AudioQueueEnqueueBuffer", CallingConvention = CallingConvention.Cdecl)] private static extern int AudioQueueEnqueueBuffer(nint queue, nint buffer, uint packetDescriptionCount, nint packetDescriptions);
	[DllImport("AudioToolbox", EntryPoint = "AudioQueueStart", CallingConvention = CallingConvention.Cdecl)] private static extern int AudioQueueStart(nint queue, nint startTime);
	[DllImport("AudioToolbox", EntryPoint = "AudioQueuePause", CallingConvention = CallingConvention.Cdecl)] private static extern int AudioQueuePause(nint queue);
	[DllImport("AudioToolbox", EntryPoint = "AudioQueueStop", CallingConvention = CallingConvention.Cdecl)] private static extern int AudioQueueStop(nint queue, byte immediate);
	[DllImport("AudioToolbox", EntryPoint = "AudioQueueDispose", CallingConvention = CallingConvention.Cdecl)] private static extern int AudioQueueDispose(nint queue, byte immediate);
}
