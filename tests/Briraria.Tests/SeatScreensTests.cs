/*
 * Covers the seat checks shown to the student. The font check runs on the headless UI thread and
 * reports system and bundled fonts. Session notices turn a snapshot of other programs and fonts
 * into a message, and the process list reads the running processes. Counts and message lines are
 * asserted exactly, so any change to candidate lists or notice layout shows up here.
 */
using Briraria.Host.Contracts;
using SeatGuard;
using Xunit;
using static Briraria.SessionMonitor;

namespace Briraria.Tests;

public class SeatScreensTests
{
    [Fact]
    public async Task The_font_check_reports_every_candidate_and_picks_only_usable_fonts()
    {
        var report = await HeadlessApp.Session.Dispatch(FontCheck.Check, CancellationToken.None);

        // The number of system font candidates depends on the platform: four on Windows, three on
        // macOS and seven elsewhere.
        Assert.Equal(OperatingSystem.IsWindows() ? 4 : OperatingSystem.IsMacOS() ? 3 : 7, report.SystemFonts.Length);
        Assert.Equal(4, report.BundledFonts.Length);
        // The bundled fonts are not shipped, so none of them is usable.
        Assert.False(report.BundledComplete);
        Assert.Single(report.BundledFonts.Select(font => font.Status).Distinct());
        // When a font is picked for a script, it must actually support that script.
        Assert.True(report.Japanese is null || report.Japanese.Value.Japanese);
        Assert.True(report.Chinese is null || report.Chinese.Value.Chinese);
        // On Linux each script gets a fixed student line. Elsewhere the call must only give the
        // same answer for the same flag.
        Assert.Equal(OperatingSystem.IsLinux() ? StudentFault.FontMissingOther : FontCheck.MissingFontMessage(true), FontCheck.MissingFontMessage(japanese: true));
        Assert.Equal(OperatingSystem.IsLinux() ? StudentFault.FontMissingOtherChinese : FontCheck.MissingFontMessage(false), FontCheck.MissingFontMessage(japanese: false));
    }

    [Fact]
    public void The_notice_lists_each_program_once_by_its_quoted_title()
    {
        var app = Strings.ExamAppWindowKind();
        // Titles quote the program name. The two Notes entries differ only in case, and the shell
        // entry is not of the app kind.
        var notice = SessionNotices.FromSnapshot(new Snapshot(
            true,
            [new(app, "xterm 'Notes'"), new(app, "other 'notes'"), new("shell", "desktop 'Panel'"), new(app, "plain")],
            [],
            new SampleFont("Inter"),
            new SampleFont("Inter")));
        var lines = notice.Message.Split(Environment.NewLine);

        // The third line follows the first snapshot flag: set gives the audio segment, clear gives
        // the media segment.
        Assert.Equal(Strings.ExamBlockingAudioSegment(), lines[2]);
        // Only app-kind entries are listed, once each regardless of case. The quoted part is used,
        // or the whole title when nothing is quoted, and the first spelling wins.
        Assert.Equal(["Notes", "plain"], lines.Where(line => line is "Notes" or "notes" or "Panel" or "plain"));
        // The empty background list still shows its dash.
        Assert.Equal(Strings.ExamNoticeListDashPrefix(), lines[lines.ToList().IndexOf(Strings.ExamSampleFontPrefix()) + 2]);
        Assert.DoesNotContain(Strings.ExamUnknownReason(), lines);
        Assert.Equal("Inter", notice.SampleFamily);

        // With nothing to list and no first sample font, the message ends with the unknown-reason
        // text and the second font's family is used.
        var quiet = SessionNotices.FromSnapshot(new Snapshot(false, [], [], null, new SampleFont("Noto")));
        Assert.Equal(Strings.ExamBlockingMediaSegment(), quiet.Message.Split(Environment.NewLine)[2]);
        Assert.EndsWith(Strings.ExamUnknownReason(), quiet.Message);
        Assert.Equal("Noto", quiet.SampleFamily);
    }

    [Fact]
    public void The_process_list_holds_this_process()
    {
        var processes = ProcessList.GetProcesses(includeNames: true);
        Assert.Contains(processes, entry => entry.Id == Environment.ProcessId && entry.Name.Length > 0);
        // Ids 0 and -5 give the same name.
        Assert.Equal(ProcessList.GetProcessName(0), ProcessList.GetProcessName(-5));
    }
}
