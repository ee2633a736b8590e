/*
 * Resolves the connection settings for one exam server. Load reads the config and caches it.
 * LoadEmbedded reads the resource named by EmbedSeal.Label and opens it through Unseal, using key
 * material from EmbeddedKeyMaterial. Resolve picks a client and passes it to Create, which
 * validates and normalizes the address. Because EmbeddedOnly is true, these paths never consult
 * environment variables, the plain config file or the development overlay.
 */
using System.Reflection;
using System.Text;
using Briraria.Host.Contracts;
using Briraria.Sealing;

namespace Briraria.Configuration {
	/// <summary>
	/// 고른 출제 서버에 대한 연결 정보. 설정은 임베드 씰 리소스에서 읽고, 임베드 전용이 아닐 때는 같은 폴더의 설정 파일과 개발용 덮어쓰기 파일도 읽는다.
	/// </summary>
	public sealed class ExamServerConnection {
		/// <summary>평문 설정 파일 이름</summary>
		public const string ConfigFileName = "exam-server.json";

		/// <summary>개발용 로컬 덮어쓰기 파일</summary>
		public const string DevelopmentConfigFileName = "exam-server.Development.json";

		/// <summary>
		/// Guards cached, so the embedded config is unsealed at most once per process; later Load
		/// calls return the same mutable instance.
		/// </summary>
		static readonly object CacheLock = new();
		static ExamServerConfig? cached;

		public required Uri BaseUri { get; init; }

		public string ClientId { get; init; } = string.Empty;

		public string ClientSecret { get; init; } = string.Empty;

		public string ServerHash { get; init; } = string.Empty;

		public string CertSha256 { get; init; } = string.Empty;

		public string CampusName { get; init; } = string.Empty;

		/// <summary>임베드 씰만 쓰고 환경 변수와 덮어쓰기를 무시하는지</summary>
		public static bool EmbeddedOnly => true;

		public static ExamServerConnection Resolve(string? urlOverride = null) {
			var current = Load();
			// With no id override, SelectClient returns the first client that has an id.
			var id = EmbeddedOnly
					? null
					: Environment.GetEnvironmentVariable("OVERRIDE_ID");
			return Create(
					current,
					current.SelectClient(id),
					EmbeddedOnly
							? null
							: urlOverride);
		}

		public static ExamServerConnection Create(ExamServerConfig current, ExamServerClient client, string? urlOverride = null) {
			// A null client BaseUrl falls back to the config's BaseUrl; an empty string does not.
			var address = EmbeddedOnly
					? client.BaseUrl ?? current.BaseUrl
					: urlOverride ?? Environment.GetEnvironmentVariable("OVERRIDE_BASEURL") ?? client.BaseUrl ?? current.BaseUrl;
			Uri? uri = null;
			if(!string.IsNullOrWhiteSpace(address))
				Uri.TryCreate(
						address.Trim(),
						UriKind.Absolute,
						out uri);
			// Anything that is not an absolute http or https URI, including a blank or null
			// address, throws here.
			if(uri is not {Scheme: "http" or "https",}) throw new InvalidOperationException(StudentFault.ServerAddressUnusable);
			uri = NormalizeBaseUri(uri);
			string hash;
			if(EmbeddedOnly) {
				hash = client.ServerHash ?? string.Empty;
			} else {
				var fromEnvironment = Environment.GetEnvironmentVariable("OVERRIDE_CERT_SHA256");
				hash = !string.IsNullOrWhiteSpace(fromEnvironment)
						? fromEnvironment
						: client.ServerHash ?? string.Empty;
			}
			return new ExamServerConnection {
				BaseUri = uri,
				ClientId = client.Id,
				ClientSecret = client.Secret,
				ServerHash = hash,
				CertSha256 = client.CertSha256 ?? string.Empty,
				CampusName = client.Name?.Trim() ?? string.Empty,
			};
		}

		/// <summary>출제 서버 설정. 임베드 전용이면 씰을 한 번 풀어 보관하고, 아니면 설정 파일과 개발용 덮어쓰기 파일을 합친다.</summary>
		public static ExamServerConfig Load() {
			if(EmbeddedOnly) {
				// LoadEmbedded runs only while cached is null; if it throws, cached stays null, so
				// the next call tries again.
				lock(CacheLock) return cached ??= LoadEmbedded() ?? throw new InvalidOperationException(StudentFault.EmbedNone);
			}
			// Precedence is the embedded resource, then the config file beside the executable,
			// then an empty config; the development file, if present, is merged over the result.
			var baseConfig = LoadEmbedded()
						?? LoadFile(Path.Combine(
							AppContext.BaseDirectory,
							ConfigFileName))
						?? new ExamServerConfig();
			var local = Path.Combine(
				AppContext.BaseDirectory,
				DevelopmentConfigFileName);
			if(!File.Exists(local))
				return baseConfig;
			var json = File.ReadAllText(local, Encoding.UTF8);
			var overlay = ExamServerConfig.Parse(json);
			return ExamServerConfig.Merge(baseConfig, overlay);
		}

		static ExamServerConfig? LoadEmbedded() {
			var type = typeof(ExamServerConnection);
			var asm = type.Assembly;
			var sealBytes = ReadResource(
					asm,
					EmbedSeal.Label);
			if(sealBytes != null) {
				// EmbeddedKeyMaterial.FillKeys writes these buffers; all are wiped afterwards along with the
				// sealed bytes.
				var key = new byte[32];
				var info = new byte[16];
				var salt = new byte[16];
				try {
					Security.EmbeddedKeyMaterial.FillKeys(key, info, salt);
					// sealRequired is true, so an unsealed resource is rejected rather than parsed
					// as plain JSON.
					return Unseal(sealBytes, true, key, info, salt);
				} finally {
					Security.SecurePrimitives.Clear(key);
					Security.SecurePrimitives.Clear(info);
					Security.SecurePrimitives.Clear(salt);
					Security.SecurePrimitives.Clear(sealBytes);
				}
			}
			if(EmbeddedOnly) throw new InvalidOperationException(StudentFault.EmbedSealMissing);
			using var stream = asm.GetManifestResourceStream(ConfigFileName);
			if(stream != null)
				return Read(stream);
			// Falls back to any resource whose name ends with the file name, returning the first
			// one that yields at least one client.
			foreach(var name in asm.GetManifestResourceNames()) {
				if(!name.EndsWith(
					ConfigFileName,
					StringComparison.OrdinalIgnoreCase)) continue;
				using var resource = asm.GetManifestResourceStream(name);
				if(resource == null) continue;
				var set = Read(resource);
				if(set.GetClients().Count > 0) return set;
			}
			return null;
		}

		/// <summary>
		/// 씰이면 풀어서, 씰이 아니면(씰이 필요하지 않을 때만) 그대로 설정으로 읽는다. 키 재료는 끝에 지운다.
		/// </summary>
		internal static ExamServerConfig Unseal(byte[] bytes, bool sealRequired, byte[]? key, byte[]? info = null, byte[]? salt = null) {
			try {
				if(EmbedSeal.IsSealed(bytes)) {
					byte[] plain;
					try {
						plain = EmbedSeal.Open(bytes, key ?? [], salt ?? [], info ?? []);
					} catch(Exception x) when(x is System.Security.Cryptography.CryptographicException or NotSupportedException or ArgumentException) {
						throw new InvalidOperationException(StudentFault.EmbedSealRejected);
					}
					try {
						return ExamServerConfig.Parse(plain.AsSpan());
					} finally {
						// The decrypted JSON is wiped once parsing finishes or fails.
						Security.SecurePrimitives.Clear(plain);
					}
				}
				if(sealRequired) throw new InvalidOperationException(StudentFault.EmbedSealMissing);
				return ExamServerConfig.Parse(bytes.AsSpan());
			} finally {
				// Unseal wipes the caller's key, info and salt arrays, so they cannot be reused
				// after the call.
				Security.SecurePrimitives.Clear(key);
				Security.SecurePrimitives.Clear(info);
				Security.SecurePrimitives.Clear(salt);
			}
		}

		static byte[] ReadResource(
			Assembly asm,
			string name) {
			using var stream = asm.GetManifestResourceStream(name);
			// Returns null when the resource is absent; LoadEmbedded tests for that.
			if(stream == null) return null!;
			var ms = new MemoryStream();
			try {
				stream.CopyTo(ms);
				return ms.ToArray();
			} finally {
				ms.Dispose();
			}
		}

		static ExamServerConfig? LoadFile(string path) {
			if(!File.Exists(path)) return null;
			return ExamServerConfig.Parse(File.ReadAllText(path, Encoding.UTF8));
		}

		static ExamServerConfig Read(Stream stream) {
			using var reader = new StreamReader(stream, Encoding.UTF8);
			return ExamServerConfig.Parse(reader.ReadToEnd());
		}

		internal static Uri NormalizeBaseUri(Uri uri) {
			if(uri.AbsolutePath.EndsWith('/'))
				return uri;
			var left = uri.GetLeftPart(UriPartial.Authority);
			var path = uri.AbsolutePath + EmbeddedText.PathSuffix();
			var query = uri.Query;
			return new Uri(left + path + query);
		}
	}
}
