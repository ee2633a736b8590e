/*
 * Picks one IPv6 address and one hardware address by scoring every network interface the OS
 * reports. Resolve first reads the Linux per-address flag table, so that TryCreateSnapshot can let
 * those flags override the Windows-derived ones for each address. It then probes the default-route
 * source addresses and passes everything to Select. Select filters out ineligible interfaces,
 * picks each interface's best address, and keeps the interface with the highest score. The only
 * shared state is the two static name lists used by the virtual-name checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetInterfaceType = System.Net.NetworkInformation.NetworkInterfaceType;
using NetOperationalStatus = System.Net.NetworkInformation.OperationalStatus;

namespace Briraria.Desktop.Platform;

/// <summary>
/// Selects the IPv6 address of the primary physical network adapter, together with the adapter's hardware address.
///
/// <para>
/// Interface state is read through the managed <see cref="NetworkInterface"/> API. On Windows the address origin and
/// duplicate-address-detection state are read from the adapter; on Linux the address flags are read from the kernel's
/// IPv6 address table.
/// </para>
/// <para>
/// Adapters that are down, loopback, PPP, SLIP, tunnel or proprietary virtual adapters, or whose name or description
/// looks virtual, are excluded, as are adapters without a valid hardware address. Selection is deterministic: an
/// adapter that owns the default-route source address, has a default gateway, or has a usable IPv6 address scores
/// higher, and wired interfaces are preferred over wireless interfaces. Among an adapter's addresses, global
/// addresses beat unique-local addresses, which beat link-local addresses; stable, non-deprecated and
/// hardware-derived addresses score higher.
/// </para>
/// </summary>
internal static class PrimaryIpv6AddressResolver
{
    /// <summary>
    /// Bit masks tested against the hexadecimal flags column parsed in ReadLinuxFlags. Dad-failed
    /// and tentative both mark an address unusable; temporary and deprecated lower its score.
    /// </summary>
    private const int IfaFlagTemporary = 0x01;
    private const int IfaFlagDadFailed = 0x08;
    private const int IfaFlagDeprecated = 0x20;
    private const int IfaFlagTentative = 0x40;

    /// <summary>
    /// A raw numeric interface type that IsEligible rejects, in addition to the named types in its
    /// switch.
    /// </summary>
    private const NetworkInterfaceType ProprietaryVirtualInterfaceType = (NetworkInterfaceType)53;

    /// <summary>
    /// Each entry must match the start of a trimmed name or description, ignoring case.
    /// HasVirtualPrefix also requires a word boundary after it.
    /// </summary>
    private static readonly string[] VirtualNamePrefixes = { a.eo.쩌쩄(), a.eo.쩌쩅(), a.eo.쩌쩆(), a.eo.쩌쩇(), a.eo.쩌쩈(), a.eo.쩌쩉(), a.eo.쩂쩡(), a.eo.쩃쩑(), a.eo.쩌쩊(), a.eo.쩌쩋(), a.eo.쩌쩌(), a.eo.쩌쩍(), a.eo.쩌쩎(), a.eo.쩌쩏(), a.eo.쩌쩐(), a.eo.쩌쩑(), a.eo.쩌쩒(), a.eo.쩌쩓(), a.eo.쩌쩔(), a.eo.쩌쩕(), a.eo.쩌쩖(), a.eo.쩌쩗(), a.eo.쩌쩘(), a.eo.쩌쩙(), a.eo.쩌쩚(), a.eo.쩌쩛(), a.eo.쩌쩜(), a.eo.쩌쩝(), a.eo.쩌쩞(), a.eo.쩌쩟(), a.eo.쩌쩠(), a.eo.쩌쩡(), a.eo.쩌쩢(), a.eo.쩌쩣(), a.eo.쩌쩤(), a.eo.쩌쩥(), a.eo.쩌쩦(), a.eo.쩌쩧(), a.eo.쩁쩞(), a.eo.쩁쩝(), a.eo.쩁쩟(), a.eo.쩁쩠(), a.eo.쩌쩨(), a.eo.쩌쩩() };

    /// <summary>
    /// Each entry matches anywhere in a trimmed name or description, ignoring case, with no
    /// boundary rule.
    /// </summary>
    private static readonly string[] VirtualNameFragments = { a.eo.쩃쩧(), a.eo.쩃쩨(), a.eo.쩌쩪(), a.eo.쩍쨻(), a.eo.쩁쩁(), a.eo.쩁쩉(), a.eo.쩄쨻(), a.eo.쩁쩨(), a.eo.쩁쩡(), a.eo.쩂쩥(), a.eo.쩂쩡(), a.eo.쩃쩩(), a.eo.쩃쩑(), a.eo.쩃쩪(), a.eo.쩍쨼(), a.eo.쩃쩢(), a.eo.쩃쩣(), a.eo.쩁쩀(), a.eo.쩃쩒(), a.eo.쩍쨽(), a.eo.쩍쨾(), a.eo.쩃쩖(), a.eo.쩌쩏(), a.eo.쩌쩌(), a.eo.쩃쩤(), a.eo.쩍쨿(), a.eo.쩁쩘() };

    /// <summary>
    /// Returns the active primary physical-adapter IPv6 selection.
    /// </summary>
    /// <returns>
    /// A <see cref="Ipv6Selection"/> snapshot containing the adapter's selected IPv6 address and hardware address.
    /// </returns>
    public static Ipv6Selection Resolve()
    {
        // The flags are read before any snapshot is built, because TryCreateSnapshot looks up
        // every IPv6 address in this dictionary. Off Linux the dictionary is empty, so the Windows
        // flags stand.
        Dictionary<string, LinkAddressFlags> linkState = ReadLinuxFlags();
        List<InterfaceSnapshot> snapshots = new();
        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces whose properties throw one of the handled exceptions are dropped here,
            // before any scoring.
            if (TryCreateSnapshot(networkInterface, linkState, out InterfaceSnapshot snapshot))
            {
                snapshots.Add(snapshot);
            }
        }

        return Select(snapshots, GetDefaultRouteSources());
    }

    /// <summary>
    /// Deterministically selects from interface snapshots.
    /// </summary>
    internal static Ipv6Selection Select(IReadOnlyList<InterfaceSnapshot> interfaces, IReadOnlyList<IPAddress> defaultRouteSources)
    {
        // If no interface passes IsEligible and TryFormatMac, both strings stay empty and Select
        // returns an empty selection.
        var selectedMac = string.Empty;
        var selectedAddress = string.Empty;
        var bestScore = long.MinValue;

        foreach (InterfaceSnapshot item in interfaces)
        {
            if (!IsEligible(item) || !TryFormatMac(item.Mac(), out string interfaceMac))
            {
                continue;
            }

            // The address is chosen by SelectAddress. An empty result means no candidate
            // qualified, and that drops the interface's 10,000,000 address bonus.
            string address = SelectAddress(item.Candidates(), item.Mac(), out int score);
            long interfaceScore = ComputeInterfaceScore(item, defaultRouteSources, address.Length > 0, score);
            // The strict comparison keeps the earlier interface on a tie. With equal scores, the
            // enumeration order of the input list decides the winner.
            if (interfaceScore <= bestScore)
            {
                continue;
            }

            bestScore = interfaceScore;
            selectedMac = interfaceMac;
            selectedAddress = address;
        }

        return new Ipv6Selection(selectedAddress, selectedMac);
    }

    private static bool TryCreateSnapshot(NetworkInterface networkInterface, Dictionary<string, LinkAddressFlags> linkState, out InterfaceSnapshot snapshot)
    {
        // The snapshot is assigned first so the out parameter is set even when an exception leads
        // to returning false.
        snapshot = default;

        try
        {
            IPInterfaceProperties properties = networkInterface.GetIPProperties();
            var addresses = new List<IPAddress>();
            var candidates = new List<Ipv6Candidate>();

            foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
            {
                IPAddress address = unicast.Address;
                if (address == null)
                {
                    continue;
                }

                // Every address is kept, IPv4 included, because OwnsDefaultRouteSource compares
                // against both the IPv4 and the IPv6 probe results.
                addresses.Add(address);
                if (address.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    continue;
                }

                ReadWindowsFlags(unicast, out bool isTemporary, out bool isDeprecated, out bool isUnusable);
                string key = CreateFlagsKey(networkInterface.Name, address);
                // When the Linux table has an entry for the same interface name and address bytes,
                // all three flags are replaced, not merged.
                if (linkState.TryGetValue(key, out LinkAddressFlags value))
                {
                    isTemporary = value.IsTemporary;
                    isDeprecated = value.IsDeprecated;
                    isUnusable = value.IsUnusable;
                }

                candidates.Add(new Ipv6Candidate(address, isTemporary, isDeprecated, isUnusable));
            }

            // A missing physical address becomes an empty array. TryFormatMac later rejects that
            // array, so such interfaces never win.
            snapshot = new InterfaceSnapshot(networkInterface.Name, networkInterface.Description, networkInterface.NetworkInterfaceType, networkInterface.OperationalStatus, networkInterface.GetPhysicalAddress()?.GetAddressBytes() ?? Array.Empty<byte>(), HasDefaultGateway(properties), addresses, candidates);
            return true;
        }
        catch (Exception ex) when (ex is NetworkInformationException || ex is PlatformNotSupportedException || ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool IsEligible(InterfaceSnapshot snapshot)
    {
        // Only interfaces reported as Up pass. The type checks below apply only to those.
        bool isExcluded = !(snapshot.Status() == NetOperationalStatus.Up);
        if (!isExcluded)
        {
            NetInterfaceType interfaceType = snapshot.Type();
            bool isExcludedType;
            switch (interfaceType)
            {
            case NetInterfaceType.Ppp:
            case NetInterfaceType.Loopback:
            case NetInterfaceType.Slip:
            case NetInterfaceType.Tunnel:
                isExcludedType = true;
                break;
            default:
                isExcludedType = false;
                break;
            }

            isExcluded = isExcludedType;
        }

        if (isExcluded || snapshot.Type() == ProprietaryVirtualInterfaceType)
        {
            return false;
        }

        if (IsVirtualName(snapshot.Name()) || IsVirtualName(snapshot.Description()))
        {
            return false;
        }

        return true;
    }

    private static bool IsVirtualName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        string trimmed = name.Trim();
        return HasVirtualPrefix(trimmed) || HasVirtualFragment(trimmed);
    }

    private static bool HasVirtualPrefix(string name)
    {
        foreach (string prefix in VirtualNamePrefixes)
        {
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A prefix ending in a hyphen already contains its separator, so any name starting
            // with it matches.
            if (prefix.EndsWith('-'))
            {
                return true;
            }

            // Otherwise the name must either equal the prefix or continue with a digit, '-' or
            // '_'. For a prefix P, the names "P", "P0" and "P_x" match but "Px" does not. This
            // stops the check from catching longer, unrelated words.
            if (prefix.Length == name.Length)
            {
                return true;
            }

            char next = name[prefix.Length];
            bool isBoundary = char.IsDigit(next);
            if (!isBoundary)
            {
                bool isSeparator;
                if (next == '-' || next == '_')
                {
                    isSeparator = true;
                }
                else
                {
                    isSeparator = false;
                }

                isBoundary = isSeparator;
            }

            if (isBoundary)
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasVirtualFragment(string name)
    {
        foreach (string fragment in VirtualNameFragments)
        {
            if (name.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The weights make the tiers strict. Having an address adds 10,000,000, while an interface
    /// without one can reach at most 5,000,000 + 1,000,000 + 80 = 6,000,080. Address scores run
    /// from 200 to 475, giving 200,000 to 475,000. That spread is smaller than the 1,000,000
    /// gateway bonus and larger than any type score. So the order is: has address, then owns the
    /// default-route source, then has a gateway, then address quality, then interface type.
    /// </summary>
    private static long ComputeInterfaceScore(InterfaceSnapshot snapshot, IReadOnlyList<IPAddress> defaultRouteSources, bool hasAddress, int addressScore)
    {
        long score = 0L;
        if (OwnsDefaultRouteSource(snapshot, defaultRouteSources))
        {
            score += 5000000L;
        }

        if (snapshot.HasGateway())
        {
            score += 1000000L;
        }

        if (hasAddress)
        {
            score += 10000000L;
            score += addressScore * 1000L;
        }

        return score + GetInterfaceTypeScore(snapshot.Type());
    }

    private static bool OwnsDefaultRouteSource(InterfaceSnapshot snapshot, IReadOnlyList<IPAddress> defaultRouteSources)
    {
        foreach (IPAddress source in defaultRouteSources)
        {
            foreach (IPAddress address in snapshot.Addresses())
            {
                // Matching any one address against any one probe source is enough.
                if (AddressesEqual(address, source))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static int GetInterfaceTypeScore(NetworkInterfaceType interfaceType)
    {
        return interfaceType switch
        {
            NetworkInterfaceType.Ethernet => 80,
            NetworkInterfaceType.Ethernet3Megabit => 80,
            NetworkInterfaceType.FastEthernetT => 80,
            NetworkInterfaceType.FastEthernetFx => 80,
            NetworkInterfaceType.GigabitEthernet => 80,
            NetworkInterfaceType.Wireless80211 => 60,
            NetworkInterfaceType.Wwanpp => 40,
            NetworkInterfaceType.Wwanpp2 => 40,
            NetworkInterfaceType.Unknown => 20,
            _ => 10,
        };
    }

    /// <summary>
    /// The running best starts at 0 and every accepted candidate scores at least 200, so the first
    /// accepted candidate is always taken. Later candidates replace it only with a strictly higher
    /// score, so ties keep the earlier one.
    /// </summary>
    private static string SelectAddress(IReadOnlyList<Ipv6Candidate> candidates, byte[] macBytes, out int bestScore)
    {
        var selected = string.Empty;
        bestScore = 0;

        foreach (Ipv6Candidate item in candidates)
        {
            if (!item.IsUnusable() && TryScoreAddress(item, macBytes, out int score))
            {
                string text = NormalizeAddress(item.Address());
                if (text.Length != 0 && score > bestScore)
                {
                    bestScore = score;
                    selected = text;
                }
            }
        }

        return selected;
    }

    private static bool TryScoreAddress(Ipv6Candidate candidate, byte[] macBytes, out int score)
    {
        score = 0;
        IPAddress address = candidate.Address();
        // Loopback, multicast, site-local, unspecified and IPv4-mapped addresses are rejected
        // outright.
        if (address.AddressFamily != AddressFamily.InterNetworkV6 || IPAddress.IsLoopback(address) || address.IsIPv6Multicast || address.IsIPv6SiteLocal || address.Equals(IPAddress.IPv6Any) || address.IsIPv4MappedToIPv6)
        {
            return false;
        }

        // Scope sets the base score. The adjustments add at most 50 + 20 + 5, so they cannot lift
        // a unique-local address (300) past a global one (400).
        score = GetScopeScore(address);
        if (score == 0)
        {
            return false;
        }

        if (!candidate.IsTemporary())
        {
            score += 50;
        }

        if (!candidate.IsDeprecated())
        {
            score += 20;
        }

        if (IsEui64FromMac(address, macBytes))
        {
            score += 5;
        }

        return true;
    }

    private static int GetScopeScore(IPAddress address)
    {
        // Link-local is tested first. Its leading byte 0xFE would otherwise fall through to the 0
        // result.
        if (address.IsIPv6LinkLocal)
        {
            return 200;
        }

        byte[] addressBytes = address.GetAddressBytes();
        if (addressBytes.Length != 16)
        {
            return 0;
        }

        byte first = addressBytes[0];
        // A first byte from 0x20 to 0x3F is the 2000::/3 global unicast range.
        if (first >= 0x20 && first <= 0x3F)
        {
            return 400;
        }

        // Masking off the lowest bit of the first byte matches both 0xFC and 0xFD, which is the
        // fc00::/7 unique-local range.
        if ((addressBytes[0] & 0xFE) == 0xFC)
        {
            return 300;
        }

        return 0;
    }

    private static string NormalizeAddress(IPAddress address)
    {
        // Rebuilding the address from its bytes drops any scope ID. The '%' check below still
        // strips a zone if the text contains one.
        string text = new IPAddress(address.GetAddressBytes()).ToString();
        int zone = text.IndexOf('%');
        if (zone >= 0)
        {
            text = text.Substring(0, zone);
        }

        text = text.Trim();
        // 45 characters is the longest textual IPv6 form. Re-parsing confirms the text is still a
        // valid IPv6 address.
        if (text.Length > 45 || text.Length == 0 || !IPAddress.TryParse(text, out IPAddress result) || result.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return string.Empty;
        }

        return text;
    }

    private static bool IsEui64FromMac(IPAddress address, byte[] macBytes)
    {
        if (macBytes.Length != 6)
        {
            return false;
        }

        byte[] addressBytes = address.GetAddressBytes();
        if (addressBytes.Length != 16)
        {
            return false;
        }

        // This checks for a modified EUI-64 interface ID: the MAC's universal/local bit is flipped
        // and FF FE is inserted in the middle. For example, MAC 00-11-22-33-44-55 must appear as
        // the interface ID 02 11 22 FF FE 33 44 55.
        byte flipped = (byte)(macBytes[0] ^ 2u);
        return addressBytes[8] == flipped && addressBytes[9] == macBytes[1] && addressBytes[10] == macBytes[2] && addressBytes[11] == 0xFF && addressBytes[12] == 0xFE && addressBytes[13] == macBytes[3] && addressBytes[14] == macBytes[4] && addressBytes[15] == macBytes[5];
    }

    private static bool TryFormatMac(byte[] bytes, out string text)
    {
        text = string.Empty;
        // All-zero and all-FF addresses are rejected, as are addresses with the group bit set
        // (lowest bit of the first byte).
        if (bytes == null || bytes.Length != 6 || bytes.All(value => value == 0) || bytes.All(value => value == byte.MaxValue) || ((bytes[0] & 1) != 0))
        {
            return false;
        }

        // Each byte is formatted with the invariant culture so the text does not depend on the
        // machine's locale.
        text = string.Join(a.eo.쨾쩇(), bytes.Select(value => value.ToString(a.eo.쩎쩛(), CultureInfo.InvariantCulture)));
        return true;
    }

    private static bool HasDefaultGateway(IPInterfaceProperties properties)
    {
        foreach (GatewayIPAddressInformation item in properties.GatewayAddresses)
        {
            IPAddress gateway = item?.Address;
            if (gateway != null && !IPAddress.IsLoopback(gateway) && !gateway.Equals(IPAddress.Any) && !gateway.Equals(IPAddress.IPv6Any) && !gateway.Equals(IPAddress.None))
            {
                return true;
            }
        }

        return false;
    }

    private static void ReadWindowsFlags(UnicastIPAddressInformation address, out bool isTemporary, out bool isDeprecated, out bool isUnusable)
    {
        isTemporary = false;
        isDeprecated = false;
        isUnusable = false;

        // Off Windows all three flags stay false. On Linux they may be replaced afterwards from
        // the kernel table.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // An address whose suffix origin is random is treated as temporary. If reading the
            // property throws, the flag stays false.
            if (address.SuffixOrigin == SuffixOrigin.Random)
            {
                isTemporary = true;
            }
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException || ex is NetworkInformationException)
        {
        }

        try
        {
            // Invalid, tentative and duplicate DAD states make an address unusable, and
            // SelectAddress skips unusable addresses. The deprecated state only costs the 20-point
            // bonus.
            switch (address.DuplicateAddressDetectionState)
            {
            case DuplicateAddressDetectionState.Invalid:
            case DuplicateAddressDetectionState.Tentative:
            case DuplicateAddressDetectionState.Duplicate:
                isUnusable = true;
                break;
            case DuplicateAddressDetectionState.Deprecated:
                isDeprecated = true;
                break;
            default:
                break;
            }
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException || ex is NetworkInformationException)
        {
        }
    }

    private static List<IPAddress> GetDefaultRouteSources()
    {
        // The list holds at most one IPv4 and one IPv6 source. Either probe may add nothing.
        var sources = new List<IPAddress>(2);
        ProbeDefaultRouteSource(sources, AddressFamily.InterNetwork, IPAddress.Parse(a.eo.쩌쩀()));
        ProbeDefaultRouteSource(sources, AddressFamily.InterNetworkV6, IPAddress.Parse(a.eo.쩌쩁()));
        return sources;
    }

    private static void ProbeDefaultRouteSource(List<IPAddress> sources, AddressFamily addressFamily, IPAddress target)
    {
        try
        {
            using var socket = new Socket(addressFamily, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends no packet. It only makes the OS pick a route and bind
            // a local address, which LocalEndPoint then exposes.
            socket.Connect(new IPEndPoint(target, 9));
            // Loopback, link-local and unspecified local addresses show that no usable default
            // route was found, so nothing is recorded.
            if (socket.LocalEndPoint is not IPEndPoint { } endPoint || IPAddress.IsLoopback(endPoint.Address) || endPoint.Address.IsIPv6LinkLocal || endPoint.Address.Equals(IPAddress.Any) || endPoint.Address.Equals(IPAddress.IPv6Any))
            {
                return;
            }

            sources.Add(endPoint.Address);
        }
        catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException || ex is ArgumentException || ex is PlatformNotSupportedException)
        {
        }
    }

    private static Dictionary<string, LinkAddressFlags> ReadLinuxFlags()
    {
        var dictionary = new Dictionary<string, LinkAddressFlags>(StringComparer.Ordinal);
        if (!OperatingSystem.IsLinux())
        {
            return dictionary;
        }

        string path = a.eo.쩌쩂();
        if (!File.Exists(path))
        {
            return dictionary;
        }

        try
        {
            foreach (string line in File.ReadLines(path))
            {
                string[] fields = line.Split(new char[2]
                {
                    ' ',
                    '\t'
                }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Lines need at least six fields and a 32-digit hex address in field 0. Field 4
                // must parse as hexadecimal flags, and field 5 holds the interface name. Malformed
                // lines are skipped silently.
                if (fields.Length < 6 || fields[0].Length != 32 || !int.TryParse(fields[4], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int flags))
                {
                    continue;
                }

                // The address hex is upper-cased so the key matches the form CreateFlagsKey
                // builds, because Convert.ToHexString produces upper-case digits. A later line
                // with the same key overwrites an earlier one.
                string key = fields[5] + a.eo.쩌쩃() + fields[0].ToUpperInvariant();
                dictionary[key] = new LinkAddressFlags((flags & IfaFlagTemporary) != 0, (flags & IfaFlagDeprecated) != 0, (flags & (IfaFlagDadFailed | IfaFlagTentative)) != 0);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }

        return dictionary;
    }

    private static string CreateFlagsKey(string interfaceName, IPAddress address)
    {
        // This must stay in the same form as the key built in ReadLinuxFlags: interface name, the
        // same separator, and upper-case hex of the 16 address bytes.
        return interfaceName + a.eo.쩌쩃() + Convert.ToHexString(address.GetAddressBytes());
    }

    private static bool AddressesEqual(IPAddress left, IPAddress right)
    {
        if (left.AddressFamily != right.AddressFamily)
        {
            return false;
        }

        byte[] leftBytes = left.GetAddressBytes();
        byte[] rightBytes = right.GetAddressBytes();
        // Comparing raw bytes ignores any IPv6 scope ID, so a probed address still matches an
        // interface address that carries a zone.
        return leftBytes.AsSpan().SequenceEqual(rightBytes);
    }

    /// <summary>
    /// Per-address flags parsed from the Linux table, keyed by interface name and address.
    /// </summary>
    private readonly record struct LinkAddressFlags(bool IsTemporary, bool IsDeprecated, bool IsUnusable);
}
