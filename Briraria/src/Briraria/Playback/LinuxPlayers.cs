using System.Diagnostics;
using Briraria.Linux;
using Briraria.Lockdown;
using NAudio.Wave;

namespace Briraria.Playback
{
    /// <summary>
    /// An IWavePlayer that hands every call on to the player chosen by its subclass.
    /// </summary>
    internal abstract class ForwardingWavePlayer : IWavePlayer
    {
        private readonly IWavePlayer inner;

        protected ForwardingWavePlayer(IWavePlayer inner)
        {
            this.inner = inner;
            inner.PlaybackStopped += (_, e) => PlaybackStopped?.Invoke(this, e);
        }

        public float Volume { get => inner.Volume; set => inner.Volume = value; }
        public PlaybackState PlaybackState => inner.PlaybackState;
        public WaveFormat OutputWaveFormat => inner.OutputWaveFormat;
        public event EventHandler<StoppedEventArgs>? PlaybackStopped;
        public virtual void Init(IWaveProvider waveProvider) => inner.Init(waveProvider);
        public void Play() => inner.Play();
        public void Pause() => inner.Pause();
        public void Stop() => inner.Stop();
        public void Dispose() => inner.Dispose();
    }

    /// <summary>
    /// Decodes an MP3 source (an MPEG layer 3 stream, as a WAV file may carry) with the managed
    /// decoder and plays it through PulseAudio; other sources play as they are.
    /// </summary>
    internal sealed class LinuxMp3DecoderPlayer() : ForwardingWavePlayer(new ThreadedWasapiAudioPlayer(format => new PulseAudioOutput(format)))
    {
        public static bool IsAvailable() => PulseAudioOutput.IsAvailable;

        public override void Init(IWaveProvider waveProvider) =>
            base.Init(waveProvider is WaveStream stream && stream.WaveFormat.Encoding == WaveFormatEncoding.MpegLayer3
                ? MediaFoundationDecoderFactory.CreateMp3(stream)
                : waveProvider);
    }

    /// <summary>
    /// The desktop's own sound server: PipeWire where it runs, else PulseAudio.
    /// </summary>
    internal sealed class LinuxNativeAudioPlayer() : ForwardingWavePlayer(
        PipeWireOutput.IsAvailable ? new PipeWireOutput() : new ThreadedWasapiAudioPlayer(format => new PulseAudioOutput(format)))
    {
        /// <summary>Null when neither library can be loaded.</summary>
        public static string? GetBackendName() =>
            PipeWireOutput.IsAvailable ? "pipewire" : PulseAudioOutput.IsAvailable ? "pulseaudio" : null;
    }
}

namespace Briraria.Playback.Media
{
    /// <summary>
    /// A PCM sink that pipes 16-bit samples into ffplay, which plays them on the desktop's sound server.
    /// ffplay is told not to probe, so it opens the output on the first samples.
    /// </summary>
    internal sealed class FFmpegPcmPlayer : IAudioBackend
    {
        private readonly Process process;
        private bool started;

        public FFmpegPcmPlayer(WaveFormat format)
        {
            var path = LinuxToolLocator.Find("ffplay") ?? throw new InvalidOperationException(BrirariaStrings.AudioDriverNoOutput);
            var start = new ProcessStartInfo(path)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argument in new[] { "-nodisp", "-autoexit", "-loglevel", "error", "-probesize", "32", "-analyzeduration", "0", "-f", "s16le", "-ar", format.SampleRate.ToString(), "-ac", format.Channels.ToString(), "-i", "pipe:0" })
                start.ArgumentList.Add(argument);
            process = Process.Start(start) ?? throw new InvalidOperationException(BrirariaStrings.AudioDriverNoOutput);
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public static bool IsInstalled() => LinuxToolLocator.Find("ffplay") is not null;

        /// <summary>
        /// As with the sign-in sound's external players, ffplay still running 400 ms after its
        /// first samples counts as started; an earlier exit means it could not open the output.
        /// </summary>
        public void Write(byte[] data, int count)
        {
            if (count <= 0) return;
            process.StandardInput.BaseStream.Write(data, 0, count);
            if (started) return;
            process.StandardInput.BaseStream.Flush();
            if (process.WaitForExit(400)) throw new InvalidOperationException(BrirariaStrings.AudioDriverNoOutput);
            started = true;
        }

        /// <summary>Ends the input and waits for ffplay to play out what it holds.</summary>
        public void Drain()
        {
            process.StandardInput.Close();
            process.WaitForExit(30000);
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited) process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
        }
    }
}
