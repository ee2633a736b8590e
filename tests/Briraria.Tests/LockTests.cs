/*
 * Exercises the lockdown pieces. The window lockdown and the security overlay run on one shared
 * headless Avalonia session, while the display rule, the VPN adapter names and the Windows
 * keyboard hook are checked as plain logic. Window tests run inside Session.Dispatch so that
 * controls are created on the UI thread, and each one shows, changes and closes its own window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Briraria.Host.Contracts;
using Briraria.Lockdown;
using Briraria.Shell.Host;
using Briraria.Shell.Resources;
using SeatGuard;
using Xunit;
using Briraria.Desktop.Platform;

namespace Briraria.Tests;

/// <summary>
/// The session is static, so it starts once per run and is shared by every test that dispatches to
/// it, including the font check in SeatScreensTests.
/// </summary>
public static class HeadlessApp
{
    /// <summary>
    /// Avalonia looks up this static method on the type passed to StartNew, so its name must stay
    /// as it is.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    internal static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
}

public class LockTests
{
    [Fact]
    public async Task The_lockdown_sets_the_window_state_the_controls_ask_for()
    {
        await HeadlessApp.Session.Dispatch(() =>
        {
            var window = new Window();
            window.Show();
            // Start returns the lockdown, and Apply is called on it. Apply gives null for each of
            // the requests below.
            var lockdown = new ExamWindowLockdown(window).Start();

            // FullScreen with AlwaysOnTop must also remove the decorations and disable minimizing,
            // not only set the window state.
            Assert.Null(lockdown.Apply(ExamSessionControl.FullScreen | ExamSessionControl.AlwaysOnTop));
            Assert.Equal(WindowState.FullScreen, window.WindowState);
            Assert.True(window.Topmost);
            Assert.Equal(WindowDecorations.None, window.WindowDecorations);
            Assert.False(window.CanMinimize);

            // Applying None lifts the lock but leaves the window maximized, without restoring its
            // earlier state.
            Assert.Null(lockdown.Apply(ExamSessionControl.None));
            Assert.Equal(WindowState.Maximized, window.WindowState);
            Assert.False(window.Topmost);
            lockdown.Dispose();
            window.Close();
        }, CancellationToken.None);
    }

    [Fact]
    public async Task The_overlay_offers_a_retry_for_a_fault_and_a_close_for_a_link()
    {
        await HeadlessApp.Session.Dispatch(() =>
        {
            var window = new Window { Content = new Grid() };
            window.Show();
            // Only visible buttons count, so the assertions see the choice the overlay offers at
            // that moment.
            string[] Buttons() => window.GetVisualDescendants().OfType<Button>().Where(b => b.IsVisible).Select(b => (string)b.Content!).ToArray();
            SecurityOverlay.ShowText(window, "fault");
            Assert.Equal([OverlayText.TryAgain], Buttons());
            // A link shown on the same window leaves a single OK visible and no retry button from
            // the earlier call.
            SecurityOverlay.ShowLink(window, "link");
            Assert.Equal([OverlayText.Ok], Buttons());
            window.Close();
        }, CancellationToken.None);
    }

    [Fact]
    public void Displays_need_attention_when_unknown_or_more_than_one()
    {
        // One known display needs no attention. Two known displays, or an unknown count, each need
        // attention and give their own text.
        Assert.False(new MonitorInfo { IsKnown = true, Count = 1 }.NeedsAttention);
        Assert.Equal(StudentFault.DisplayExtra, new MonitorInfo { IsKnown = true, Count = 2 } is { NeedsAttention: true } two ? two.DisplayText : null);
        Assert.Equal(StudentFault.DisplayUnknown, new MonitorInfo { IsKnown = false } is { NeedsAttention: true } unknown ? unknown.DisplayText : null);
    }

    [Fact]
    public void Vpn_adapters_are_known_by_name_or_marker()
    {
        // The listed name matches in any case, and the marker matches anywhere inside a longer
        // name. An ordinary name and blank text do not match.
        Assert.True(NetworkEvidenceCollector.IsVpnAdapterName(ProtectedStrings.S038().ToUpperInvariant()));
        Assert.True(NetworkEvidenceCollector.IsVpnAdapterName("my " + ProtectedStrings.S029() + " link"));
        Assert.False(NetworkEvidenceCollector.IsVpnAdapterName("eth0"));
        Assert.False(NetworkEvidenceCollector.IsVpnAdapterName("  "));
    }

    /// <summary>
    /// The columns are the virtual-key code, Alt, Control, Shift, Windows, whether input methods
    /// are enabled, and the expected answer.
    /// </summary>
    [Theory]
    [InlineData(46, true, true, false, false, true, false)]   // Ctrl+Alt+Delete passes, always
    [InlineData(9, true, false, false, false, false, true)]   // Alt+Tab is blocked, always
    [InlineData(91, false, false, false, true, false, true)]  // Win is blocked without input methods
    [InlineData(91, false, false, false, true, true, false)]  // and passes with them
    [InlineData(32, false, true, false, false, true, false)]  // Ctrl+Space switches the input method
    [InlineData(82, false, false, false, true, true, true)]   // Win+R is blocked
    [InlineData(65, false, false, false, false, false, false)] // a plain key passes
    public void The_windows_hook_suppresses_only_the_escape_chords(int vk, bool alt, bool control, bool shift, bool windows, bool enabled, bool suppressed)
    {
        Assert.Equal(suppressed, WindowsKeyboardHook.ShouldSuppress(vk, alt, control, shift, windows, enabled));
    }

    [Fact]
    public void The_tracker_swallows_the_release_of_a_swallowed_key_and_remembers_modifiers()
    {
        // The tracker keeps modifier state between calls, and Update returns whether the event is
        // swallowed.
        var tracker = new WindowsKeyboardHook.ModifierTracker();
        Assert.False(tracker.Update(18, isDown: true, altDown: true, enabled: true));
        Assert.True(tracker.Current.Alt);
        // Tab down is swallowed because the tracker remembers Alt as held, even though altDown is
        // false in this call. Its release is swallowed as well.
        Assert.True(tracker.Update(9, isDown: true, altDown: false, enabled: true));
        Assert.True(tracker.Update(9, isDown: false, altDown: false, enabled: true));
        // Once Alt is released, a further Tab release passes, because the swallowed press was
        // already matched by its release.
        Assert.False(tracker.Update(18, isDown: false, altDown: false, enabled: true));
        Assert.False(tracker.Current.Alt);
        Assert.False(tracker.Update(9, isDown: false, altDown: false, enabled: true));
    }
}
