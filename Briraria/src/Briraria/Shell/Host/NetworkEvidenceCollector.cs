/*
 * Decides whether a VPN or tunnel adapter is present and keeps the answer as a cached fault
 * message for callers to read. CurrentFault and PeekFault both go through Refresh, which runs at
 * most one Scan at a time on the thread pool; CurrentFault waits up to a second for it, PeekFault
 * does not wait. Scan first uses the result of a background interface probe, then falls back to
 * adapter names from Adapters.Enumerate matched against a known-name set. A hit sets the fault at
 * once and logs once per run of hits, while clearing needs consecutive misses. All shared state
 * lives in static fields touched through Interlocked and Volatile.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using Briraria.Host.Contracts;
using Briraria.Shell.Resources;
using Briraria.Shell.Services;

namespace Briraria.Shell.Host;

internal static class NetworkEvidenceCollector
{
    /// <summary>
    /// Consecutive empty scans needed before the fault clears; with 2, a single scan that misses a
    /// briefly vanished adapter leaves the fault in place.
    /// </summary>
    private const int MissesBeforeClear = 2;
    /// <summary>
    /// Raw type value outside the named enum members, accepted by LooksLikeTunnel alongside Ppp and
    /// Tunnel.
    /// </summary>
    private const NetworkInterfaceType ProprietaryVirtual = (NetworkInterfaceType)53;

    /// <summary>
    /// Case-insensitive set of exact adapter names; IsKnownAdapterName also uses its entries longer
    /// than 15 characters for prefix matches.
    /// </summary>
    private static readonly HashSet<string> KnownAdapterNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ProtectedStrings.S038(), ProtectedStrings.S039(), ProtectedStrings.S040(), ProtectedStrings.S041(), ProtectedStrings.S042(),
        ProtectedStrings.S043(), ProtectedStrings.S044(), ProtectedStrings.S045(), ProtectedStrings.S046(), ProtectedStrings.S047(),
        ProtectedStrings.S048(), ProtectedStrings.S049(), ProtectedStrings.S050(), ProtectedStrings.S051(), ProtectedStrings.S052(),
        ProtectedStrings.S053(), ProtectedStrings.S054(), ProtectedStrings.S055(), ProtectedStrings.S056(), ProtectedStrings.S057(),
        ProtectedStrings.S058(), ProtectedStrings.S059(), ProtectedStrings.S060(), ProtectedStrings.S061(), ProtectedStrings.S062(),
        ProtectedStrings.S063(), ProtectedStrings.S064(), ProtectedStrings.S065(), ProtectedStrings.S066(), ProtectedStrings.S067(),
        ProtectedStrings.S068(), ProtectedStrings.S069(), ProtectedStrings.S070(), ProtectedStrings.S071(), ProtectedStrings.S072(),
        ProtectedStrings.S073(), ProtectedStrings.S074(), ProtectedStrings.S075(), ProtectedStrings.S076(), ProtectedStrings.S077(),
        ProtectedStrings.S078(), ProtectedStrings.S079(), ProtectedStrings.S080(), ProtectedStrings.S081(), ProtectedStrings.S082(),
        ProtectedStrings.S083(), ProtectedStrings.S084(), ProtectedStrings.S085(), ProtectedStrings.S086(), ProtectedStrings.S087(),
        ProtectedStrings.S088(), ProtectedStrings.S089(), ProtectedStrings.S090(), ProtectedStrings.S091(), ProtectedStrings.S092(),
        ProtectedStrings.S093(), ProtectedStrings.S094(), ProtectedStrings.S095(), ProtectedStrings.S096(), ProtectedStrings.S097(),
        ProtectedStrings.S098(), ProtectedStrings.S099(), ProtectedStrings.S100(), ProtectedStrings.S101(), ProtectedStrings.S102(),
        ProtectedStrings.S103(), ProtectedStrings.S104(), ProtectedStrings.S105(), ProtectedStrings.S106(), ProtectedStrings.S107(),
        ProtectedStrings.S108(), ProtectedStrings.S109(), ProtectedStrings.S110(), ProtectedStrings.S111(), ProtectedStrings.S112(),
        ProtectedStrings.S113(), ProtectedStrings.S114(), ProtectedStrings.S115(), ProtectedStrings.S116(), ProtectedStrings.S117(),
    };

    /// <summary>
    /// Substrings searched case-insensitively in interface names and descriptions by
    /// HasVendorMarker; several entries also appear in KnownAdapterNames.
    /// </summary>
    private static readonly string[] VendorMarkers =
    [
        ProtectedStrings.S118(), ProtectedStrings.S045(), ProtectedStrings.S119(), ProtectedStrings.S038(),
        ProtectedStrings.S120(), ProtectedStrings.S048(), ProtectedStrings.S051(), ProtectedStrings.S054(),
        ProtectedStrings.S121(), ProtectedStrings.S086(), ProtectedStrings.S090(), ProtectedStrings.S122(),
        ProtectedStrings.S123(), ProtectedStrings.S124(), ProtectedStrings.S125(), ProtectedStrings.S126(),
        ProtectedStrings.S127(), ProtectedStrings.S058(), ProtectedStrings.S060(), ProtectedStrings.S064(),
        ProtectedStrings.S128(), ProtectedStrings.S129(), ProtectedStrings.S070(), ProtectedStrings.S096(),
        ProtectedStrings.S130(), ProtectedStrings.S131(), ProtectedStrings.S132(), ProtectedStrings.S133(),
        ProtectedStrings.S134(),
    ];

    /// <summary>
    /// Substrings that rule an interface out in TryFindActiveTunnel before any tunnel test runs, so
    /// an exclusion wins over a vendor or type match.
    /// </summary>
    private static readonly string[] ExcludedMarkers =
    [
        ProtectedStrings.S135(), ProtectedStrings.S136(), ProtectedStrings.S137(), ProtectedStrings.S138(),
        ProtectedStrings.S139(), ProtectedStrings.S140(), ProtectedStrings.S141(), ProtectedStrings.S142(),
        ProtectedStrings.S143(), ProtectedStrings.S005(), ProtectedStrings.S006(), ProtectedStrings.S014(),
        ProtectedStrings.S144(), ProtectedStrings.S145(), ProtectedStrings.S146(), ProtectedStrings.S147(),
        ProtectedStrings.S148()
    ];

    /// <summary>
    /// Current or last scan task, swapped only under RefreshGate.
    /// </summary>
    private static Task _refresh = Task.CompletedTask;
    private static readonly object RefreshGate = new();

    /// <summary>
    /// 1 once the current run of hits has been logged, reset to 0 on any miss, so the warning is
    /// written once each time an adapter appears.
    /// </summary>
    private static int _announced;

    private static int _misses;

    /// <summary>
    /// Fault message handed to callers, or null when no VPN is seen; it survives a single miss.
    /// </summary>
    private static string? _fault;

    /// <summary>
    /// Background interface probe; a new one starts whenever the previous one has finished, and its
    /// result is used by the next scan.
    /// </summary>
    private static Task<string>? _probe;

    /// <summary>
    /// Result of the last successful probe, empty when that probe found nothing; kept while a newer
    /// probe runs.
    /// </summary>
    private static string? _probeResult;

    private static string? BuildFault(string? adapter)
    {
        // Empty or whitespace adapter names fall back to a fixed resource string, so the message
        // always names something.
        return StudentFault.VpnRunning(string.IsNullOrWhiteSpace(adapter) ? ProtectedStrings.S026() : adapter.Trim());
    }

    internal static bool IsVpnAdapterName(string? name)
    {
        // The whitespace check comes first because IsKnownAdapterName calls string methods on the
        // name and does not accept null.
        return !string.IsNullOrWhiteSpace(name) && IsKnownAdapterName(name);
    }

    public static string? CurrentFault()
    {
        try
        {
            // If the scan takes longer than a second, the fault left by earlier scans is returned,
            // so the answer can lag by one scan.
            Refresh().Wait(millisecondsTimeout: 1000);
        }
        catch (Exception)
        {
            Trace.TraceWarning(ProtectedStrings.S027());
        }

        return Volatile.Read(ref _fault);
    }

    public static string? PeekFault()
    {
        // Starts a scan if none is running but reads the field right away, so calls before the
        // first scan completes can return null.
        _ = Refresh();
        return Volatile.Read(ref _fault);
    }

    private static Task Refresh()
    {
        lock (RefreshGate)
        {
            // A running scan is handed back instead of starting another, so concurrent callers
            // never scan in parallel.
            if (!_refresh.IsCompleted)
            {
                return _refresh;
            }

            return _refresh = Task.Run(Scan);
        }
    }

    private static void Scan()
    {
        try
        {
            if (TryFindVpnAdapter(out var adapter))
            {
                // A hit resets the miss count, so clearing always needs MissesBeforeClear misses
                // after the latest hit.
                _ = Interlocked.Exchange(ref _misses, value: 0);
                Volatile.Write(ref _fault, BuildFault(adapter));
                if (Interlocked.Exchange(ref _announced, value: 1) == 0)
                {
                    Trace.TraceWarning(ProtectedStrings.S028(), adapter);
                }
                return;
            }

            _ = Interlocked.Exchange(ref _announced, value: 0);
            // Example: hit, miss, miss gives _misses 1 after the first miss (fault kept) and 2
            // after the second (fault cleared).
            if (Interlocked.Increment(ref _misses) >= MissesBeforeClear)
            {
                Volatile.Write(ref _fault, value: null);
            }
        }
        catch (Exception)
        {
            Trace.TraceWarning(ProtectedStrings.S027());
        }
    }

    private static bool TryFindVpnAdapter(out string? adapter)
    {
        // The probe result takes priority; the name list below is consulted only when the last
        // probe found nothing.
        if (TryTakeInterfaceProbe(out adapter))
        {
            return true;
        }

        var found = false;
        adapter = string.Empty;
        // The first enumerated adapter with a known name is reported, so enumeration order decides
        // which one appears in the message.
        foreach (var entry in Adapters.Enumerate(true))
        {
            if (entry.GetName().Length == 0 || !IsKnownAdapterName(entry.GetName()))
            {
                continue;
            }

            adapter = entry.GetName();
            found = true;
            break;
        }

        return found;
    }

    private static bool TryTakeInterfaceProbe(out string? adapter)
    {
        adapter = string.Empty;
        var probe = Volatile.Read(ref _probe);
        // Only the last finished probe's result is used, so a tunnel seen by a new probe is
        // reported one scan later, and the very first scan never hits here. While a probe runs,
        // the result before it stands.
        if (probe is { IsCompletedSuccessfully: true })
        {
            // A faulted or cancelled probe does not overwrite the stored result, so the earlier
            // answer stays.
            Volatile.Write(ref _probeResult, probe.Result);
        }

        var result = Volatile.Read(ref _probeResult);
        // A new probe starts when none exists or the previous one has finished in any state;
        // CompareExchange installs it only if no other thread replaced the probe in between,
        // though a task that loses still runs.
        if (probe == null || probe.IsCompleted)
        {
            var next = Task.Run(ProbeInterfaces);
            _ = Interlocked.CompareExchange(ref _probe, next, probe);
        }

        if (string.IsNullOrEmpty(result))
        {
            return false;
        }

        adapter = result;
        return true;
    }

    private static string ProbeInterfaces()
    {
        try
        {
            // Any exception yields an empty string, which TryTakeInterfaceProbe reads as no
            // tunnel.
            return TryFindActiveTunnel(out var adapter) ? adapter : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static bool TryFindActiveTunnel(out string adapter)
    {
        adapter = string.Empty;
        try
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // The interface must be up, not loopback and not excluded before the tunnel tests
                // are even tried.
                if (networkInterface.OperationalStatus != OperationalStatus.Up
                    || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || IsExcluded(networkInterface)
                    || !LooksLikeTunnel(networkInterface))
                {
                    continue;
                }

                // The description is preferred as the reported name; the short Name is used only
                // when the description is empty.
                adapter = networkInterface.Description.Length == 0
                    ? networkInterface.Name
                    : networkInterface.Description;
                return true;
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    private static bool IsKnownAdapterName(string name)
    {
        // The S029 text counts anywhere in the name, not only as a whole name.
        if (KnownAdapterNames.Contains(name) || name.Contains(ProtectedStrings.S029(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A name of exactly 15 characters is treated as a possibly cut-short form; for example, it
        // matches a 20-character known name whose first 15 characters are the same, ignoring case.
        if (name.Length != 15)
        {
            return false;
        }

        foreach (var known in KnownAdapterNames)
        {
            if (known.Length > 15 && known.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsExcluded(NetworkInterface networkInterface)
    {
        foreach (var marker in ExcludedMarkers)
        {
            // A marker in either the name or the description excludes the interface.
            if (ContainsText(networkInterface.Name, marker) || ContainsText(networkInterface.Description, marker))
            {
                return true;
            }
        }
        return false;
    }

    private static bool LooksLikeTunnel(NetworkInterface networkInterface)
    {
        // Name and description patterns are tried before the interface type, and the first match
        // decides.
        if (HasTunnelPrefix(networkInterface.Name) || HasVendorMarker(networkInterface.Name) || HasVendorMarker(networkInterface.Description))
        {
            return true;
        }
        if (ContainsText(networkInterface.Name, ProtectedStrings.S029()) || ContainsText(networkInterface.Description, ProtectedStrings.S029()))
        {
            return true;
        }
        if (HasTunnelKeyword(networkInterface.Name) || HasTunnelKeyword(networkInterface.Description))
        {
            return true;
        }
        NetworkInterfaceType type = networkInterface.NetworkInterfaceType;
        // The type is checked last, so an interface of ordinary type still counts when its text
        // matches.
        return type == NetworkInterfaceType.Ppp 
            || type == NetworkInterfaceType.Tunnel 
            || type == ProprietaryVirtual;
    }

    private static bool HasTunnelKeyword(string? text)
    {
        return ContainsText(text, ProtectedStrings.S030())
               || ContainsText(text, ProtectedStrings.S031())
               || ContainsText(text, ProtectedStrings.S032())
               || ContainsText(text, ProtectedStrings.S033());
    }

    private static bool ContainsText(string? value, string marker)
    {
        // Null or whitespace text never matches, whatever the marker is.
        return !string.IsNullOrWhiteSpace(value)
               && value.Contains(marker, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasTunnelPrefix(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Surrounding spaces are trimmed so they cannot defeat the prefix check.
        var trimmed = name.Trim();
        return MatchesPrefix(trimmed, ProtectedStrings.S034())
               || MatchesPrefix(trimmed, ProtectedStrings.S035())
               || MatchesPrefix(trimmed, ProtectedStrings.S036())
               || MatchesPrefix(trimmed, ProtectedStrings.S037());
    }

    private static bool MatchesPrefix(string name, string prefix)
    {
        if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The prefix must stand alone or be followed by a digit; with a prefix "abc", "abc" and
        // "abc3" match but "abcd" does not.
        return name.Length == prefix.Length || char.IsDigit(name[prefix.Length]);
    }

    private static bool HasVendorMarker(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        foreach (var marker in VendorMarkers)
        {
            if (text.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
