/*
 * Checks the shared wire contracts by round trips. Keys derived from a seed, a campus id and a
 * normalized MAC seal JSON, single values, response headers and object properties, and only the
 * same key opens them. Handoff blobs pack a key, JSON and a tail, and refuse input that is cut
 * short or lacks its marker. Coded student lines keep their codes through cleaning, while
 * sensitive text is replaced. The remaining classes cover preset flags, a reflection door that
 * builds and calls an object by interface name, and Unicode folding.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Briraria.Host.Contracts;
using Xunit;

namespace Briraria.Tests;

public class WireTests
{
    /// <summary>
    /// Both keys are derived once for the class, so every test seals and opens with the same pair.
    /// Machine is derived from Campus, which gives a second, different key for proving that a wrong
    /// key fails.
    /// </summary>
    private static readonly byte[] Campus = WireKeys.Campus(Encoding.UTF8.GetBytes("seed"), "campus-1");
    /// <summary>
    /// Only the normalized MAC reaches the derivation, so the key depends on the normalized form
    /// and not on the raw string.
    /// </summary>
    private static readonly byte[] Machine = WireKeys.Machine(Campus, WireKeys.NormalizeMac("aa-bb-cc-dd-ee-0f"));

    [Fact]
    public void Json_sealed_with_a_key_opens_only_with_that_key()
    {
        // The JSON mixes a string, an array and a number, so the round trip shows that names and
        // values of each kind come back byte for byte and in order.
        var plain = Encoding.UTF8.GetBytes("{\"name\":\"Ann\",\"list\":[\"x\",1],\"n\":2}");
        var sealedJson = WireJson.Hide(plain, Machine);
        // The string value must not appear in the sealed bytes, so values are not carried as
        // readable text.
        Assert.DoesNotContain("Ann", Encoding.UTF8.GetString(sealedJson));
        Assert.Equal("{\"name\":\"Ann\",\"list\":[\"x\",1],\"n\":2}", Encoding.UTF8.GetString(WireJson.Show(sealedJson, Machine)));
        // A wrong key opens no name, so every property is dropped.
        Assert.Equal("{}", Encoding.UTF8.GetString(WireJson.Show(sealedJson, Campus)));
    }

    [Fact]
    public void Tampered_or_foreign_tokens_do_not_open()
    {
        // Swaps the second-to-last character between A and B, which keeps the token's length and
        // alphabet but changes one encoded byte. Open must then return null instead of throwing.
        var token = WireName.SealValue(Machine, "secret");
        var bytes = token.ToCharArray();
        bytes[^2] = bytes[^2] == 'A' ? 'B' : 'A';
        Assert.Null(WireName.Open(Machine, new string(bytes)));
        // The untouched token is still refused under Campus, because it was sealed with Machine.
        Assert.Null(WireName.Open(Campus, token));
        // Twelve bare hex digits become upper-case pairs joined by colons. An address that mixes
        // separators gives the empty string.
        Assert.Equal("AA:BB:CC:DD:EE:0F", WireKeys.NormalizeMac("aabbccddee0f"));
        Assert.Equal(string.Empty, WireKeys.NormalizeMac("aa:bb-cc:dd:ee:ff"));
    }

    [Fact]
    public void Headers_and_objects_carry_sealed_fields()
    {
        using var response = new HttpResponseMessage { Content = new StringContent("") };
        // Set stores the value under the key and field number 7. Read gives it back only with the
        // same pair, and the Campus key gets null.
        WireHeaders.Set(response.Headers, Machine, 7, "session-9");
        Assert.Equal("session-9", WireHeaders.Read(response, Machine, 7));
        Assert.Null(WireHeaders.Read(response, Campus, 7));

        using var stream = new MemoryStream();
        // The writer is disposed in its own block so that its buffered output is flushed into the
        // stream before ToArray reads it.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // Writes one property whose name and value are sealed under field 3. Has, ReadString
            // and ReadFaultCode must all find it with that key and number.
            WireObject.String(writer, Machine, 3, "EXAM_NOT_FOUND");
            writer.WriteEndObject();
        }
        var json = Encoding.UTF8.GetString(stream.ToArray());
        using var doc = JsonDocument.Parse(json);
        Assert.True(WireObject.Has(doc.RootElement, Machine, 3));
        Assert.Equal("EXAM_NOT_FOUND", WireObject.ReadString(doc.RootElement, Machine, 3));
        // ReadFaultCode works on raw text. A sealed field gives its value, a plain code property
        // is used with its spaces trimmed, and text that is not JSON gives the empty string.
        Assert.Equal("EXAM_NOT_FOUND", WireObject.ReadFaultCode(json, Machine, 3));
        Assert.Equal("PLAIN", WireObject.ReadFaultCode("{\"code\":\" PLAIN \"}", Machine, 3));
        Assert.Equal(string.Empty, WireObject.ReadFaultCode("not json", Machine, 3));
    }
}

public class HandoffTests
{
    [Fact]
    public void Handoff_packs_and_opens_key_json_and_tail()
    {
        // The key must be exactly KeyLength bytes long. The next test shows that a three-byte key
        // makes Pack throw ArgumentException.
        var key = RandomNumberGenerator.GetBytes(HandoffWire.KeyLength);
        var blob = HandoffWire.Pack(key, "{\"a\":1}"u8, new byte[] { 9, 8 });
        // TryOpen splits the blob back into its three parts, so the key, the JSON and the tail
        // must each match what was packed.
        Assert.True(HandoffWire.TryOpen(blob, out var k, out var json, out var tail));
        Assert.Equal(key, k);
        Assert.Equal("{\"a\":1}", Encoding.UTF8.GetString(json));
        Assert.Equal(new byte[] { 9, 8 }, tail);
    }

    [Fact]
    public void Handoff_without_magic_or_with_a_bad_length_is_refused()
    {
        var key = new byte[HandoffWire.KeyLength];
        // A key-length prefix followed directly by JSON, with no marker in front.
        // HandoffWire.TryOpen refuses it.
        var plain = key.Concat("{\"a\":1}"u8.ToArray()).ToArray();
        Assert.False(HandoffWire.TryOpen(plain, out _, out _, out _));
        // Without the wire key, the plain form still opens as JSON.
        Assert.True(HandoffBytes.TryOpen("{}"u8, out var json, out _));
        Assert.Equal("{}", Encoding.UTF8.GetString(json));

        // Packed with an empty tail, then cut by one byte and cut to six bytes. Both truncations
        // must fail and must not open a partial body.
        var packed = HandoffBytes.Pack("{\"a\":1}"u8, ReadOnlySpan<byte>.Empty);
        Assert.False(HandoffBytes.TryOpen(packed.AsSpan(0, packed.Length - 1), out _, out _));
        Assert.False(HandoffBytes.TryOpen(packed.AsSpan(0, 6), out _, out _));
        Assert.Throws<ArgumentException>(() => HandoffWire.Pack(new byte[3], "{}"u8, default));
    }
}

public class StudentLineTests
{
    [Fact]
    public void Coded_lines_read_back_their_code_and_survive_cleaning()
    {
        // A predefined line carries its code, and Clean leaves that coded line unchanged.
        var line = StudentFault.OsIntegrityCertMismatch;
        Assert.Equal("BRIRARIA-C018", StudentNotice.CodeIn(line));
        Assert.Equal(line, PublicMessage.Clean(line));
        // CodeIn also reads the code from a line that ServerNotice builds, while Read gives null
        // for a code it does not know.
        Assert.Equal("EXAM_NOT_FOUND", StudentNotice.CodeIn(ServerNotice.Line("EXAM_NOT_FOUND", "x")));
        Assert.Null(ServerNotice.Read("NOT_A_CODE"));
        // LoginWithoutCode folds the status into the code, so 418 yields C2000418. The text also
        // names the status.
        Assert.Equal("BRIRARIA-C2000418", StudentNotice.CodeIn(BrirariaFaultIndex.LoginWithoutCode(418)));
        Assert.Contains("HTTP 418", BrirariaFaultIndex.LoginWithoutCode(418));
        // Even with a null argument, OsRejected gives a coded line, C248.
        Assert.Equal("BRIRARIA-C248", StudentNotice.CodeIn(BrirariaFaultIndex.OsRejected(null)));
    }

    [Fact]
    public void Sensitive_messages_are_replaced_and_uncoded_ones_fall_back()
    {
        // This text holds a server address, so Clean replaces it with the generic connect text and
        // keeps the same code, C253.
        var leaky = StudentNotice.Line("BRIRARIA-C253", "Failed to reach https://10.1.2.3:8443/login");
        Assert.Equal(StudentNotice.Line("BRIRARIA-C253", StudentFault.Connect), PublicMessage.Clean(leaky));
        // Uncoded text is replaced entirely by the scrubbed connect line, and blank text becomes
        // empty.
        Assert.Equal(StudentFault.ScrubbedConnect, PublicMessage.Clean("secret leaked"));
        Assert.Equal(string.Empty, PublicMessage.Clean("   "));

        // Prefer keeps the given text only when it carries a code. A raw runtime message falls
        // back to the supplied default.
        Assert.Equal(StudentFault.SignInUnexpected, StudentNotice.Prefer("Object reference not set", StudentFault.SignInUnexpected));
        Assert.Equal(BrirariaFaultIndex.ConnectOther, StudentNotice.Prefer(BrirariaFaultIndex.ConnectOther, StudentFault.SignInUnexpected));
        Assert.Null(StudentNotice.CodeIn("Value cannot be null. (Parameter 'x')"));
    }
}

public class PresetTests
{
    [Fact]
    public void Presets_include_their_bits_and_shield_only_adds()
    {
        // Strict must equal this exact flag value, so adding a control to Strict or removing one
        // changes this number.
        Assert.Equal(0x74FF, (int)ExamSessionPreset.Strict);
        // Includes answers for the whole combination. FullScreen with OsIntegrity passes, while
        // DeniedVpn alone, or CertSha256 added to FullScreen, gives false.
        Assert.True(ExamSessionPreset.Includes(ExamSessionControl.FullScreen | ExamSessionControl.OsIntegrity));
        Assert.False(ExamSessionPreset.Includes(ExamSessionControl.DeniedVpn));
        Assert.False(ExamSessionPreset.Includes(ExamSessionControl.FullScreen | ExamSessionControl.CertSha256));
        // Shield ORs ShieldMask into the given controls and adds nothing else. The mask itself
        // does not hold OsIntegrity.
        var shielded = ExamSessionPreset.Shield(ExamSessionControl.CheckClock);
        Assert.Equal(ExamSessionPreset.ShieldMask | ExamSessionControl.CheckClock, shielded);
        Assert.False(shielded.HasFlag(ExamSessionControl.OsIntegrity));
    }
}

/// <summary>
/// Contract that the door test reaches only by its name.
/// </summary>
public interface IDoorContract
{
    string Name(string suffix);
}

/// <summary>
/// The implementation is private, so CryptoDoor can reach it only through Make and the interface.
/// </summary>
public static class DoorMaker
{
    public static IDoorContract Make() => new Door();

    private sealed class Door : IDoorContract
    {
        /// <summary>
        /// The suffix "boom" throws InvalidDataException, which lets the test see which exception
        /// Invoke lets through.
        /// </summary>
        public string Name(string suffix) => suffix == "boom" ? throw new InvalidDataException("inner") : "door" + suffix;
    }
}

public class CryptoDoorTests
{
    [Fact]
    public void Door_finds_the_maker_and_invokes_by_interface_name()
    {
        // The last argument is the message used when lookup fails. For an unknown interface,
        // Create throws InvalidOperationException with exactly that message.
        var instance = CryptoDoor.Create(typeof(DoorMaker).Assembly, nameof(IDoorContract), "missing");
        var method = CryptoDoor.Method(instance, nameof(IDoorContract), "Name", "missing");
        Assert.Equal("door-1", CryptoDoor.Invoke(method, instance, "-1"));
        // The maker's own exception surfaces, not the reflection wrapper.
        Assert.Throws<InvalidDataException>(() => CryptoDoor.Invoke(method, instance, "boom"));
        var missing = Assert.Throws<InvalidOperationException>(() => CryptoDoor.Create(typeof(DoorMaker).Assembly, "INoSuch", "missing"));
        Assert.Equal("missing", missing.Message);
    }
}

public class UnicodeTextTests
{
    [Fact]
    public void Fold_maps_fullwidth_drops_invisible_and_trims()
    {
        // The outer ideographic spaces are trimmed and the zero-width joiner is dropped. The
        // fullwidth letters and digit map to ASCII, and the inner ideographic space becomes one
        // plain space.
        Assert.Equal("AB 1", UnicodeText.Fold("\u3000ＡＢ\u200D　１\u3000", trim: true));
        // A combining accent is composed into its normalized form and is not dropped as invisible.
        Assert.Equal("e\u0301".Normalize(), UnicodeText.Fold("e\u0301", trim: false));
        // Null input gives the empty string instead of throwing.
        Assert.Equal(string.Empty, UnicodeText.Fold(null!, trim: true));
    }
}
