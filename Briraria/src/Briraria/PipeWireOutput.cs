/*
 * Plays an NAudio wave provider through a PipeWire stream driven by its own thread loop. Init
 * stores a PCM16 source. Play then builds the loop, an unmanaged event table whose static
 * callbacks find this instance through a GCHandle passed as user data, and a format POD from
 * BuildFormat. It connects the stream and waits up to three seconds for the state callback to
 * report it ready or failed. On the loop thread, OnProcess pulls audio from the source into
 * dequeued buffers until the source runs short; that starts a drain, which ends in OnDrained
 * raising PlaybackStopped. Stop and Dispose share one teardown that disables the callbacks first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace Briraria
{
    internal sealed class PipeWireOutput : IWavePlayer, IDisposable
    {
        private const string LibraryName = "libpipewire-0.3.so.0";

        private const int DirectionOutput = 1;
        private const uint AnyTarget = uint.MaxValue;
        private const int AutoConnectFlag = 1;
        private const int MapBuffersFlag = 4;
        private const int StreamStateError = -1;
        private const int StreamStatePaused = 2;

        /// <summary>
        /// Process-wide cache for IsAvailable: 0 means unprobed, 1 means available, -1 means
        /// missing.
        /// </summary>
        private static int availability;
        /// <summary>
        /// Set once, so pw_init runs only for the first Play in the process.
        /// </summary>
        private static int libraryInitialized;

        /// <summary>
        /// Handle passed to native code as user data; the static callbacks turn it back into this
        /// instance, and Shutdown frees it last.
        /// </summary>
        private GCHandle selfHandle;
        private IntPtr threadLoop;
        private IntPtr stream;
        /// <summary>
        /// eventsMemory, formatPod and formatParams are unmanaged blocks handed to the stream;
        /// Shutdown frees them only after the stream is destroyed.
        /// </summary>
        private IntPtr eventsMemory;
        private IntPtr formatPod;
        private IntPtr formatParams;

        private IWaveProvider? source;
        private WaveFormat? format;
        /// <summary>
        /// OnStateChanged completes this with null once the stream reaches the paused state or
        /// beyond, or with an exception on error; Play waits on it.
        /// </summary>
        private TaskCompletionSource<Exception?>? startup;

        /// <summary>
        /// The delegates are kept in fields so they stay reachable while native code holds function
        /// pointers made from them.
        /// </summary>
        private StateChangedCallback? stateChangedCallback;
        private ProcessCallback? processCallback;
        private DrainedCallback? drainedCallback;

        /// <summary>
        /// Int flags read by the loop thread through Volatile or Interlocked. callbacksDisabled
        /// silences the callbacks, draining stops further fills once the source ran short,
        /// shutdownStarted makes the teardown run once, and playbackState holds an NAudio
        /// PlaybackState value.
        /// </summary>
        private int callbacksDisabled;
        private int draining;
        private int shutdownStarted;
        private int playbackState;

        /// <summary>
        /// Array the source reads into; Play sizes it, and FillBuffer grows it when a native buffer
        /// asks for more.
        /// </summary>
        private byte[] scratch = Array.Empty<byte>();
        /// <summary>
        /// Written from any thread through Volume and read on the loop thread in FillBuffer.
        /// </summary>
        private volatile float volume = 1f;

        [DllImport(LibraryName, EntryPoint = "pw_init", CallingConvention = CallingConvention.Cdecl)]
        private static extern void PwInit(IntPtr argc, IntPtr argv);

        [DllImport(LibraryName, EntryPoint = "pw_thread_loop_new", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ThreadLoopNew([MarshalAs(UnmanagedType.LPUTF8Str)] string name, IntPtr props);

        [DllImport(LibraryName, EntryPoint = "pw_thread_loop_get_loop", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ThreadLoopGetLoop(IntPtr loop);

        [DllImport(LibraryName, EntryPoint = "pw_thread_loop_start", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ThreadLoopStart(IntPtr loop);

        [DllImport(LibraryName, EntryPoint = "pw_thread_loop_stop", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ThreadLoopStop(IntPtr loop);

        [DllImport(LibraryName, EntryPoint = "pw_thread_loop_lock", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ThreadLoopLock(IntPtr loop);

        [DllImport(LibraryName, EntryPoint = "pw_thread_loop_unlock", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ThreadLoopUnlock(IntPtr loop);

        [DllImport(LibraryName, EntryPoint = "pw_thread_loop_destroy", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ThreadLoopDestroy(IntPtr loop);

        [DllImport(LibraryName, EntryPoint = "pw_properties_new_string", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PropertiesNewString([MarshalAs(UnmanagedType.LPUTF8Str)] string properties);

        [DllImport(LibraryName, EntryPoint = "pw_stream_new_simple", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr StreamNewSimple(IntPtr loop, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, IntPtr props, IntPtr events, IntPtr user_data);

        [DllImport(LibraryName, EntryPoint = "pw_stream_connect", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StreamConnect(IntPtr stream, int direction, uint target_id, int flags, IntPtr pods, uint n_pods);

        [DllImport(LibraryName, EntryPoint = "pw_stream_destroy", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StreamDestroy(IntPtr stream);

        [DllImport(LibraryName, EntryPoint = "pw_stream_dequeue_buffer", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr StreamDequeueBuffer(IntPtr stream);

        [DllImport(LibraryName, EntryPoint = "pw_stream_queue_buffer", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StreamQueueBuffer(IntPtr stream, IntPtr buffer);

        [DllImport(LibraryName, EntryPoint = "pw_stream_set_active", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StreamSetActive(IntPtr stream, byte active);

        [DllImport(LibraryName, EntryPoint = "pw_stream_flush", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StreamFlush(IntPtr stream, byte drain);

        public float Volume
        {
            get => volume;
            // Out-of-range values are clamped, so 1.5 stores 1 and -0.2 stores 0.
            set => volume = Math.Clamp(value, 0f, 1f);
        }

        public NAudio.Wave.PlaybackState PlaybackState => (NAudio.Wave.PlaybackState)playbackState;

        /// <summary>
        /// Throws until Init has stored a format.
        /// </summary>
        public NAudio.Wave.WaveFormat OutputWaveFormat => format ?? throw new InvalidOperationException(Strings.NotInitialized());

        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        internal static bool IsAvailable
        {
            get
            {
                int cached = Volatile.Read(ref availability);

                if (cached != 0)
                {
                    return cached > 0;
                }

                // All three exports must resolve for the library to count as available;
                // CompareExchange keeps the first result stored if two threads probe at once.
                bool available =
                    NativeLibrary.TryLoad(Strings.PipeWireLibrary(), out IntPtr library)
                    && NativeLibrary.TryGetExport(library, Strings.PipeWireRequiredExport1(), out _)
                    && NativeLibrary.TryGetExport(library, Strings.PipeWireRequiredExport2(), out _)
                    && NativeLibrary.TryGetExport(library, Strings.PipeWireRequiredExport3(), out _);

                Interlocked.CompareExchange(ref availability, available ? 1 : -1, 0);
                return available;
            }
        }

        /// <summary>
        /// Serializes the format as a little-endian POD: an outer object holding fixed id and int
        /// properties, the sample rate, the channel count and a channel-position array. Rates at or
        /// below zero and channel counts outside 1 to 8 throw before anything is built.
        /// </summary>
        internal static byte[] BuildFormat(int sampleRate, int channels)
        {
            if (sampleRate <= 0 || channels < 1 || channels > 8)
            {
                throw new ArgumentOutOfRangeException(Strings.FormatArgumentName());
            }

            var pod = new PodBuilder();

            int objectStart = pod.BeginPod(15u);
            pod.WriteUInt32(262147u);
            pod.WriteUInt32(3u);
            pod.AddId(1u, 1u);
            pod.AddId(2u, 1u);
            pod.AddId(65537u, 259u);
            pod.AddInt(65539u, (uint)sampleRate);
            pod.AddInt(65540u, (uint)channels);
            pod.AddPositions(GetChannelPositions(channels));
            // Closing the outer pod last makes its size cover every property written after its
            // header.
            pod.EndPod(objectStart);

            return pod.ToArray();
        }

        public void Init(NAudio.Wave.IWaveProvider provider)
        {
            // The provider goes through EnsurePcm16 first, and format is taken from that result
            // rather than from the argument.
            source = Playback.WaveProviderFactory.EnsurePcm16(provider);
            format = source.WaveFormat;
        }

        public void Pause()
        {
            // Only a playing instance with a live loop is paused; otherwise nothing changes.
            if (playbackState != (int)NAudio.Wave.PlaybackState.Playing || threadLoop == IntPtr.Zero)
            {
                return;
            }

            // The thread loop's lock is held around the stream call so it does not overlap the
            // loop thread's own callbacks.
            ThreadLoopLock(threadLoop);

            try
            {
                StreamSetActive(stream, 0);
            }
            finally
            {
                ThreadLoopUnlock(threadLoop);
            }

            playbackState = (int)NAudio.Wave.PlaybackState.Paused;
        }

        public void Play()
        {
            // From Paused, the existing stream is only reactivated and no new stream is built.
            if (playbackState == (int)NAudio.Wave.PlaybackState.Paused)
            {
                if (threadLoop != IntPtr.Zero)
                {
                    ThreadLoopLock(threadLoop);

                    try
                    {
                        StreamSetActive(stream, 1);
                    }
                    finally
                    {
                        ThreadLoopUnlock(threadLoop);
                    }
                }

                playbackState = (int)NAudio.Wave.PlaybackState.Playing;
                return;
            }

            if (source == null || format == null)
            {
                throw new InvalidOperationException(Strings.NotInitialized());
            }

            // A stream already exists, so a repeated Play while playing does nothing.
            if (stream != IntPtr.Zero)
            {
                return;
            }

            // FillBuffer reads native structures at fixed pointer offsets, and CreateEvents
            // expects an 80-byte table; both assume 8-byte pointers on a little-endian machine.
            if (IntPtr.Size != 8 || !BitConverter.IsLittleEndian)
            {
                throw new PlatformNotSupportedException();
            }

            // A Play after Stop builds a new stream, so the flags the last Shutdown set are cleared.
            shutdownStarted = callbacksDisabled = draining = 0;
            EnsureLibraryInitialized();
            // The handle must exist before the stream is created, because its pointer is passed as
            // user data.
            selfHandle = GCHandle.Alloc(this);

            stateChangedCallback = OnStateChanged;
            processCallback = OnProcess;
            drainedCallback = OnDrained;

            threadLoop = ThreadLoopNew(Strings.ThreadLoopName(), IntPtr.Zero);

            // Each failure below tears down what was built so far before it throws.
            if (threadLoop == IntPtr.Zero)
            {
                Stop();
                throw new InvalidOperationException(Strings.ThreadLoopCreateFailed());
            }

            eventsMemory = CreateEvents();
            IntPtr properties = PropertiesNewString(Strings.StreamProperties());

            stream = StreamNewSimple(
                ThreadLoopGetLoop(threadLoop),
                Strings.StreamName(),
                properties,
                eventsMemory,
                GCHandle.ToIntPtr(selfHandle));

            if (stream == IntPtr.Zero)
            {
                Stop();
                throw new InvalidOperationException(Strings.StreamCreateFailed());
            }

            // The POD is copied into unmanaged memory, and formatParams holds a one-entry pointer
            // array to it, matching the count of 1 passed to StreamConnect.
            byte[] pod = BuildFormat(format.SampleRate, format.Channels);
            formatPod = Marshal.AllocHGlobal(pod.Length);
            Marshal.Copy(pod, 0, formatPod, pod.Length);
            formatParams = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(formatParams, formatPod);

            int connected = StreamConnect(
                stream,
                DirectionOutput,
                AnyTarget,
                AutoConnectFlag | MapBuffersFlag,
                formatParams,
                1u);

            if (connected < 0)
            {
                Stop();
                throw new InvalidOperationException(Strings.StreamConnectFailed() + connected.ToString() + Strings.ErrorSuffix());
            }

            // Sizes the staging array for about a fifth of a second, rounded down to whole frames.
            // For example, 44100 Hz stereo gives 176400 bytes per second and 35280 bytes, already
            // a multiple of 4. BlockAlign is floored at 1 so the modulo never divides by zero.
            int blockAlign = Math.Max(1, format.BlockAlign);
            int preferredBytes = Math.Max(blockAlign, format.AverageBytesPerSecond / 5);
            preferredBytes -= preferredBytes % blockAlign;
            scratch = new byte[preferredBytes];
            // Created before the loop starts so the first state callback already has a task to
            // complete; continuations run asynchronously, off the loop thread.
            startup = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);

            if (ThreadLoopStart(threadLoop) < 0)
            {
                Stop();
                throw new InvalidOperationException(Strings.ThreadLoopStartFailed());
            }

            // Waits up to three seconds for OnStateChanged; a timeout tears everything down.
            if (!startup.Task.Wait(TimeSpan.FromSeconds(3)))
            {
                Stop();
                throw new InvalidOperationException(Strings.StreamStartTimeout());
            }

            Exception? startupError = startup.Task.Result;
            if (startupError != null)
            {
                Stop();
                throw startupError;
            }

            // A Stop from another thread during startup leaves shutdownStarted set and the stream
            // already torn down, so Play fails rather than report Playing.
            if (Volatile.Read(ref shutdownStarted) != 0)
            {
                throw new InvalidOperationException(Strings.StoppedDuringStart());
            }

            playbackState = (int)NAudio.Wave.PlaybackState.Playing;
        }

        public void Stop()
        {
            Shutdown();
        }

        public void Dispose()
        {
            Shutdown();
        }

        private void Shutdown()
        {
            // Only the first call tears down; later calls just force the state to Stopped.
            if (Interlocked.Exchange(ref shutdownStarted, 1) != 0)
            {
                playbackState = (int)NAudio.Wave.PlaybackState.Stopped;
                return;
            }

            // Callbacks are disabled before any teardown so the loop thread stops touching the
            // source and the stream.
            Interlocked.Exchange(ref callbacksDisabled, 1);

            IntPtr loop = threadLoop;
            IntPtr currentStream = stream;
            // Fields are cleared before the native calls, so Pause and Play see no loop or stream.
            threadLoop = IntPtr.Zero;
            stream = IntPtr.Zero;

            if (loop != IntPtr.Zero)
            {
                try
                {
                    // The stream is deactivated under the loop lock, then the loop is stopped
                    // before the stream and the loop are destroyed. Each step swallows exceptions
                    // so the later steps still run.
                    ThreadLoopLock(loop);

                    if (currentStream != IntPtr.Zero)
                    {
                        StreamSetActive(currentStream, 0);
                    }

                    ThreadLoopUnlock(loop);
                }
                catch (Exception)
                {
                }

                try
                {
                    ThreadLoopStop(loop);
                }
                catch (Exception)
                {
                }
            }

            if (currentStream != IntPtr.Zero)
            {
                try
                {
                    StreamDestroy(currentStream);
                }
                catch (Exception)
                {
                }
            }

            if (loop != IntPtr.Zero)
            {
                try
                {
                    ThreadLoopDestroy(loop);
                }
                catch (Exception)
                {
                }
            }

            // Unmanaged blocks are freed only after the stream that referenced them is destroyed.
            FreeMemory(ref formatParams);
            FreeMemory(ref formatPod);
            FreeMemory(ref eventsMemory);

            // The handle is freed last, after the loop that invoked the callbacks has been stopped
            // and destroyed.
            if (selfHandle.IsAllocated)
            {
                selfHandle.Free();
            }

            playbackState = (int)NAudio.Wave.PlaybackState.Stopped;
        }

        /// <summary>
        /// Builds the native event table with version 0 and the three delegate pointers; every
        /// other slot stays zero. On a 64-bit process the layout is 4 bytes of version, 4 of
        /// padding and nine 8-byte pointers, 80 bytes in all; any other size throws before memory
        /// is allocated.
        /// </summary>
        private IntPtr CreateEvents()
        {
            StreamEvents handlers = new StreamEvents
            {
                version = 0u,
                state_changed = Marshal.GetFunctionPointerForDelegate(stateChangedCallback!),
                process = Marshal.GetFunctionPointerForDelegate(processCallback!),
                drained = Marshal.GetFunctionPointerForDelegate(drainedCallback!)
            };

            int structureSize = Marshal.SizeOf<StreamEvents>();

            if (structureSize != 80)
            {
                throw new InvalidOperationException(Strings.EventsLayoutMismatch());
            }

            IntPtr memory = Marshal.AllocHGlobal(structureSize);
            // The returned block is stored in eventsMemory, and Shutdown frees it.
            Marshal.StructureToPtr(handlers, memory, false);
            return memory;
        }

        private static void EnsureLibraryInitialized()
        {
            if (Interlocked.Exchange(ref libraryInitialized, 1) == 0)
            {
                PwInit(IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Runs on the loop thread. An error state completes startup with an exception built from
        /// the native message, or a fallback text when none is given. Any state at or above paused
        /// completes it with null. TrySetResult keeps the first outcome, so later state changes
        /// leave it alone.
        /// </summary>
        private static void OnStateChanged(IntPtr user_data, int old, int state, IntPtr error)
        {
            PipeWireOutput? output = FromUserData(user_data);

            if (output == null || Volatile.Read(ref output.callbacksDisabled) != 0)
            {
                return;
            }

            if (state == StreamStateError)
            {
                string errorText = error != IntPtr.Zero
                    ? Marshal.PtrToStringUTF8(error) ?? Strings.UnknownStreamError()
                    : Strings.UnknownStreamError();

                output.startup?.TrySetResult(new InvalidOperationException(errorText));
                return;
            }

            if (state >= StreamStatePaused)
            {
                output.startup?.TrySetResult(null);
            }
        }

        private static void OnProcess(IntPtr user_data)
        {
            PipeWireOutput? output = FromUserData(user_data);
            // FillBuffer makes its own checks for disabled callbacks and draining.
            output?.FillBuffer();
        }

        /// <summary>
        /// Called once a drain started by FillBuffer finishes; it marks playback stopped and raises
        /// PlaybackStopped on a thread-pool thread instead of the loop thread.
        /// </summary>
        private static void OnDrained(IntPtr user_data)
        {
            PipeWireOutput? output = FromUserData(user_data);

            if (output == null || Volatile.Read(ref output.callbacksDisabled) != 0)
            {
                return;
            }

            output.playbackState = (int)NAudio.Wave.PlaybackState.Stopped;
            ThreadPool.QueueUserWorkItem(_ => output.PlaybackStopped?.Invoke(output, new StoppedEventArgs(null)));
        }

        /// <summary>
        /// Runs on the loop thread for each process callback: it dequeues one native buffer, fills
        /// it from the source, records the sizes and queues it back. Every path after a successful
        /// dequeue queues the buffer again.
        /// </summary>
        private void FillBuffer()
        {
            if (Volatile.Read(ref callbacksDisabled) != 0 || Volatile.Read(ref draining) != 0 || source == null || format == null)
            {
                return;
            }

            IntPtr pwBuffer = StreamDequeueBuffer(stream);

            if (pwBuffer == IntPtr.Zero)
            {
                return;
            }

            IntPtr spaBuffer = Marshal.ReadIntPtr(pwBuffer);

            // A null pointer, or a 32-bit value below 1 at offset 4, leaves nothing to fill, so
            // the buffer goes back untouched.
            if (spaBuffer == IntPtr.Zero || Marshal.ReadInt32(spaBuffer, 4) < 1)
            {
                StreamQueueBuffer(stream, pwBuffer);
                return;
            }

            IntPtr dataPointer = Marshal.ReadIntPtr(spaBuffer, 16);
            IntPtr destination = Marshal.ReadIntPtr(dataPointer, 24);
            IntPtr chunk = Marshal.ReadIntPtr(dataPointer, 32);
            int capacityBytes = Marshal.ReadInt32(dataPointer, 20);
            int bytesPerFrame = Math.Max(1, format.BlockAlign);

            // Without a destination, a chunk or room for one whole frame, the buffer goes back
            // unfilled.
            if (destination == IntPtr.Zero || chunk == IntPtr.Zero || capacityBytes < bytesPerFrame)
            {
                StreamQueueBuffer(stream, pwBuffer);
                return;
            }

            // Capacity caps the frame count, and a positive value at offset 24 of the native
            // buffer can lower it further. With 8192 bytes of room and 4-byte stereo frames, 2048
            // frames fit; a value of 1024 there cuts the request to 1024 frames, or 4096 bytes.
            int requestedFrames = capacityBytes / bytesPerFrame;
            long framesFromStream = Marshal.ReadInt64(pwBuffer, 24);

            if (framesFromStream > 0L && framesFromStream < requestedFrames)
            {
                requestedFrames = (int)framesFromStream;
            }

            int requestedBytes = requestedFrames * bytesPerFrame;

            if (scratch.Length < requestedBytes)
            {
                scratch = new byte[requestedBytes];
            }

            // Partial frames from the source are dropped: 4094 bytes read with 4-byte frames keep
            // 4092.
            int frameBytes = source.Read(scratch.AsSpan(0, requestedBytes));
            frameBytes -= frameBytes % bytesPerFrame;

            if (frameBytes > 0)
            {
                // Volume is applied to the managed copy before it is written to native memory.
                Playback.PcmVolume.Apply(scratch.AsSpan(0, frameBytes), volume);
                Marshal.Copy(scratch, 0, destination, frameBytes);
            }

            // The chunk receives 0, the byte count, the frame stride and 0, and the native buffer
            // records the frame count at offset 16. A zero-byte read still queues an empty buffer.
            Marshal.WriteInt32(chunk, 0, 0);
            Marshal.WriteInt32(chunk, 4, Math.Max(0, frameBytes));
            Marshal.WriteInt32(chunk, 8, bytesPerFrame);
            Marshal.WriteInt32(chunk, 12, 0);
            Marshal.WriteInt64(pwBuffer, 16, bytesPerFrame == 0 ? 0 : frameBytes / bytesPerFrame);

            StreamQueueBuffer(stream, pwBuffer);

            // A short read marks the end of the source. The first one sets draining, which stops
            // further fills, and asks the stream to drain, which later leads to OnDrained.
            if (frameBytes < requestedBytes && Interlocked.Exchange(ref draining, 1) == 0)
            {
                StreamFlush(stream, 1);
            }
        }

        /// <summary>
        /// Returns null for a zero pointer, for a value GCHandle.FromIntPtr rejects, or for a
        /// target that is not a PipeWireOutput.
        /// </summary>
        private static PipeWireOutput? FromUserData(IntPtr user_data)
        {
            if (user_data == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var handle = GCHandle.FromIntPtr(user_data);
                return handle.Target as PipeWireOutput;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Frees a block and zeroes the field, so a second call is a no-op.
        /// </summary>
        private static void FreeMemory(ref IntPtr memory)
        {
            if (memory == IntPtr.Zero)
            {
                return;
            }

            Marshal.FreeHGlobal(memory);
            memory = IntPtr.Zero;
        }

        /// <summary>
        /// Mono gets a single position value, and other counts take the preferred table in order.
        /// Indexes past its eight entries would get 4096 plus the index, though BuildFormat passes
        /// at most 8.
        /// </summary>
        private static uint[] GetChannelPositions(int channels)
        {
            if (channels == 1)
            {
                return new[] { 2u };
            }

            uint[] preferred = { 3u, 4u, 5u, 6u, 7u, 8u, 12u, 13u };
            uint[] result = new uint[channels];

            for (int i = 0; i < channels; i++)
            {
                result[i] = i < preferred.Length
                    ? preferred[i]
                    : (uint)(4096 + i);
            }

            return result;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void StateChangedCallback(
            IntPtr user_data,
            int old,
            int state,
            IntPtr error);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ProcessCallback(IntPtr user_data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DrainedCallback(IntPtr user_data);

        /// <summary>
        /// Fields are kept in native order; CreateEvents sets only state_changed, process and
        /// drained.
        /// </summary>
        private struct StreamEvents
        {
            public uint version;
            public IntPtr destroy;
            public IntPtr state_changed;
            public IntPtr control_info;
            public IntPtr io_changed;
            public IntPtr param_changed;
            public IntPtr add_buffer;
            public IntPtr remove_buffer;
            public IntPtr process;
            public IntPtr drained;
        }

        /// <summary>
        /// Little-endian POD writer over a growing byte list. Each pod starts with an 8-byte header
        /// of size then type. BeginPod writes a zero size and returns its position, and EndPod
        /// fills in the body size and pads the list to a multiple of 8.
        /// </summary>
        private sealed class PodBuilder
        {
            private readonly List<byte> bytes = new List<byte>();

            internal int BeginPod(uint type)
            {
                int start = bytes.Count;
                WriteUInt32(0u);
                WriteUInt32(type);
                return start;
            }

            internal void EndPod(int start)
            {
                // The size excludes the header and the padding added below. A property with one
                // 4-byte value gets size 4 and then 4 padding bytes, so it takes 24 bytes in all,
                // counting its key and flags words.
                int podSize = bytes.Count - start - 8;
                bytes[start] = (byte)podSize;
                bytes[start + 1] = (byte)(podSize >> 8);
                bytes[start + 2] = (byte)(podSize >> 16);
                bytes[start + 3] = (byte)(podSize >> 24);

                while (bytes.Count % 8 != 0)
                {
                    bytes.Add((byte)0);
                }
            }

            internal void AddId(uint key, uint value)
            {
                AddProperty(key, 3u, value);
            }

            internal void AddInt(uint key, uint value)
            {
                AddProperty(key, 4u, value);
            }

            internal void AddPositions(uint[] positions)
            {
                // Key and flags words, then a nested pod with two fixed words and one 32-bit entry
                // per position. For stereo that body is 16 bytes and needs no padding; for mono it
                // is 12 bytes and gets 4.
                WriteUInt32(65541u);
                WriteUInt32(0u);
                int start = BeginPod(13u);
                WriteUInt32(4u);
                WriteUInt32(3u);

                foreach (uint position in positions)
                {
                    WriteUInt32(position);
                }

                EndPod(start);
            }

            internal void WriteUInt32(uint value)
            {
                // Least significant byte first, whatever the machine's byte order.
                bytes.Add((byte)value);
                bytes.Add((byte)(value >> 8));
                bytes.Add((byte)(value >> 16));
                bytes.Add((byte)(value >> 24));
            }

            internal byte[] ToArray()
            {
                return bytes.ToArray();
            }

            private void AddProperty(uint key, uint type, uint value)
            {
                // Each property is a key word, a zero flags word, then a single-value pod of the
                // given type.
                WriteUInt32(key);
                WriteUInt32(0u);
                int start = BeginPod(type);
                WriteUInt32(value);
                EndPod(start);
            }
        }
    }
}
