/*
 * Plays 16-bit PCM through the PulseAudio simple API. The constructor opens one playback stream
 * for the given format and throws if the format or the open is rejected. Write copies each block
 * into a reusable unmanaged buffer before passing it to pa_simple_write, and Drain passes through
 * to pa_simple_drain. Dispose flushes and frees the stream once. IsAvailable probes the library
 * without opening a stream and caches the answer for the whole process.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;

namespace Briraria.Linux
{
    internal sealed class PulseAudioOutput : IAudioBackend, IDisposable
    {
        private const string LibraryName = "libpulse-simple.so.0";
        private const int StreamPlayback = 1;
        private const int SampleFormatS16LE = 3;
        /// <summary>
        /// Cached probe result shared by all instances: 0 means not yet probed, 1 means available,
        /// -1 means not available.
        /// </summary>
        private static int availability;

        private IntPtr simple;
        /// <summary>
        /// Unmanaged staging buffer reused across Write calls; nativeBufferSize is its allocated
        /// length, and it only grows.
        /// </summary>
        private IntPtr nativeBuffer;
        private int nativeBufferSize;
        private int disposed;

        [DllImport(LibraryName, EntryPoint = "pa_simple_new", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SimpleNew(
            IntPtr server,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
            int direction,
            IntPtr device,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string stream_name,
            ref SampleSpec sample_specification,
            IntPtr channel_map,
            IntPtr buffer_attributes,
            out int error);

        [DllImport(LibraryName, EntryPoint = "pa_simple_write", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SimpleWrite(IntPtr simple, IntPtr data, nuint bytes, out int error);

        [DllImport(LibraryName, EntryPoint = "pa_simple_drain", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SimpleDrain(IntPtr simple, out int error);

        [DllImport(LibraryName, EntryPoint = "pa_simple_flush", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SimpleFlush(IntPtr simple, out int error);

        [DllImport(LibraryName, EntryPoint = "pa_simple_free", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SimpleFree(IntPtr simple);

        internal PulseAudioOutput(WaveFormat format)
        {
            // Only 16-bit samples with 1 to 8 channels pass, which also keeps the later byte cast
            // of the channel count exact.
            if (format.BitsPerSample != 16 || format.Channels < 1 || format.Channels > 8)
            {
                throw new InvalidOperationException(Strings.UnsupportedPulseFormat());
            }

            SampleSpec sampleFormat = new SampleSpec
            {
                format = SampleFormatS16LE,
                rate = (uint)format.SampleRate,
                channels = (byte)format.Channels
            };

            // The same stream name is passed as both the client name and the stream name; zero
            // pointers leave the server, device, channel map and buffer attributes to the
            // library's defaults.
            simple = SimpleNew(IntPtr.Zero, Strings.StreamName(), StreamPlayback, IntPtr.Zero, Strings.StreamName(), ref sampleFormat, IntPtr.Zero, IntPtr.Zero, out int error);

            if (simple == IntPtr.Zero)
            {
                throw new InvalidOperationException(Strings.PulseOpenFailed() + error.ToString() + Strings.ErrorSuffix());
            }
        }

        internal static bool IsAvailable
        {
            get
            {
                // A nonzero cache answers at once; otherwise the library and its required export
                // are probed. If two threads probe together, CompareExchange keeps whichever
                // result was stored first.
                int cached = Volatile.Read(ref availability);
                if (cached != 0)
                {
                    return cached > 0;
                }

                bool available = NativeLibrary.TryLoad(Strings.PulseLibrary(), out IntPtr library)
                    && NativeLibrary.TryGetExport(library, Strings.PulseRequiredExport(), out _);
                Interlocked.CompareExchange(ref availability, available ? 1 : -1, 0);
                return available;
            }
        }

        public void Write(byte[] data, int count)
        {
            if (count <= 0)
            {
                return;
            }

            EnsureBuffer(count);
            Marshal.Copy(data, 0, nativeBuffer, count);

            // A negative return from the write is turned into an exception carrying the library's
            // error code.
            if (SimpleWrite(simple, nativeBuffer, (nuint)count, out int error) < 0)
            {
                throw new InvalidOperationException(Strings.PulseWriteFailed() + error.ToString() + Strings.ErrorSuffix());
            }
        }

        public void Drain()
        {
            if (simple == IntPtr.Zero)
            {
                return;
            }

            if (SimpleDrain(simple, out int error) < 0)
            {
                throw new InvalidOperationException(Strings.PulseDrainFailed() + error.ToString() + Strings.ErrorSuffix());
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            // The field is cleared before the native calls, so Drain, which checks it, sees the
            // stream as gone.
            IntPtr current = simple;
            simple = IntPtr.Zero;

            if (current != IntPtr.Zero)
            {
                // Flush discards queued audio instead of waiting for it; its error result is
                // ignored because the stream is freed right after.
                SimpleFlush(current, out _);
                SimpleFree(current);
            }

            if (nativeBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(nativeBuffer);
                nativeBuffer = IntPtr.Zero;
            }
        }

        private void EnsureBuffer(int size)
        {
            // The buffer only grows: after a 4096-byte write, a 2048-byte write reuses it, while
            // an 8192-byte write frees it and allocates 8192 bytes. Old contents are not kept,
            // because Write copies the whole block after this call.
            if (nativeBufferSize >= size)
            {
                return;
            }

            if (nativeBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(nativeBuffer);
            }

            nativeBuffer = Marshal.AllocHGlobal(size);
            nativeBufferSize = size;
        }

        /// <summary>
        /// Passed by reference to pa_simple_new, so its fields keep this order and these sizes.
        /// </summary>
        private struct SampleSpec
        {
            public int format;
            public uint rate;
            public byte channels;
        }
    }
}
