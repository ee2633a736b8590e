using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace 쨼;

/// <summary>
/// One network interface as PrimaryIpv6AddressResolver reads it: name, description, type, status,
/// hardware address, whether it has a default gateway, its unicast addresses and its IPv6 candidates.
/// </summary>
internal readonly struct 쨼쩗(
    string name,
    string description,
    NetworkInterfaceType type,
    OperationalStatus status,
    byte[] mac,
    bool hasGateway,
    List<IPAddress> addresses,
    List<쨼쩘> candidates)
{
    public string 쨻() => name;
    public string 쨼() => description;
    public NetworkInterfaceType 쨽() => type;
    public OperationalStatus 쨾() => status;
    public byte[] 쨿() => mac;
    public bool 쩀() => hasGateway;
    public IReadOnlyList<IPAddress> 쩁() => addresses;
    public IReadOnlyList<쨼쩘> 쩂() => candidates;
}

/// <summary>
/// An IPv6 address of an interface with its temporary, deprecated and unusable flags.
/// </summary>
internal readonly struct 쨼쩘(IPAddress address, bool isTemporary, bool isDeprecated, bool isUnusable)
{
    public IPAddress 쨻() => address;
    public bool 쨼() => isTemporary;
    public bool 쨽() => isDeprecated;
    public bool 쨾() => isUnusable;
}

/// <summary>
/// The selected IPv6 address and the hardware address of its adapter; both empty when none is eligible.
/// </summary>
internal readonly struct 쨼쩙(string ipv6Address, string macAddress)
{
    public string 쨻() => ipv6Address;
    public string 쨼() => macAddress;
}
