// Stand-in for the NLayer.NAudioSupport package, which no registry here serves: the one class the
// program uses, an NAudio MP3 frame decompressor that decodes through the served NLayer package.
using System;
using NAudio.Wave;
using NLayer;

namespace NLayer.NAudioSupport;

/// <summary>
/// Decodes one NAudio <see cref="Mp3Frame"/> at a time with NLayer's managed decoder, giving 32-bit
/// IEEE float samples at the frame's rate and channel count.
/// </summary>
public sealed class Mp3FrameDecompressor : IMp3FrameDecompressor
{
    private readonly MpegFrameDecoder decoder = new();
    private readonly FrameBits frame = new();

    public Mp3FrameDecompressor(WaveFormat waveFormat)
    {
        OutputFormat = WaveFormat.CreateIeeeFloatWaveFormat(waveFormat.SampleRate, waveFormat.Channels);
    }

    public WaveFormat OutputFormat { get; }

    public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset)
    {
        this.frame.Load(frame.RawData);
        return decoder.DecodeFrame(this.frame, dest, destOffset);
    }

    public int DecompressFrame(Mp3Frame frame, Span<byte> dest)
    {
        var buffer = new byte[dest.Length];
        var written = DecompressFrame(frame, buffer, 0);
        buffer.AsSpan(0, written).CopyTo(dest);
        return written;
    }

    public void Reset() => decoder.Reset();

    public void Dispose()
    {
    }

    /// <summary>
    /// One frame's raw bytes read the way NLayer asks for them: the header fields, then the
    /// payload bit by bit from just after the header (and its CRC, when present).
    /// </summary>
    private sealed class FrameBits : IMpegFrame
    {
        private static readonly int[,] Rates = { { 11025, 12000, 8000 }, { 0, 0, 0 }, { 22050, 24000, 16000 }, { 44100, 48000, 32000 } };
        private static readonly int[,] Kbps =
        {
            { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
        };

        private byte[] data = Array.Empty<byte>();
        private int bitPosition;

        public void Load(byte[] raw)
        {
            data = raw;
            Reset();
        }

        private int VersionBits => (data[1] >> 3) & 3;
        private int LayerBits => (data[1] >> 1) & 3;

        public int SampleRateIndex => (data[2] >> 2) & 3;
        public int SampleRate => Rates[VersionBits, Math.Min(SampleRateIndex, 2)];
        public int FrameLength => data.Length;
        public int BitRateIndex => (data[2] >> 4) & 15;

        public int BitRate
        {
            get
            {
                var row = Version == MpegVersion.Version1 ? (int)Layer - 1 : Layer == MpegLayer.LayerI ? 3 : 4;
                return Kbps[row, Math.Min(BitRateIndex, 14)] * 1000;
            }
        }

        public MpegVersion Version => VersionBits switch
        {
            3 => MpegVersion.Version1,
            2 => MpegVersion.Version2,
            0 => MpegVersion.Version25,
            _ => MpegVersion.Unknown,
        };

        public MpegLayer Layer => LayerBits == 0 ? MpegLayer.Unknown : (MpegLayer)(4 - LayerBits);
        public MpegChannelMode ChannelMode => (MpegChannelMode)((data[3] >> 6) & 3);
        public int ChannelModeExtension => (data[3] >> 4) & 3;

        public int SampleCount => Layer == MpegLayer.LayerI ? 384
            : Layer == MpegLayer.LayerIII && Version != MpegVersion.Version1 ? 576 : 1152;

        public bool IsCopyrighted => (data[3] & 8) != 0;
        public bool HasCrc => (data[1] & 1) == 0;
        public bool IsCorrupted => false;

        public void Reset() => bitPosition = (HasCrc ? 6 : 4) * 8;

        public int ReadBits(int bitCount)
        {
            if (bitCount < 1 || bitCount > 32) throw new ArgumentOutOfRangeException(nameof(bitCount));
            var value = 0;
            for (var i = 0; i < bitCount; i++, bitPosition++)
            {
                var index = bitPosition >> 3;
                // Past the end of the frame reads zero bits, as the decoder expects of a short frame.
                var bit = index < data.Length ? (data[index] >> (7 - (bitPosition & 7))) & 1 : 0;
                value = (value << 1) | bit;
            }
            return value;
        }
    }
}
