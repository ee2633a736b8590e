/*
 * Fixed English texts of the speaker check window, each returned by a method rather than kept in a
 * field; the speed buttons show only a minus and a plus sign.
 */
namespace Briraria.Host;

/// <summary>
/// Texts of the speaker window.
/// </summary>
internal static class UiText
{
    internal static string TtsWindowTitle() => "Speaker";
    internal static string TtsDescription() => "Play the sound to check the speaker. Change the speed if you need to.";
    internal static string TtsStopped() => "Stopped.";
    internal static string TtsPlaying() => "Playing.";
    internal static string SpeedDown() => "-";
    internal static string SpeedUp() => "+";
    internal static string SpeedLabel() => "Speed";
    internal static string SpeedReset() => "Reset";
    internal static string Play() => "Play";
    internal static string Stop() => "Stop";
    internal static string Close() => "Close";
}
