/*
 * Converts the wrapped provider to 16-bit PCM and scales each read block in place by a clamped
 * volume, which another thread may change between reads.
 */
using NAudio.Wave;

namespace Briraria.Playback;

internal sealed class VolumeAwareWaveProvider16 : IWaveProvider
{
    private readonly IWaveProvider source;
    private volatile float volume;

    internal VolumeAwareWaveProvider16(IWaveProvider source, float volume)
    {
        this.source = WaveProviderFactory.EnsurePcm16(source);
        this.volume = Math.Clamp(volume, 0f, 1f);
    }

    internal float Volume
    {
        get => volume;
        set => volume = Math.Clamp(value, 0f, 1f);
    }

    public WaveFormat WaveFormat => source.WaveFormat;

    public int Read(Span<byte> buffer)
    {
        var read = source.Read(buffer);
        if (read > 0) PcmVolume.Apply(buffer[..read], volume);
        return read;
    }
}
