/*
 * Wraps several Linux backends behind one IWavePlayer and picks one only on the first Play. Init
 * just stores the source, and Volume is clamped and kept so it can be handed to whichever backend
 * starts. Once a backend is active, Play, Pause and Stop pass straight to it, and its
 * PlaybackStopped is raised again with this object as sender.
 */
using NAudio.Wave;
using System.Collections.Generic;

namespace Briraria.Playback;

internal sealed class DynamicWaveOut : IWavePlayer
{
    private IWavePlayer? active;
    private IWaveProvider? source;
    private float volume;

    internal DynamicWaveOut(float volume) => this.volume = Math.Clamp(volume, 0f, 1f);

    public float Volume
    {
        get => volume;
        set
        {
            volume = Math.Clamp(value, 0f, 1f);
            if (active is not null) active.Volume = volume;
        }
    }
    public PlaybackState PlaybackState => active?.PlaybackState ?? PlaybackState.Stopped;
    /// <summary>
    /// Before a backend is chosen, the format comes from the stored source; before Init, this
    /// throws.
    /// </summary>
    public WaveFormat OutputWaveFormat => active?.OutputWaveFormat ?? source?.WaveFormat ?? throw new InvalidOperationException(BrirariaStrings.WaveFormatInitializationRequired);
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider provider) => source = provider;
    public void Pause() => active?.Pause();
    public void Play()
    {
        if (active is not null)
        {
            active.Play();
            return;
        }
        if (source is null) throw new InvalidOperationException(BrirariaStrings.WaveFormatInitializationRequired);
        // Each candidate is given the volume, the stop handler and the source, and is then
        // started. If any of these steps throws, the candidate is unsubscribed and disposed, and
        // the next factory is tried. When all fail, the last error is thrown, or a no-output error
        // if no factory was available.
        Exception? last = null; foreach (var create in Factories())
        {
            IWavePlayer? candidate = null;
            try
            {
                candidate = create();
                candidate.Volume = volume;
                candidate.PlaybackStopped += OnActivePlaybackStopped;
                candidate.Init(source);
                candidate.Play();
                active = candidate;
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                if (candidate is not null)
                {
                    candidate.PlaybackStopped -= OnActivePlaybackStopped;
                    candidate.Dispose();
                }
            }
        }
        throw last ?? new InvalidOperationException(BrirariaStrings.AudioDriverNoOutput);
    }

    /// <summary>
    /// The order of the list sets the priority, and each availability check runs only when Play
    /// enumerates it.
    /// </summary>
    private static IEnumerable<Func<IWavePlayer>> Factories()
    {
        if (Media.FFmpegPcmPlayer.IsInstalled()) yield return () => new ThreadedWasapiAudioPlayer(format => new Media.FFmpegPcmPlayer(format));
        if (LinuxMp3DecoderPlayer.IsAvailable()) yield return () => new LinuxMp3DecoderPlayer();
        if (LinuxNativeAudioPlayer.GetBackendName() is not null) yield return () => new LinuxNativeAudioPlayer();
    }
    public void Stop() => active?.Stop();

    public void Dispose()
    {
        var current = active;
        active = null;
        if (current is null) return;
        current.Dispose();
    }

    private void OnActivePlaybackStopped(object? sender, StoppedEventArgs e)
        => PlaybackStopped?.Invoke(this, e);
}
