/*
 * Picks the audio output for the current OS and names it for display. Create branches by OS:
 * Windows gets WaveOut once winmm reports at least one output device, Linux gets DynamicWaveOut,
 * which chooses a backend only when playback starts, and macOS gets AudioQueuePlayer; any other OS
 * throws. GetDriverName follows the same branches, and on Linux it tests the same three backends
 * in the same order as DynamicWaveOut's factory list, so it names the first backend that would be
 * tried.
 */
using NAudio.Wave;

namespace Briraria.Playback;

internal static class AudioDriverPolicy
{
    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern int waveOutGetNumDevs();

    internal static IWavePlayer Create(float volume)
    {
        if (OperatingSystem.IsWindows()) return CreateWindows(volume);
        if (OperatingSystem.IsLinux()) return CreateLinux(volume);
        if (OperatingSystem.IsMacOS()) return CreateMacOs(volume);
        throw new PlatformNotSupportedException();
    }

    internal static string GetDriverName()
    {
        if (OperatingSystem.IsWindows()) return BrirariaStrings.AudioDriverWaveOut;
        if (OperatingSystem.IsMacOS()) return BrirariaStrings.AudioDriverCoreAudio;
        if (OperatingSystem.IsLinux()) return GetLinuxDriverName();
        return BrirariaStrings.AudioDriverUnknown;
    }

    /// <summary>
    /// NoInlining keeps each platform's player types inside their own method, so they are loaded
    /// only when that OS branch runs.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IWavePlayer CreateWindows(float volume)
    {
        // If no waveform output device is reported, this fails before any WaveOut is built.
        if (waveOutGetNumDevs() < 1) throw new InvalidOperationException(BrirariaStrings.AudioDriverNoOutput);

        return new WaveOut { Volume = volume };
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static IWavePlayer CreateLinux(float volume)
        => new DynamicWaveOut(volume);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static IWavePlayer CreateMacOs(float volume)
        => new AudioQueuePlayer { Volume = volume };

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string GetLinuxDriverName()
    {
        if (Media.FFmpegPcmPlayer.IsInstalled()) return BrirariaStrings.AudioDriverLinuxConverted;
        if (LinuxMp3DecoderPlayer.IsAvailable()) return BrirariaStrings.AudioDriverLinuxDecoder;
        if (LinuxNativeAudioPlayer.GetBackendName() is not null) return BrirariaStrings.AudioDriverLinuxNative;
        return BrirariaStrings.AudioDriverUnknown;
    }
}
