/*
 * Finds fonts that can render Japanese or Chinese text by probing a per-OS list of installed font
 * candidates and a fixed set of fonts under a bundled collection, then reports the outcome. Check
 * reads the installed family names once and runs each candidate through FindInstalled and each
 * bundled font through FindBundled. Both paths end in Probe, which loads the typeface through
 * Avalonia's FontManager and tests sample code points. Every match goes into one list, and
 * PickPreferred picks a Japanese and a Chinese font from it, favouring bundled matches over system
 * ones.
 */
using System.Linq;
using Briraria.Host.Contracts;
using Avalonia.Media;


namespace Briraria;



internal static class FontCheck {
    internal readonly record struct FontMatch(
        string Name,
        string? Collection,
        bool Japanese,
        bool Chinese
    ) {
        /// <summary>
        /// For bundled matches, this joins Collection and Name with the same separator Probe uses
        /// to build its font source, so it reproduces the source that was loaded; system matches
        /// give just Name.
        /// </summary>
        public string FullName => Collection is null ? Name : Collection + a.eo.쨼쩅() + Name;
    }


    internal readonly record struct FontStatus(
        string Name,
        string Status
    );


    internal readonly record struct FontReport(
        FontStatus[] SystemFonts,
        FontStatus[] BundledFonts,
        bool BundledComplete,
        FontMatch? Japanese,
        FontMatch? Chinese
    );


    /// <summary>
    /// An installed family counts toward a candidate when its trimmed name starts with any of
    /// Prefixes, ignoring case; Japanese selects which script flag the probe must report.
    /// </summary>
    private readonly record struct FontCandidate(
        string Name,
        string[] Prefixes,
        bool Japanese
    );


    /// <summary>
    /// A font is flagged Japanese only if every one of these code points maps to a nonzero glyph;
    /// HanziSamples works the same way for the Chinese flag.
    /// </summary>
    private static readonly int[] KanaSamples = [
        12354,
        12450,
    ];


    private static readonly int[] HanziSamples = [
        38376,
        27721,
    ];


    /// <summary>
    /// Each entry is probed under the bundled collection; the bool says whether the match must pass
    /// the Japanese samples or the Chinese ones.
    /// </summary>
    private static readonly (string Name, bool Japanese)[] BundledFonts = [
        (a.eo.쨼쩇(), true),
        (a.eo.쨼쩉(), true),
        (a.eo.쨼쩏(), false),
        (a.eo.쨼쩑(), false),
    ];


    private const string BundledCollection = "fonts:Briraria";


    public static FontReport Check() {
        var installed = InstalledFamilies();

        var matches = new System.Collections.Generic.List<FontMatch>();
        var systemStatuses = new System.Collections.Generic.List<FontStatus>();

        // Candidate order matters, because PickPreferred keeps the first system match for each
        // script.
        foreach (var candidate in Candidates()) {
            var systemResult = FindInstalled(installed, candidate, out var systemStatus);

            systemStatuses.Add(new(candidate.Name, systemStatus));

            if (systemResult is FontMatch systemMatch)
                matches.Add(systemMatch);
        }

        var bundledStatuses = new System.Collections.Generic.List<FontStatus>();
        int bundledFound = 0;

        foreach (var bundled in BundledFonts) {
            var (bundledName, bundledJapanese) = bundled;
            var bundledResult = FindBundled(bundledName, bundledJapanese, out var bundledStatus);

            bundledStatuses.Add(new(bundledName, bundledStatus));

            // This compares against the status FindBundled assigns only on a match for the
            // requested script; BundledComplete is true only when all four entries get it.
            if (bundledStatus == a.eo.쨼쩁())
                ++bundledFound;

            if (bundledResult is FontMatch bundledMatch)
                matches.Add(bundledMatch);
        }

        return new(
            systemStatuses.ToArray(),
            bundledStatuses.ToArray(),
            bundledFound == BundledFonts.Length,
            PickPreferred(matches, static match => match.Japanese),
            PickPreferred(matches, static match => match.Chinese)
        );
    }


    public static string MissingFontMessage(bool japanese) {
        // Non-Windows systems split into macOS and everything else, each with its own Japanese and
        // Chinese message.
        if (!System.OperatingSystem.IsWindows())
            return System.OperatingSystem.IsMacOS()
                ? japanese ? StudentFault.FontMissingMac : StudentFault.FontMissingMacChinese
                : japanese ? StudentFault.FontMissingOther : StudentFault.FontMissingOtherChinese;

        return japanese ? StudentFault.FontMissingWindows : StudentFault.FontMissingWindowsChinese;
    }


    private static string[] InstalledFamilies() {
        try {
            // Any exception from the font manager yields an empty list, so every system candidate
            // then gets the status for no prefix match.
            return [.. FontManager.Current.SystemFonts.Select(static family => family.Name)];
        } catch (System.Exception) {
            return [];
        }
    }


    private static FontMatch? FindInstalled(string[] installed, FontCandidate candidate, out string status) {
        bool present = false;

        // Every family with a matching prefix is tried, not just the first, and the first one
        // whose probe supports the candidate's script wins; matched prefixes that all fail the
        // probe get a status distinct from finding no prefix at all.
        foreach (string familyName in installed) {
            if (StartsWithAny(familyName, candidate.Prefixes)) {
                present = true;

                if (Probe(familyName, null) is FontMatch match) {
                    if ((candidate.Japanese ? match.Japanese : match.Chinese)) {
                        status = a.eo.쨼쩁();
                        return match;
                    }
                }
            }
        }

        status = present ? a.eo.쨼쩃() : a.eo.쨼쩂();
        return null;
    }


    private static FontMatch? FindBundled(string name, bool japanese, out string status) {
        // Bundled fonts have only two outcomes, matched or not, with no separate
        // present-but-unsuitable status.
        if (Probe(name, a.eo.쨼쩄()) is FontMatch match) {
            if ((japanese ? match.Japanese : match.Chinese)) {
                status = a.eo.쨼쩁();
                return match;
            }
        }

        status = a.eo.쨼쩂();
        return null;
    }


    private static FontMatch? Probe(string name, string? collection) {
        try {
            string source = collection is null
                ? name
                : collection + a.eo.쨼쩅() + name;

            var family = new FontFamily(source);
            var typeface = new Typeface(family);

            if (!FontManager.Current.TryGetGlyphTypeface(typeface, out var glyphTypeface))
                return null;

            // The typeface is rejected unless one of the two names contains the other, so a
            // different family returned for the request is not counted.
            if (!NamesOverlap(glyphTypeface.FamilyName, name))
                return null;

            var japanese = HasGlyphs(glyphTypeface, KanaSamples);
            var chinese = HasGlyphs(glyphTypeface, HanziSamples);

            // A font with neither script returns null, so the match list holds only fonts that
            // pass at least one sample set.
            if (!(japanese || chinese))
                return null;

            return new(
                name,
                collection,
                japanese,
                chinese
            );
        } catch (System.Exception) {
            return null;
        }
    }


    private static bool HasGlyphs(GlyphTypeface glyphTypeface, int[] codePoints) {
        foreach (int codePoint in codePoints) {
            // Glyph index 0 is the missing-glyph index in OpenType, so a code point mapped to 0
            // counts as absent.
            if (!glyphTypeface.CharacterToGlyphMap.TryGetGlyph(codePoint, out var glyph) || glyph == 0)
                return false;
        }

        return true;
    }


    private static bool NamesOverlap(string left, string right) {
        // The check is case-insensitive and works in either direction; for example, requested
        // "Foo" against loaded "foo Bold" passes through the second Contains.
        return left.Contains(right, System.StringComparison.OrdinalIgnoreCase) ||
               right.Contains(left, System.StringComparison.OrdinalIgnoreCase);
    }


    private static bool StartsWithAny(string value, string[] prefixes) {
        string trimmed = value.Trim();

        foreach (string prefix in prefixes) {
            if (trimmed.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }


    /// <summary>
    /// This returns the first bundled match that passes the filter, otherwise the first system
    /// match, otherwise null; for example, with a system match listed before a bundled one, the
    /// bundled one is still returned.
    /// </summary>
    private static FontMatch? PickPreferred(
        System.Collections.Generic.List<FontMatch> matches,
        System.Func<FontMatch, bool> filter
    ) {
        FontMatch? bundled = null;
        FontMatch? system = null;

        foreach (FontMatch match in matches) {
            if (!filter(match))
                continue;

            if (match.Collection is not null) bundled ??= match;
            else system ??= match;
        }

        return bundled ?? system;
    }


    private static FontCandidate[] Candidates() {
        if (System.OperatingSystem.IsWindows()) {
            return [
                new(a.eo.쨼쩝(), [a.eo.쨼쩞(), a.eo.쨼쩟()], false),
                new(a.eo.쨼쩠(), [a.eo.쨼쩡(), a.eo.쨼쩢()], true),
                new(a.eo.쨼쩣(), [a.eo.쨼쩤()], true),
                new(a.eo.쨼쩥(), [a.eo.쨼쩦()], true),
            ];
        } else if (System.OperatingSystem.IsMacOS()) {
            return [
                new(a.eo.쨼쩗(), [a.eo.쨼쩘()], true),
                new(a.eo.쨼쩙(), [a.eo.쨼쩚()], false),
                new(a.eo.쨼쩛(), [a.eo.쨼쩜()], false),
            ];
        }

        return [
            new(a.eo.쨼쩆(), [a.eo.쨼쩇()], true),
            new(a.eo.쨼쩈(), [a.eo.쨼쩉()], true),
            new(a.eo.쨼쩊(), [a.eo.쨼쩋(), a.eo.쨼쩌(), a.eo.쨼쩍()], true),
            new(a.eo.쨼쩎(), [a.eo.쨼쩏()], false),
            new(a.eo.쨼쩐(), [a.eo.쨼쩑()], false),
            new(a.eo.쨼쩒(), [a.eo.쨼쩓(), a.eo.쨼쩔()], false),
            new(a.eo.쨼쩕(), [a.eo.쨼쩖()], false),
        ];
    }
}
