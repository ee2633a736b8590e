/*
 * Puts a full-window blocking panel over a window's content, one per window, showing either a
 * retry prompt or a message with a close button. Each public call looks up or builds the window's
 * OverlayState in a weak table, makes sure the window's content is a panel that can hold the
 * overlay, and then shows it. While shown, every other child of that panel is disabled, and hiding
 * it restores each child's earlier enabled state.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Briraria;

internal static class SecurityOverlay
{
    /// <summary>
    /// Weak keys mean an entry does not keep its window alive and goes away once the window is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, OverlayState> _states = new();

    /// <summary>
    /// Retry mode: the heading comes from SeatCheckHeading and the Try Again button is shown
    /// instead of OK.
    /// </summary>
    public static void ShowText(Window parent, string text)
    {
        var container = GetContainer(parent);
        if (!_states.TryGetValue(parent, out var state))
        {
            state = new OverlayState(parent);
            _states.Add(parent, state);
        }

        // The overlay is added only once; after Remove, a fresh state with a detached Root is
        // built and added again here.
        if (state.Root.Parent == null)
            container.Children.Add(state.Root);

        state.Show(container, text, showRetry: true);
    }

    /// <summary>
    /// Same path as ShowText, but in close mode: the OK button closes the window and no retry is
    /// offered.
    /// </summary>
    public static void ShowLink(Window parent, string message)
    {
        var container = GetContainer(parent);
        if (!_states.TryGetValue(parent, out var state))
        {
            state = new OverlayState(parent);
            _states.Add(parent, state);
        }

        if (state.Root.Parent == null)
            container.Children.Add(state.Root);

        state.Show(container, message, showRetry: false);
    }

    /// <summary>
    /// Hiding keeps the overlay in the tree and in the table, so a later Show reuses it.
    /// </summary>
    public static void Hide(Window parent)
    {
        if (!_states.TryGetValue(parent, out var state))
            return;

        state.Root.IsVisible = false;
        state.Unlock();
    }

    public static void Remove(Window parent)
    {
        if (!_states.TryGetValue(parent, out var state))
            return;

        state.Root.IsVisible = false;
        state.Unlock();
        // The Root is detached from its panel before the state is dropped, so the next Show builds
        // and adds a new one.
        if (state.Root.Parent is Panel panel)
            panel.Children.Remove(state.Root);
        _states.Remove(parent);
    }

    /// <summary>
    /// If the content is not a panel, it is wrapped in a Grid so the overlay can sit above it in
    /// the same cell.
    /// </summary>
    private static Panel GetContainer(Window parent)
    {
        if (parent.Content is Panel panel)
            return panel;

        var container = new Grid();
        var old = parent.Content;
        // The content is moved out of the window before it is added to the grid, since a control
        // can have only one parent.
        parent.Content = container;
        if (old != null)
        {
            if (old is Control control)
                container.Children.Add(control);
            else
                container.Children.Add(new ContentControl { Content = old, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch });
        }

        return container;
    }

    private sealed class OverlayState
    {
        /// <summary>
        /// Each entry keeps the control's IsEnabled value from before locking, so Unlock restores
        /// controls that were already disabled as disabled.
        /// </summary>
        private readonly List<(Control control, bool wasEnabled)> _disabled = [];
        private bool _locked;
        private readonly TextBlock _heading;
        private readonly Button CloseButton;
        private readonly Button RetryButton;
        /// <summary>
        /// Null until the first Show, so the skip check in Show cannot match before then.
        /// </summary>
        private bool? _showRetry;
        private readonly TextBlock _message;

        public OverlayState(Window parent)
        {
            _heading = new TextBlock
            {
                FontSize = 24,
                FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromUInt32(0xFF0B2420)),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            CloseButton = new Button
            {
                Content = OverlayText.Ok,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(18, 8)
            };
            CloseButton.Click += (_, _) => parent.Close();

            RetryButton = new Button
            {
                Content = OverlayText.TryAgain,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(18, 8),
                IsVisible = false
            };

            _message = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromUInt32(0xFFB91C1C)),
                MaxWidth = 720,
                Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            Root = new Border
            {
                Background = new SolidColorBrush(Color.FromUInt32(0xFFE9E7E0)),
                IsVisible = false,
                IsHitTestVisible = true,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ZIndex = 100,
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 16,
                    Children = { _heading, _message, CloseButton, RetryButton }
                }
            };
            RetryButton.Click += (_, _) =>
            {
                SeatCheckRetry.Retry();
                Root.IsVisible = false;
                Unlock();
            };
        }

        public Border Root { get; }

        public void Show(Panel container, string message, bool showRetry)
        {
            // Repeating the same message in the same mode while the overlay is visible does
            // nothing, so it is not traced again.
            if (Root.IsVisible && _message.Text == message && _showRetry == showRetry)
                return;

            _showRetry = showRetry;
            _heading.Text = showRetry ? OverlayText.SeatCheckHeading() : OverlayText.ExamStoppedHeading();
            _message.Text = message;
            CloseButton.IsVisible = !showRetry;
            RetryButton.IsVisible = showRetry;
            Root.IsVisible = true;
            // Lock returns early if the panel is already locked, so switching modes while visible
            // does not record states a second time.
            Lock(container);
            // ZIndex 100 keeps the overlay drawn above the other children of the panel.
            Root.ZIndex = 100;

            System.Diagnostics.Trace.TraceWarning(message);
        }

        public void Lock(Panel container)
        {
            if (_locked)
                return;

            // Only children present at this moment are recorded and disabled.
            foreach (Control control in container.Children)
            {
                // The overlay itself stays enabled so its buttons still work.
                if (control == Root)
                    continue;

                _disabled.Add((control, control.IsEnabled));
                control.IsEnabled = false;
            }
            _locked = true;
        }

        /// <summary>
        /// Restores the recorded states and clears the list, so a later Lock records fresh values.
        /// </summary>
        public void Unlock()
        {
            if (!_locked)
                return;

            foreach (var (control, wasEnabled) in _disabled)
                control.IsEnabled = wasEnabled;
            _disabled.Clear();
            _locked = false;
        }
    }
}
