using System.Runtime.InteropServices;

namespace Briraria.Playback;

internal static class PcmVolume
{
    /// <summary>
    /// Aplica um multiplicador linear a PCM 16-bit little-endian sem trocar o formato da saída.
    /// Multiplier == 1 evita alteração do áudio; Multiplier == 0 produz silêncio real.
    /// </summary>
    internal static void Apply(Span<byte> pcm16, float multiplier)
    {
        // Near-unity gain skips the pass. Under two bytes there is no whole sample.
        if (multiplier >= 0.999f || pcm16.Length < 2) return;
        // An odd trailing byte is left untouched so the cast sees whole shorts only.
        if ((pcm16.Length & 1) == 1) pcm16 = pcm16[..^1];

        var samples = MemoryMarshal.Cast<byte, short>(pcm16);
        if (multiplier <= 0.001f)
        {
            samples.Clear();
            return;
        }

        for (var i = 0; i < samples.Length; i++)
        {
            // Rounds to the nearest value, then clamps into short range before narrowing.
            var value = (int)Math.Round(samples[i] * multiplier);
            if (value > short.MaxValue) value = short.MaxValue;
            else if (value < short.MinValue) value = short.MinValue;
            samples[i] = (short)value;
        }
    }
}
