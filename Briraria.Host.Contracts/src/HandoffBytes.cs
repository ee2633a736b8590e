using System;
using System.Buffers.Binary;

namespace Briraria.Host.Contracts
{
    /// <summary>
    /// The wire form of a handoff. Both directions pack and unpack through here so the form is written once.
    /// </summary>
    public static class HandoffBytes
    {
        /// <summary>
        /// All four bytes must match, 0x01 included. HandoffBytes.TryOpen reads any other prefix as
        /// the plain form.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'E', (byte)'O', (byte)'S', 0x01 };

        /// <summary>
        /// <c>magic | int32-le JSON length | JSON | tail</c>.
        /// </summary>
        public static byte[] Pack(ReadOnlySpan<byte> json, ReadOnlySpan<byte> tail)
        {
            // A 10-byte JSON and a 3-byte tail give 4 + 4 + 10 + 3 = 21 bytes.
            var data = new byte[Magic.Length + 4 + json.Length + tail.Length];
            Magic.CopyTo(data, 0);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(Magic.Length), json.Length);
            json.CopyTo(data.AsSpan(Magic.Length + 4));
            tail.CopyTo(data.AsSpan(Magic.Length + 4 + json.Length));
            return data;
        }

        /// <summary>
        /// Either form: without a magic the whole blob is the JSON and there is no tail; with one the
        /// structure must be exact.
        /// </summary>
        public static bool TryOpen(ReadOnlySpan<byte> blob, out byte[] json, out byte[] tail)
        {
            json = System.Array.Empty<byte>();
            tail = System.Array.Empty<byte>();
            // A blob without the magic opens as plain JSON, even an empty one, and the call always
            // succeeds.
            if (blob.Length < Magic.Length || !blob.StartsWith(Magic))
            {
                json = blob.ToArray();
                return true;
            }
            // The magic is present but the length field is cut short.
            if (blob.Length < Magic.Length + 4) return false;
            var length = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(Magic.Length));
            var start = Magic.Length + 4;
            // The uint cast turns a negative length into a huge value, so one comparison rejects
            // both negative and overlong lengths. A length below 2 is also refused.
            if (length < 2 || (uint)length > (uint)(blob.Length - start)) return false;
            json = blob.Slice(start, length).ToArray();
            // The tail is whatever follows the JSON and may be empty.
            tail = blob.Slice(start + length).ToArray();
            return true;
        }
    }

    /// <summary>
    /// The handoff inside the host: a key of <see cref="KeyLength"/> bytes followed by the magic form of
    /// <see cref="HandoffBytes"/>.
    /// </summary>
    public static class HandoffWire
    {
        public const int KeyLength = 32;

        /// <summary>
        /// The key must be exactly <see cref="KeyLength"/> bytes.
        /// </summary>
        public static byte[] Pack(ReadOnlySpan<byte> key, ReadOnlySpan<byte> json, ReadOnlySpan<byte> tail)
        {
            // Unlike TryOpen here, this throws instead of returning false.
            if (key.Length != KeyLength)
                throw new ArgumentException("Khóa giao nội bộ phải đúng 32 byte.", nameof(key));
            var handoff = HandoffBytes.Pack(json, tail);
            var blob = new byte[KeyLength + handoff.Length];
            key.CopyTo(blob);
            handoff.CopyTo(blob.AsSpan(KeyLength));
            return blob;
        }

        /// <summary>
        /// One structure in, three things out, with the magic required: a blob without one is damage
        /// rather than a form.
        /// </summary>
        public static bool TryOpen(ReadOnlySpan<byte> blob, out byte[] key, out byte[] json, out byte[] tail)
        {
            key = Array.Empty<byte>();
            json = Array.Empty<byte>();
            tail = Array.Empty<byte>();
            // The magic is checked here so that HandoffBytes' plain-form fallback can never open a
            // damaged blob. The key length plus 4 bytes is needed before the prefix can be read.
            if (blob.Length < KeyLength + 4
                || blob[KeyLength] != (byte)'E')
                return false;
            if (blob[KeyLength + 1] != (byte)'O'
                || blob[KeyLength + 2] != (byte)'S'
                || blob[KeyLength + 3] != 0x01
                || !HandoffBytes.TryOpen(blob.Slice(KeyLength), out json, out tail))
            {
                // Resets the outputs so that every failure leaves all three empty.
                json = Array.Empty<byte>();
                tail = Array.Empty<byte>();
                return false;
            }
            // The key is copied only once everything else has opened.
            key = blob.Slice(0, KeyLength).ToArray();
            return true;
        }
    }
}
