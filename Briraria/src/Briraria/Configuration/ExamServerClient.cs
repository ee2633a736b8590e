/*
 * Holds one exam server's connection data as mutable properties bound to JSON names, so
 * System.Text.Json can read and write it; the server hash is stored under the key hashCode.
 */
using System.Text.Json.Serialization;

namespace Briraria.Configuration {
	/// <summary>
	/// 출제 서버 한 대의 연결 자료.
	/// </summary>
	public sealed class ExamServerClient {
		string secret = string.Empty;
		string serverHash = string.Empty;
		/// <summary>
		/// Starts null, unlike the other fields, so callers fall back with ?? or blank checks.
		/// </summary>
		string baseUrl = null!;
		string certSha256 = string.Empty;

		[JsonPropertyName("id")]
		public string Id { get => id; set => id = value; }
		string id = string.Empty;

		[JsonPropertyName("name")]
		public string Name { get => name; set => name = value; }
		string name = string.Empty;

		[JsonPropertyName("secret")]
		public string Secret { get => secret; set => secret = value; }

		[JsonPropertyName("hashCode")]
		public string ServerHash { get => serverHash; set => serverHash = value; }

		[JsonPropertyName("baseUrl")]
		public string BaseUrl { get => baseUrl; set => baseUrl = value; }

		[JsonPropertyName("certSha256")]
		public string CertSha256 { get => certSha256; set => certSha256 = value; }
	}
}
