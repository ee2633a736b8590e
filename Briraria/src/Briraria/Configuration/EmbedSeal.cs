/*
 * Seals and opens bytes with a 32-byte key that HKDF-SHA256 derives on each call from the secret,
 * salt and info. Both directions pass the UTF-8 bytes of Label to SealCodec, so Open succeeds only
 * with the same secret, salt, info and label that Seal used.
 */
using System.Security.Cryptography;
using Briraria.Sealing;

namespace Briraria.Configuration {
	/// <summary>
	/// 임베드 씰(<c>briraria.embed</c>)을 HKDF로 파생한 키로 봉하고 연다.
	/// </summary>
	internal static class EmbedSeal {
		internal const string Label = "briraria.embed";

		/// <summary>
		/// Checks only that a SealCodec header parses; it does not check the key or verify the
		/// contents.
		/// </summary>
		internal static bool IsSealed(ReadOnlySpan<byte> data) =>
			SealCodec.TryReadHeader(data, out _, out _);

		internal static byte[] Seal(ReadOnlySpan<byte> plain, ReadOnlySpan<byte> secret, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info) {
			byte[] key = DeriveKey(secret, salt, info);
			// The derived key is wiped in finally, even when the codec throws.
			try {
				return SealCodec.Seal(plain, key, System.Text.Encoding.UTF8.GetBytes(Label), null);
			} finally {
				Security.SecurePrimitives.Clear(key);
			}
		}

		internal static byte[] Open(ReadOnlySpan<byte> sealedData, ReadOnlySpan<byte> secret, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info) {
			byte[] key = DeriveKey(secret, salt, info);
			try {
				return SealCodec.Open(sealedData, key, System.Text.Encoding.UTF8.GetBytes(Label));
			} finally {
				Security.SecurePrimitives.Clear(key);
			}
		}

		private static byte[] DeriveKey(ReadOnlySpan<byte> secret, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info) {
			byte[] key = new byte[32];
			HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, key, salt, info);
			return key;
		}
	}
}
