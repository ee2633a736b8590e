using System.Diagnostics;
using System.Globalization;
using Avalonia.Media;

namespace Briraria;

/// <summary>
/// What else is running while the exam wants the audio and media to itself: the other programs'
/// windows (the focused one as active, the rest as background), and the fonts that draw the sample
/// line of the notice.
/// </summary>
internal static class SessionMonitor
{
    internal readonly record struct WindowInfo(string Kind, string Title);

    internal readonly record struct SampleFont(string FamilyName);

    internal sealed record Snapshot(
        bool IsBlocking,
        WindowInfo[] ActiveApps,
        WindowInfo[] BackgroundApps,
        SampleFont? PrimaryFont,
        SampleFont? FallbackFont);

    public static Snapshot Capture()
    {
        var active = new List<WindowInfo>();
        var background = new List<WindowInfo>();
        var own = Environment.ProcessId;
        var focused = OperatingSystem.IsLinux() ? ActiveWindow("xdotool", "getactivewindow")
            : OperatingSystem.IsMacOS() ? ActiveWindow("osascript", MacFrontmostScript)
            : null;
        foreach (var (pid, id, title) in OperatingSystem.IsLinux() ? LinuxWindows() : OperatingSystem.IsMacOS() ? MacApps() : ProcessWindows())
        {
            if (pid == own || string.IsNullOrWhiteSpace(title)) continue;
            // The title is quoted after the program's name, so the notice can show the title alone.
            var info = new WindowInfo(Strings.ExamAppWindowKind(), SeatGuard.ProcessList.GetProcessName(pid) + " '" + title + "'");
            (id == focused ? active : background).Add(info);
        }

        var (primary, fallback) = SampleFonts(Strings.ExamSupportId());
        return new Snapshot(active.Count + background.Count > 0, active.ToArray(), background.ToArray(), primary, fallback);
    }

    /// <summary>
    /// Windows of other processes on Windows, as the process list names them.
    /// </summary>
    private static IEnumerable<(int Pid, string? Id, string Title)> ProcessWindows()
    {
        foreach (var entry in SeatGuard.ProcessList.GetProcesses(includeNames: false))
        {
            string title;
            try
            {
                using var process = Process.GetProcessById(entry.Id);
                title = process.MainWindowTitle;
            }
            catch (Exception)
            {
                continue;
            }
            yield return (entry.Id, null, title);
        }
    }

    /// <summary>
    /// Top-level windows from wmctrl -lp: id, desktop, pid, host, title.
    /// </summary>
    private static IEnumerable<(int Pid, string? Id, string Title)> LinuxWindows()
    {
        foreach (var line in Run("wmctrl", "-lp"))
        {
            var parts = line.Split((char[]?)null, 5, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5 || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)) continue;
            yield return (pid, NormalizeId(parts[0]), parts[4]);
        }
    }

    /// <summary>
    /// System Events' visible application processes on macOS, one "pid, tab, name" line each; the
    /// pid stands for the window id, and the name for the title.
    /// </summary>
    private static IEnumerable<(int Pid, string? Id, string Title)> MacApps()
    {
        foreach (var line in Run("osascript", MacVisibleScript))
        {
            var parts = line.Split('\t', 2);
            if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)) continue;
            yield return (pid, pid.ToString(CultureInfo.InvariantCulture), parts[1]);
        }
    }

    private const string MacVisibleScript =
        """-e "tell application \"System Events\"" -e "set appLines to {}" -e "repeat with p in (processes whose visible is true)" -e "set end of appLines to ((unix id of p) as text) & tab & (name of p)" -e "end repeat" -e "end tell" -e "set text item delimiters to linefeed" -e "appLines as text" """;

    private const string MacFrontmostScript =
        """-e "tell application \"System Events\" to get unix id of first process whose frontmost is true" """;

    /// <summary>
    /// The focused window's id from xdotool on Linux, or the frontmost process's id on macOS.
    /// </summary>
    private static string? ActiveWindow(string tool, string arguments)
    {
        foreach (var line in Run(tool, arguments))
        {
            if (long.TryParse(line.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                return id.ToString(CultureInfo.InvariantCulture);
        }
        return null;
    }

    private static string? NormalizeId(string hex) =>
        long.TryParse(hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex[2..] : hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id)
            ? id.ToString(CultureInfo.InvariantCulture)
            : null;

    private static List<string> Run(string tool, string arguments)
    {
        var lines = new List<string>();
        // macOS ships osascript in /usr/bin.
        var path = OperatingSystem.IsMacOS() ? "/usr/bin/" + tool : Lockdown.LinuxToolLocator.Find(tool);
        if (path is null) return lines;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process is null) return lines;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(2000);
            lines.AddRange(output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }
        catch (Exception)
        {
        }
        return lines;
    }

    /// <summary>
    /// The default family, and the family the font manager falls back to for the first character
    /// of the sample that the default family cannot draw.
    /// </summary>
    private static (SampleFont?, SampleFont?) SampleFonts(string sample)
    {
        try
        {
            var manager = FontManager.Current;
            var primary = manager.DefaultFontFamily;
            var typeface = new Typeface(primary);
            manager.TryGetGlyphTypeface(typeface, out var glyphs);
            for (var i = 0; i < sample.Length; i += char.IsSurrogatePair(sample, i) ? 2 : 1)
            {
                var codepoint = char.ConvertToUtf32(sample, i);
                if (glyphs is not null && glyphs.CharacterToGlyphMap.TryGetGlyph(codepoint, out _)) continue;
                if (manager.TryMatchCharacter(codepoint, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal, null, CultureInfo.CurrentUICulture, out var match))
                    return (new SampleFont(primary.Name), new SampleFont(match.FontFamily.Name));
                break;
            }
            return (new SampleFont(primary.Name), null);
        }
        catch (Exception)
        {
            // No font manager outside a running application.
            return (null, null);
        }
    }
}
