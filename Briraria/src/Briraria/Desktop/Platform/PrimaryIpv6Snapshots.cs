using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Briraria.Desktop.Platform;

/// <summary>
/// One network interface as PrimaryIpv6AddressResolver reads it: name, description, type, status,
/// hardware address, whether it has a default gateway, its unicast addresses and its IPv6 candidates.
/// </summary>
internal readonly struct InterfaceSnapshot(
    string name,
    string description,
    NetworkInterfaceType type,
    OperationalStatus status,
    byte[] mac,
    bool hasGateway,
    List<IPAddress> addresses,
    List<Ipv6Candidate> candidates)
{
    public string Name() => name;
    public string Description() => description;
    public NetworkInterfaceType Type() => type;
    public OperationalStatus Status() => status;
    public byte[] Mac() => mac;
    public bool HasGateway() => hasGateway;
    public IReadOnlyList<IPAddress> Addresses() => addresses;
    public IReadOnlyList<Ipv6Candidate> Candidates() => candidates;
}

/// <summary>
/// An IPv6 address of an interface with its temporary, deprecated and unusable flags.
/// </summary>
internal readonly struct Ipv6Candidate(IPAddress address, bool isTemporary, bool isDeprecated, bool isUnusable)
{
    public IPAddress Address() => address;
    public bool IsTemporary() => isTemporary;
    public bool IsDeprecated() => isDeprecated;
    public bool IsUnusable() => isUnusable;
}

/// <summary>
/// The selected IPv6 address and the hardware address of its adapter; both empty when none is eligible.
/// </summary>
internal readonly struct Ipv6Selection(string ipv6Address, string macAddress)
{
    public string Ipv6Address() => ipv6Address;
    public string MacAddress() => macAddress;
}
