/*
 * Loads the application's XAML and, under a classic desktop lifetime, opens a ShellWindow as the
 * main window before base startup finishes.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Briraria;

public partial class App : Application
{
	public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = new ShellWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
