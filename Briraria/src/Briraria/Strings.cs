/*
 * Fixed texts of the session notice window, the security overlay and the Linux audio outputs,
 * including the library and export names that the PulseAudio and PipeWire outputs name as
 * required.
 */
namespace Briraria;

/// <summary>
/// Texts of the session notice window and the Linux audio outputs.
/// </summary>
internal static class Strings
{
    internal static string AppName() => "BRIRARIA";
    internal static string ExamSupportId() => "試験 考试 Exam";
    internal static string Close() => "Close";
    /// <summary>
    /// The prefix and the audio and media segments are separate texts, so a notice can carry either
    /// segment.
    /// </summary>
    internal static string ExamBlockingNoticePrefix() => "Other programs are running while the exam needs this computer to itself.";
    internal static string ExamBlockingAudioSegment() => "They may be holding the speaker, so the exam sound cannot play.";
    internal static string ExamBlockingMediaSegment() => "They may be holding the media the exam needs.";
    internal static string ExamReasonPrefix() => "Programs with a window open:";
    /// <summary>
    /// The text, not the name, shows that this heads the list of programs running in the
    /// background.
    /// </summary>
    internal static string ExamSampleFontPrefix() => "Programs running in the background:";
    internal static string ExamUnknownReason() => "No program was found to be blocking. Tell the invigilator.";
    /// <summary>
    /// A dash for each list line, and a separator for names joined on one line.
    /// </summary>
    internal static string ExamNoticeListDashPrefix() => "-";
    internal static string ExamAppWindowKind() => "app";
    internal static string ExamSampleFontSeparator() => ", ";
    internal static string UnsupportedPulseFormat() => "PulseAudio output needs 16-bit PCM with 1 to 8 channels.";
    internal static string StreamName() => "Briraria";
    /// <summary>
    /// These failure texts end in an open bracket that ErrorSuffix closes, which leaves room for an
    /// error code between them.
    /// </summary>
    internal static string PulseOpenFailed() => "pa_simple_new failed (";
    internal static string ErrorSuffix() => ")";
    internal static string PulseLibrary() => "libpulse-simple.so.0";
    internal static string PulseRequiredExport() => "pa_simple_new";
    internal static string PulseWriteFailed() => "pa_simple_write failed (";
    internal static string PulseDrainFailed() => "pa_simple_drain failed (";
    /// <summary>
    /// Same text as BrirariaStrings.WaveFormatInitializationRequired.
    /// </summary>
    internal static string NotInitialized() => "IWavePlayer.Init is not called yet";
    /// <summary>
    /// The PipeWire library and the three exports named as required from it.
    /// </summary>
    internal static string PipeWireLibrary() => "libpipewire-0.3.so.0";
    internal static string PipeWireRequiredExport1() => "pw_init";
    internal static string PipeWireRequiredExport2() => "pw_thread_loop_new";
    internal static string PipeWireRequiredExport3() => "pw_stream_new_simple";
    internal static string FormatArgumentName() => "format";
    internal static string ThreadLoopName() => "briraria-audio";
    internal static string ThreadLoopCreateFailed() => "pw_thread_loop_new failed.";
    /// <summary>
    /// The stream properties form one brace-delimited string of key=value pairs that marks the
    /// stream as audio playback in the music role.
    /// </summary>
    internal static string StreamProperties() => "{ media.type=Audio media.category=Playback media.role=Music }";
    internal static string StreamCreateFailed() => "pw_stream_new_simple failed.";
    internal static string StreamConnectFailed() => "pw_stream_connect failed (";
    internal static string ThreadLoopStartFailed() => "pw_thread_loop_start failed.";
    internal static string StreamStartTimeout() => "The PipeWire stream did not start within 3 seconds.";
    internal static string StoppedDuringStart() => "Playback was stopped while starting.";
    internal static string EventsLayoutMismatch() => "pw_stream_events layout mismatch.";
    internal static string UnknownStreamError() => "Unknown PipeWire stream error.";
}

/// <summary>
/// Headings and buttons of the security overlay.
/// </summary>
internal static class OverlayText
{
    internal static string Ok => "OK";
    internal static string TryAgain => "Try again";
    internal static string SeatCheckHeading() => "A seat check needs attention.";
    internal static string ExamStoppedHeading() => "The exam cannot go on on this computer.";
}
