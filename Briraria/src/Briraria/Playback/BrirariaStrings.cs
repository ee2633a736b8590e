/*
 * Constant driver names and error texts of the audio players; as const fields, their values are
 * copied into every assembly that uses them.
 */
namespace Briraria.Playback;

/// <summary>
/// Driver names and messages of the audio players.
/// </summary>
internal static class BrirariaStrings
{
    internal const string AudioDriverWaveOut = "waveOut";
    internal const string AudioDriverCoreAudio = "CoreAudio";
    internal const string AudioDriverUnknown = "unknown";
    /// <summary>
    /// Unlike the names around it, this is a message for the user, not a driver name.
    /// </summary>
    internal const string AudioDriverNoOutput = "No audio output device was found.";
    internal const string AudioDriverLinuxConverted = "ffmpeg";
    internal const string AudioDriverLinuxDecoder = "mp3 decoder";
    internal const string AudioDriverLinuxNative = "native";
    /// <summary>
    /// Same text as Strings.NotInitialized.
    /// </summary>
    internal const string WaveFormatInitializationRequired = "IWavePlayer.Init is not called yet";
    internal const string WasapiAudioPlaybackThread = "Briraria audio playback";
    internal const string WasapiAudioStartupTimeout = "WASAPI player did not become ready within 3 seconds.";
    internal const string WasapiPlayerUnavailable = "No audio player could be created.";
}
