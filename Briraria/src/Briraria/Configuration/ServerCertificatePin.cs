using System.Security.Cryptography.X509Certificates;
using Briraria.Host.Contracts;

namespace Briraria.Configuration {
	/// <summary>
	/// Checks a server certificate pin: 64 hexadecimal characters of a SHA-256, with no spaces or colons.
	/// </summary>
	internal static class ServerCertificatePin {
		internal static PinDefect Classify(string pin) {
			if(string.IsNullOrEmpty(pin)) return PinDefect.Missing;
			if(pin.Any(char.IsWhiteSpace)) return PinDefect.Space;
			if(pin.Contains(':')) return PinDefect.Colon;
			if(pin.Length != 64) return PinDefect.Length;
			return pin.All(Uri.IsHexDigit) ? PinDefect.None : PinDefect.NotHex;
		}

		/// <summary>Whether the server's certificate is the one whose SHA-256 the pin names.</summary>
		internal static bool Matches(X509Certificate2? certificate, string pin) =>
			certificate is not null
			&& string.Equals(Security.SecurePrimitives.Sha256(certificate.RawData), pin.Trim(), StringComparison.OrdinalIgnoreCase);
	}

	internal static class EmbeddedText {
		/// <summary>Appended to a base path so that relative requests resolve beneath it.</summary>
		internal static string PathSuffix() => "/";
	}
}
