/*
 * Returns a 16-bit PCM provider unchanged; any other format is converted to 16-bit PCM through
 * NAudio's sample-provider chain.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Briraria.Playback;

internal static class WaveProviderFactory
{
    internal static IWaveProvider EnsurePcm16(IWaveProvider provider)
    {
        var format = provider.WaveFormat;
        if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16) return provider;
        return new SampleToWaveProvider16(provider.ToSampleProvider());
    }
}
