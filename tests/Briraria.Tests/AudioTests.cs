/*
 * Tests for PCM volume scaling, for conversion to 16-bit samples and for two players that must
 * write only whole frames at their volume. RaggedSource serves reads of odd sizes so that frames
 * split across reads. RecordingSink captures what the threaded player writes. The Linux-only test
 * puts a shell script on PATH under the helper's name to capture the sound-level player's output.
 */
using System.Runtime.InteropServices;
using Briraria.Linux;
using Briraria.Playback;
using NAudio.Wave;
using Xunit;

namespace Briraria.Tests;

public class AudioTests
{
    /// <summary>
    /// Native-endian bytes of the samples; Shorts reads them back, and its count is in bytes.
    /// </summary>
    private static byte[] Samples(params short[] values) => MemoryMarshal.AsBytes(values.AsSpan()).ToArray();

    private static short[] Shorts(byte[] bytes, int count) => MemoryMarshal.Cast<byte, short>(bytes.AsSpan(0, count)).ToArray();

    /// <summary>Gives its bytes in reads of an odd size, so reads end in the middle of a frame.</summary>
    private sealed class RaggedSource(WaveFormat format, byte[] data, int chunk) : IWaveProvider
    {
        private int position;
        public WaveFormat WaveFormat => format;

        public int Read(Span<byte> buffer)
        {
            // Each read gives at most chunk bytes, and 0 once the data runs out.
            var count = Math.Min(Math.Min(chunk, buffer.Length), data.Length - position);
            data.AsSpan(position, count).CopyTo(buffer);
            position += count;
            return count;
        }
    }

    private sealed class RecordingSink : IAudioBackend
    {
        public List<byte[]> Blocks { get; } = [];
        public bool Drained { get; private set; }
        /// <summary>
        /// Copies the first count bytes, so later reuse of the buffer cannot change a recorded
        /// block.
        /// </summary>
        public void Write(byte[] data, int count) => Blocks.Add(data[..count]);
        public void Drain() => Drained = true;
        public void Dispose() { }
    }

    [Fact]
    public void Volume_scales_whole_samples_rounds_and_silences()
    {
        var pcm = Samples(1000, -1001, short.MaxValue).Concat(new byte[] { 7 }).ToArray();
        PcmVolume.Apply(pcm, 0.5f);
        // The halves round as 500, -500.5 to -500 and 16383.5 to 16384.
        Assert.Equal(new short[] { 500, -500, 16384 }, Shorts(pcm, 6));
        Assert.Equal(7, pcm[^1]);

        var unity = Samples(1234);
        // 1234 x 0.9995 is about 1233.4 and would round to 1233, yet 1234 stays; 1234 x 0.0005 is
        // about 0.6 and would round to 1, yet it becomes 0. Volumes this close to 1 and to 0
        // therefore act as full and as silent.
        PcmVolume.Apply(unity, 0.9995f);
        Assert.Equal(new short[] { 1234 }, Shorts(unity, 2));
        PcmVolume.Apply(unity, 0.0005f);
        Assert.Equal(new short[] { 0 }, Shorts(unity, 2));
    }

    [Fact]
    public void Providers_convert_to_16_bit_and_take_a_new_volume_between_reads()
    {
        var pcm16 = new RawSourceWaveStream(new MemoryStream(Samples(1, 2)), new WaveFormat(8000, 16, 1));
        // A source already in 16-bit PCM comes back as the same instance.
        Assert.Same(pcm16, WaveProviderFactory.EnsurePcm16(pcm16));

        var floats = MemoryMarshal.AsBytes(new float[] { 0.5f, 0.5f, 0.5f, 0.5f }.AsSpan()).ToArray();
        var source = new RawSourceWaveStream(new MemoryStream(floats), WaveFormat.CreateIeeeFloatWaveFormat(8000, 1));
        var provider = new VolumeAwareWaveProvider16(source, 1f);
        Assert.Equal(16, provider.WaveFormat.BitsPerSample);
        var buffer = new byte[4];
        // A 4-byte read takes two 16-bit samples made from two of the four float samples of 0.5.
        provider.Read(buffer);
        var full = Shorts(buffer, 4);
        provider.Volume = 0.5f;
        provider.Read(buffer);
        var half = Shorts(buffer, 4);
        Assert.InRange(full[0], 16383, 16384);
        // A volume set between reads applies to the next read, and 7 is clamped to 1.
        Assert.InRange(half[0], full[0] / 2 - 1, full[0] / 2 + 1);
        provider.Volume = 7f;
        Assert.Equal(1f, provider.Volume);
    }

    [Fact]
    public void The_threaded_player_writes_whole_frames_at_its_volume_and_drains()
    {
        // 3000 samples of 16-bit stereo are 6000 bytes, which is 1500 frames of 4 bytes; reads of
        // 1001 bytes split frames.
        var frames = Enumerable.Range(1, 3000).Select(i => (short)(i % 2000)).ToArray();
        var source = new RaggedSource(new WaveFormat(8000, 16, 2), Samples(frames), chunk: 1001);
        var sink = new RecordingSink();
        using var stopped = new ManualResetEventSlim();
        // The factory ignores its argument and returns the sink.
        var player = new ThreadedWasapiAudioPlayer(_ => sink) { Volume = 0.5f };
        player.PlaybackStopped += (_, _) => stopped.Set();
        player.Init(source);
        player.Play();

        Assert.True(stopped.Wait(5000));
        Assert.True(sink.Drained);
        Assert.All(sink.Blocks, block => Assert.Equal(0, block.Length % 4));
        var first = Shorts(sink.Blocks[0], sink.Blocks[0].Length);
        // The first block holds the first samples halved with Math.Round, so nothing was lost
        // before it.
        Assert.Equal(frames.Take(first.Length).Select(s => (short)Math.Round(s * 0.5f)), first);
        player.Dispose();
    }

    [Fact]
    public void The_sound_level_player_pipes_whole_frames_at_its_volume_to_the_helper()
    {
        // On other systems the test passes without checking anything.
        if (!OperatingSystem.IsLinux()) return;
        var folder = Directory.CreateTempSubdirectory("briraria-player-").FullName;
        var output = Path.Combine(folder, "out.raw");
        var helper = Path.Combine(folder, OsName.WasapiPlayerExecutable);
        // The helper script copies everything it reads on stdin into out.raw.
        File.WriteAllText(helper, "#!/bin/sh\ncat > \"" + output + "\"\n");
        File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
        try
        {
            // 1000 samples are 2000 bytes, read as 1003 and then 997 bytes; the whole frames in
            // them are 1000 and 996 bytes.
            var frames = Enumerable.Range(1, 1000).Select(i => (short)(i * 3)).ToArray();
            using var stopped = new ManualResetEventSlim();
            using var player = new WasapiSoundLevelPlayer { Volume = 0.25f };
            player.PlaybackStopped += (_, _) => stopped.Set();
            player.Init(new RaggedSource(new WaveFormat(8000, 16, 2), Samples(frames), chunk: 1003));
            player.Play();

            Assert.True(stopped.Wait(5000));
            // Each read of 1003 bytes loses its partial frame: 1000 bytes are written, 3 dropped.
            var data = Samples(frames);
            var expected = data.Chunk(1003).SelectMany(chunk => chunk[..(chunk.Length - chunk.Length % 4)]).ToArray();
            PcmVolume.Apply(expected, 0.25f);
            Assert.Equal(expected, File.ReadAllBytes(output));

            // Once it has ended, the player plays a new source again.
            stopped.Reset();
            // The shell's > truncates out.raw, so the second run must leave the same bytes there.
            player.Init(new RaggedSource(new WaveFormat(8000, 16, 2), Samples(frames), chunk: 1003));
            player.Play();
            Assert.True(stopped.Wait(5000));
            Assert.Equal(expected, File.ReadAllBytes(output));

            Assert.Equal(["--defaults", "--multimedia", "--low-latency", "--rate", "8000", "--channels", "2", "--format", "s16le"],
                WasapiSoundLevelPlayer.CreateProcessStartInfo(helper, new WaveFormat(8000, 16, 2)).ArgumentList);
        }
        finally
        {
            // Restores PATH and removes the folder even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(folder, recursive: true);
        }
    }
}
