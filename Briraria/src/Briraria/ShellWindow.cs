using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Briraria;

/// <summary>
/// The shell's main window: a status line, the content area where a module shows its view, and
/// the version line.
/// </summary>
internal sealed partial class ShellWindow : Window
{
    private readonly TextBlock _status;
    private readonly ContentControl _content;

    public ShellWindow()
    {
        Title = Strings.AppName();
        Width = 1024;
        Height = 720;
        MinWidth = 640;
        MinHeight = 480;
        Background = new SolidColorBrush(Color.FromUInt32(0xFFF6F5F1));

        _status = new TextBlock
        {
            FontSize = 15,
            Margin = new Avalonia.Thickness(20, 12),
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF0B2420)),
            TextWrapping = TextWrapping.Wrap,
        };
        var version = new TextBlock
        {
            FontSize = 12,
            Margin = new Avalonia.Thickness(20, 8),
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF2D3C4B)),
            Text = VersionInfo.GetDisplayVersion(),
        };
        _content = new ContentControl
        {
            Margin = new Avalonia.Thickness(20),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };

        DockPanel.SetDock(_status, Dock.Top);
        DockPanel.SetDock(version, Dock.Bottom);
        // A Grid, so that the security overlay can lie over the whole window.
        Content = new Grid { Children = { new DockPanel { Children = { _status, version, _content } } } };
        Opened += OnOpened;
    }
}
