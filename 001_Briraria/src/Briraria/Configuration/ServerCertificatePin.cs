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
	}

	internal static class EmbeddedText {
		/// <summary>Appended to a base path so that relative requests resolve beneath it.</summary>
		internal static string PathSuffix() => "/";
	}
}
