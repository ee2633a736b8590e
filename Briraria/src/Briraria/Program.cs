/*
 * Starts an Avalonia desktop application. Main runs two setup calls, builds the app and then hands
 * control to the classic desktop lifetime. BuildAvaloniaApp adds platform detection, X11 options,
 * the Inter font, a fallback list from FontSetup and a callback that registers bundled fonts.
 * FontSetup finds a font directory by checking beside the executable first, then walking up from
 * the base directory. It adds that directory as a font collection only if the directory holds a
 * file with a matching extension. SharedState holds one process-wide string.
 */
using Avalonia;
using System;
using System.IO;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace Briraria;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Briraria.Bootstrap.EmbeddedAssemblies.Install();
        PlatformStartup.Prepare();
        AppBuilder builder = BuildAvaloniaApp();
        // Blocks until the lifetime ends, passing the command-line args through.
        Avalonia.ClassicDesktopStyleApplicationLifetimeExtensions
            .StartWithClassicDesktopLifetime(builder, args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<Briraria.App>()
            .UsePlatformDetect()
            .With(new X11PlatformOptions
            {
                WmClass = a.eo.쨿쩒(),
            })
            .WithInterFont()
            .With(new FontManagerOptions
            {
                FontFallbacks = FontSetup.Fallbacks,
            })
            .ConfigureFonts(FontSetup.RegisterBundledFonts)
            .LogToTrace();
    }
}

internal static class SharedState
{
    /// <summary>
    /// Static, so one value is shared by every caller and starts as null.
    /// </summary>
    private static string value;

    public static string Value
    {
        get
        {
            return value;
        }
        set
        {
            // Qualified with the class name because the setter's implicit value parameter hides
            // the field.
            SharedState.value = value;
        }
    }
}

internal static class FontSetup
{
    private sealed class BundledFontCollection : FontCollectionBase
    {
        /// <summary>
        /// An absolute Uri that identifies this collection to the font manager.
        /// </summary>
        private readonly Uri key = new Uri(a.eo.쨼쩄(), UriKind.Absolute);

        public override Uri Key => key;
    }

    private const string FontsKey = "fonts:Briraria";
    private static readonly UnicodeRange SymbolRange = UnicodeRange.Parse(a.eo.쨿쩙());
    private static readonly UnicodeRange PrimaryRange = UnicodeRange.Parse(a.eo.쨿쩚());

    /// <summary>
    /// The first entry has its own family and PrimaryRange; the other four are built by
    /// CreateFallback and share SymbolRange.
    /// </summary>
    private static readonly FontFallback[] fallbacks =
    [
        new FontFallback
        {
            FontFamily = new FontFamily(a.eo.쨿쩛()),
            UnicodeRange = PrimaryRange,
        },
        CreateFallback(a.eo.쨼쩇()),
        CreateFallback(a.eo.쨼쩏()),
        CreateFallback(a.eo.쨼쩉()),
        CreateFallback(a.eo.쨼쩑()),
    ];

    public static FontFallback[] Fallbacks => fallbacks;

    /// <summary>
    /// Returns quietly when no directory is found, and any exception while adding the source is
    /// swallowed, so startup goes on without bundled fonts.
    /// </summary>
    public static void RegisterBundledFonts(FontManager fontManager)
    {
        string fontDirectory = FindFontDirectory();
        if (fontDirectory == null)
            return;

        try
        {
            var collection = new BundledFontCollection();
            if (collection.TryAddFontSource(new Uri(fontDirectory)))
                fontManager.AddFontCollection(collection);
        }
        catch (Exception)
        {
        }
    }

    private static FontFallback CreateFallback(string familyName)
    {
        return new FontFallback
        {
            FontFamily = new FontFamily(a.eo.쨿쩓() + familyName),
            UnicodeRange = SymbolRange,
        };
    }

    /// <summary>
    /// Checks the executable directory first, then AppContext.BaseDirectory and up to 11 parents
    /// (depth 0 to 11). The walk stops early at the root, where Parent is null, and null is
    /// returned if nothing matches.
    /// </summary>
    private static string FindFontDirectory()
    {
        var candidate = Path.Combine(GetExecutableDirectory(), a.eo.쨿쩔());
        if (ContainsFonts(candidate))
            return candidate;

        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        for (int depth = 0; depth < 12 && directory is not null; depth++, directory = directory.Parent)
        {
            var path = Path.Combine(directory.FullName, a.eo.쨿쩔());
            if (ContainsFonts(path))
                return path;
        }

        return null;
    }

    /// <summary>
    /// Uses AppContext.BaseDirectory when ProcessPath is null or empty or has no directory part.
    /// </summary>
    private static string GetExecutableDirectory()
    {
        string processPath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(processPath))
        {
            string directory = Path.GetDirectoryName(processPath);
            if (!string.IsNullOrEmpty(directory))
                return directory;
        }
        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Looks only at top-level files and returns true at the first case-insensitive extension
    /// match; a missing or empty directory gives false.
    /// </summary>
    private static bool ContainsFonts(string directory)
    {
        if (!Directory.Exists(directory))
            return false;
        foreach (string file in Directory.EnumerateFiles(directory))
        {
            string extension = Path.GetExtension(file);
            if (extension.Equals(a.eo.쨿쩕(), StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(a.eo.쨿쩖(), StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(a.eo.쨿쩗(), StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(a.eo.쨿쩘(), StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
