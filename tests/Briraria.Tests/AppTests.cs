/*
 * xUnit tests for sealing blobs and embedded server settings, for certificate pin checks, for the
 * per-session file store and for picking the primary IPv6 adapter. Each test calls the static APIs
 * with fixed inputs and checks both the accepted case and the faults. SessionFileStoreTests gets a
 * new temporary root for each test, because xUnit builds a fresh instance per test, and deletes it
 * in Dispose.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Briraria;
using Briraria.Configuration;
using Briraria.Host.Contracts;
using Briraria.Sealing;
using Xunit;
using Briraria.Desktop.Platform;

namespace Briraria.Tests;

public class SealingTests
{
    /// <summary>
    /// A fixed 32-byte key, bytes 0 to 31, and the EmbedSeal label, shared by the seal and open
    /// calls.
    /// </summary>
    private static readonly byte[] Key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
    private static readonly byte[] Label = Encoding.UTF8.GetBytes(EmbedSeal.Label);

    [Fact]
    public void Sealed_blob_opens_with_its_key_and_label_only()
    {
        var blob = SealCodec.Seal("{\"a\":1}"u8, Key, Label, null);
        Assert.True(EmbedSeal.IsSealed(blob));
        Assert.Equal("{\"a\":1}", Encoding.UTF8.GetString(SealCodec.Open(blob, Key, Label)));

        var tampered = (byte[])blob.Clone();
        // Flipping one bit near the end must make Open throw rather than return changed data.
        tampered[^20] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => SealCodec.Open(tampered, Key, Label));
        // A different label also fails, so the label is part of what the seal checks.
        Assert.ThrowsAny<CryptographicException>(() => SealCodec.Open(blob, Key, "other"u8.ToArray()));
        Assert.Throws<ArgumentException>(() => SealCodec.Open("{\"plain\":true}"u8, Key, Label));
        var future = (byte[])blob.Clone();
        // A 9 in byte 4 gives NotSupportedException, an error distinct from the tampering case
        // above.
        future[4] = 9;
        Assert.Throws<NotSupportedException>(() => SealCodec.Open(future, Key, Label));
    }

    [Fact]
    public void Sealed_settings_open_only_with_the_key_material_they_were_sealed_with()
    {
        var config = ExamServerConfig.Parse("{\"clients\":[{\"id\":\"c1\",\"name\":\"Campus\",\"secret\":\"s\",\"hashCode\":\"h\",\"baseUrl\":\"http://127.0.0.1:5080\",\"certSha256\":\"" + new string('a', 64) + "\"}]}");
        var plain = Encoding.UTF8.GetBytes(config.ToEmbedJson());
        byte[] Secret() => new byte[32];
        byte[] Info() => Enumerable.Repeat((byte)1, 16).ToArray();
        byte[] Salt() => Enumerable.Repeat((byte)2, 16).ToArray();
        var blob = EmbedSeal.Seal(plain, Secret(), Salt(), Info());

        // Seal takes salt before info while Unseal takes info before salt; the later call with the
        // two swapped is rejected.
        var opened = ExamServerConnection.Unseal(blob, true, Secret(), Info(), Salt());
        var connection = ExamServerConnection.Create(opened, opened.SelectClient(null));
        // The base URL gains a trailing slash, and SelectClient(null) yields the only client, c1.
        Assert.Equal(new Uri("http://127.0.0.1:5080/"), connection.BaseUri);
        Assert.Equal("c1", connection.ClientId);

        var rejected = Assert.Throws<InvalidOperationException>(() => ExamServerConnection.Unseal(blob, true, Secret(), Salt(), Info()));
        Assert.Equal(StudentFault.EmbedSealRejected, rejected.Message);
        // With true passed, plain unsealed JSON is refused as missing a seal.
        var unsealed = Assert.Throws<InvalidOperationException>(() => ExamServerConnection.Unseal(plain, true, Secret()));
        Assert.Equal(StudentFault.EmbedSealMissing, unsealed.Message);
    }

    [Theory]
    [InlineData("", PinDefect.Missing)]
    [InlineData("ab cd", PinDefect.Space)]
    [InlineData("AB:CD", PinDefect.Colon)]
    [InlineData("abcd", PinDefect.Length)]
    [InlineData("zz23456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", PinDefect.NotHex)]
    [InlineData("0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef", PinDefect.None)]
    public void Pins_are_classified_by_the_first_rule_they_break(string pin, PinDefect defect)
    {
        Assert.Equal(defect, ServerCertificatePin.Classify(pin));
    }

    [Fact]
    public void A_bad_pin_stops_the_settings_from_being_sealed()
    {
        var config = ExamServerConfig.Parse("{\"clients\":[{\"id\":\"c1\",\"name\":\"Campus\",\"secret\":\"s\",\"hashCode\":\"h\",\"baseUrl\":\"http://127.0.0.1:5080\",\"certSha256\":\"AB:CD\"}]}");
        // A colon in a pin makes ToEmbedJson throw, so such settings never reach sealing.
        var error = Assert.Throws<InvalidOperationException>(() => config.ToEmbedJson());
        Assert.Equal(StudentFault.EmbedPin(PinDefect.Colon), error.Message);
    }
}

public class SessionFileStoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("briraria-store-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task Writes_replace_reads_and_deletes_per_session()
    {
        // The second write replaces the first: one file remains, and it holds 3.
        await SessionFileStore.WriteAsync(root, "s1", "answers.bin", [1, 2], default);
        await SessionFileStore.WriteAsync(root, "s1", "answers.bin", [3], default);
        Assert.Equal(new byte[] { 3 }, await SessionFileStore.ReadAsync(root, "s1", "answers.bin", default));
        Assert.Single(Directory.GetFiles(Path.Combine(root, "s1")));
        // An unknown session reads as null, not as an error.
        Assert.Null(await SessionFileStore.ReadAsync(root, "s2", "answers.bin", default));

        SessionFileStore.Delete(root, "s1", "answers.bin");
        Assert.Null(await SessionFileStore.ReadAsync(root, "s1", "answers.bin", default));
        // The id is trimmed and its slash becomes an underscore.
        Assert.Equal("a_b", SessionFileStore.SanitizeSessionId(" a/b "));

        // ".." becomes "__", so the file stays inside root.
        await SessionFileStore.WriteAsync(root, "..", "answers.bin", [4], default);
        Assert.True(File.Exists(Path.Combine(root, "__", "answers.bin")));
    }

    [Fact]
    public async Task A_file_under_the_blank_session_moves_to_the_session_that_reads_it()
    {
        // Reading as exam-9 finds the blank session's file and moves it, leaving none in the blank
        // session's folder.
        await SessionFileStore.WriteAsync(root, "", "answers.bin", [7], default);
        Assert.Equal(new byte[] { 7 }, await SessionFileStore.ReadAsync(root, "exam-9", "answers.bin", default));
        Assert.True(File.Exists(Path.Combine(root, "exam-9", "answers.bin")));
        Assert.False(File.Exists(Path.Combine(root, SessionFileStore.SanitizeSessionId(""), "answers.bin")));

        // A delete also removes a copy left in a fallback folder.
        await SessionFileStore.WriteAsync(root, "", "other.bin", [8], default);
        SessionFileStore.Delete(root, "exam-9", "other.bin");
        Assert.Null(await SessionFileStore.ReadAsync(root, "exam-9", "other.bin", default));
    }
}

public class PrimaryIpv6Tests
{
    /// <summary>
    /// Every address is also a candidate with all flags false, and the MAC's last byte is the
    /// length of the name.
    /// </summary>
    private static InterfaceSnapshot Adapter(string name, NetworkInterfaceType type, OperationalStatus status, bool gateway, params string[] addresses) =>
        new(name, name, type, status, [0x02, 0, 0, 0, 0, (byte)name.Length], gateway,
            addresses.Select(IPAddress.Parse).ToList(),
            addresses.Select(a => new Ipv6Candidate(IPAddress.Parse(a), false, false, false)).ToList());

    [Fact]
    public void Select_prefers_an_up_physical_adapter_with_a_global_address()
    {
        // Only eth0 qualifies: tun0 is a tunnel, eth1 is down and wlan0 has only a link-local
        // address; a gateway on the first two does not change that.
        var picked = PrimaryIpv6AddressResolver.Select(
        [
            Adapter("tun0", NetworkInterfaceType.Tunnel, OperationalStatus.Up, true, "2001:db8::1"),
            Adapter("eth1", NetworkInterfaceType.Ethernet, OperationalStatus.Down, true, "2001:db8::2"),
            Adapter("wlan0", NetworkInterfaceType.Wireless80211, OperationalStatus.Up, false, "fe80::5"),
            Adapter("eth0", NetworkInterfaceType.Ethernet, OperationalStatus.Up, false, "fe80::1", "2001:db8::3"),
        ], []);
        Assert.Equal("2001:db8::3", picked.Ipv6Address());
        Assert.NotEqual(string.Empty, picked.MacAddress());
    }

    [Fact]
    public void Select_gives_the_default_route_owner_and_empty_results_when_nothing_is_eligible()
    {
        var wifi = Adapter("wlan0", NetworkInterfaceType.Wireless80211, OperationalStatus.Up, false, "2001:db8::9");
        var wired = Adapter("eth0", NetworkInterfaceType.Ethernet, OperationalStatus.Up, false, "2001:db8::3");
        // The second list holds the default-route address, and that makes wlan0 win over the wired
        // eth0.
        Assert.Equal("2001:db8::9", PrimaryIpv6AddressResolver.Select([wired, wifi], [IPAddress.Parse("2001:db8::9")]).Ipv6Address());

        // A list with only loopback gives empty address and MAC strings rather than null.
        var none = PrimaryIpv6AddressResolver.Select([Adapter("lo", NetworkInterfaceType.Loopback, OperationalStatus.Up, false, "::1")], []);
        Assert.Equal(string.Empty, none.Ipv6Address());
        Assert.Equal(string.Empty, none.MacAddress());
    }
}
