/*
 * Wraps an MP3 stream in an NAudio reader whose frames are decoded by NLayer.
 */
using NAudio.Wave;
using NLayer.NAudioSupport;

namespace Briraria.Playback;

internal static class MediaFoundationDecoderFactory
{
    internal static WaveStream CreateMp3(Stream ms)
        => new Mp3FileReaderBase(ms, wf => new Mp3FrameDecompressor(wf));
}
