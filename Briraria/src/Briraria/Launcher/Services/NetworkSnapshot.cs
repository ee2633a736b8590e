/*
 * Immutable records describing network adapters with their gateways and per-address flags, plus a
 * plain name and value pair.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Briraria.Launcher.Services;

/// <summary>
/// Record equality compares fields, but MacAddress and both lists compare by reference, so two
/// equal-content snapshots built separately are unequal.
/// </summary>
internal readonly record struct NetworkAdapterInfo(
    string Name,
    string Description,
    NetworkInterfaceType Type,
    OperationalStatus Status,
    byte[] MacAddress,
    bool IsVirtual,
    IReadOnlyList<IPAddress> Gateways,
    IReadOnlyList<AdapterAddressInfo> Addresses);

internal readonly record struct AdapterAddressInfo(
    IPAddress Address,
    bool IsIPv4,
    bool IsLoopback,
    bool IsLinkLocal);

internal sealed record NamedValue(string Name, string Value);
