/*
 * Parses exam server settings from JSON, merges a base with an overlay, and picks server entries.
 * GetClients turns either accepted shape, a clients list or one top-level baseUrl/id/secret
 * account, into one list that SelectClient and ToEmbedJson read. ToEmbedJson validates each entry
 * that has a usable secret and writes a clients-only JSON body.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Briraria.Host.Contracts;

namespace Briraria.Configuration {
	/// <summary>
	/// 출제 서버 주소와 계정을 담는 설정(<c>exam-server.json</c> 모양).
	/// </summary>
	public sealed class ExamServerConfig {
		/// <summary>
		/// Camel-case names, case-insensitive matching, skipped comments and trailing commas let
		/// hand-edited JSON parse; the same options are used when serializing.
		/// </summary>
		static readonly JsonSerializerOptions JsonOptions = new() {
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			PropertyNameCaseInsensitive = true,
			ReadCommentHandling = JsonCommentHandling.Skip,
			AllowTrailingCommas = true
		};

		string baseUrl = null!;
		string id = null!;
		string secret = null!;
		List<ExamServerClient> clients = null!;

		[JsonPropertyName("baseUrl")]
		public string BaseUrl { get => baseUrl; set => baseUrl = value; }

		[JsonPropertyName("id")]
		public string Id { get => id; set => id = value; }

		[JsonPropertyName("secret")]
		public string Secret { get => secret; set => secret = value; }

		/// <summary>대학별 출제 서버 목록</summary>
		[JsonPropertyName("clients")]
		public List<ExamServerClient> Clients {
			get => clients;
			set => clients = value;
		}

		/// <summary>
		/// id가 있는 출제 서버들. 없으면 baseUrl·id·secret 단일 계정, 그것도 없으면 빈 목록.
		/// </summary>
		public IReadOnlyList<ExamServerClient> GetClients() {
			if(Clients is { Count: > 0 }) {
				// Entries with a blank id are dropped, so three clients, one with id "  ", yield
				// two; if every entry is dropped, the top-level account is tried next.
				var withId = Clients.Where(client => !string.IsNullOrWhiteSpace(client.Id)).ToArray();
				if(withId.Length > 0) return withId;
			}
			if(!string.IsNullOrWhiteSpace(Id)) {
				// The single account has no name, hash or pin, and a null Secret becomes empty.
				return [new ExamServerClient {
					Id = Id,
					Secret = Secret ?? string.Empty,
					BaseUrl = BaseUrl
				}];
			}
			return Array.Empty<ExamServerClient>();
		}

		/// <summary>
		/// id로 출제 서버를 고른다. id가 비면 첫 출제 서버, 맞는 것이 없으면 예외.
		/// </summary>
		public ExamServerClient SelectClient(string? idOverride) {
			var clients = GetClients();
			if(clients.Count == 0) throw new InvalidOperationException(StudentFault.NoCampusClient);
			if(!string.IsNullOrWhiteSpace(idOverride)) {
				// Matching trims the override and ignores case, so " Seoul " selects id "seoul";
				// no match throws rather than falling back to the first entry.
				return clients.FirstOrDefault(client => client.Id.Equals(idOverride.Trim(), StringComparison.OrdinalIgnoreCase))
					?? throw new InvalidOperationException(StudentFault.CampusClientMissing);
			}
			return clients[0];
		}

		public static ExamServerConfig Parse(string json) =>
			JsonSerializer.Deserialize<ExamServerConfig>(json, JsonOptions)
				?? throw new InvalidOperationException(StudentFault.ConfigEmpty);

		public static ExamServerConfig Parse(ReadOnlySpan<byte> utf8Json) =>
			JsonSerializer.Deserialize<ExamServerConfig>(utf8Json, JsonOptions)
				?? throw new InvalidOperationException(StudentFault.ConfigEmpty);

		/// <summary>
		/// 덮어쓰기 설정의 비어 있지 않은 값이 기본 설정의 값을 대신한다.
		/// </summary>
		public static ExamServerConfig Merge(ExamServerConfig baseConfig, ExamServerConfig overlay) {
			var merged = new ExamServerConfig {
				BaseUrl = PickNonBlank(overlay.BaseUrl, baseConfig.BaseUrl),
				Id = PickNonBlank(overlay.Id, baseConfig.Id),
				Secret = PickNonBlank(overlay.Secret, baseConfig.Secret)
			};
			// A non-empty overlay list replaces the base list whole, with no per-entry merge, and
			// the merged config shares that list instance.
			merged.Clients = overlay.Clients is { Count: > 0 } ? overlay.Clients : baseConfig.Clients;
			return merged;
		}

		public string ToEmbedJson(bool validatePins = true) =>
			ToEmbedJson(GetClients(), validatePins);

		public string ToEmbedJson(ExamServerClient client, bool validatePins = true) =>
			ToEmbedJson([client], validatePins);

		/// <summary>
		/// 비밀값이 채워진 출제 서버들로 임베드 설정 본문을 만든다.
		/// </summary>
		public string ToEmbedJson(IEnumerable<ExamServerClient> clients, bool validatePins = true) {
			// Clients with a blank secret, or a secret starting with '<', are skipped silently,
			// while a kept client missing its name, hash or a valid pin throws; these exceptions
			// surface when ToList runs the query.
			var entries = clients.Where(client => !string.IsNullOrWhiteSpace(client.Secret) && !client.Secret.StartsWith('<')).Select(client => {
				// The client address wins unless it is blank; the throw fires only when this
				// config's BaseUrl is also null.
				var address = PickNonBlank(client.BaseUrl, BaseUrl) ?? throw new InvalidOperationException(StudentFault.EmbedAddressMissing);
				if(string.IsNullOrWhiteSpace(client.Name)) throw new InvalidOperationException(StudentFault.EmbedNameMissing);
				var hash = client.ServerHash?.Trim() ?? string.Empty;
				if(string.IsNullOrWhiteSpace(hash) || hash.StartsWith('<')) throw new InvalidOperationException(StudentFault.EmbedHashMissing);
				var pin = client.CertSha256?.Trim() ?? string.Empty;
				// With validatePins false, the trimmed pin is written unchecked, even if it is
				// empty.
				if(validatePins) {
					var defect = ServerCertificatePin.Classify(pin);
					if(defect != PinDefect.None) throw new InvalidOperationException(StudentFault.EmbedPin(defect));
				}
				return new ExamServerClient {
					Id = client.Id,
					Name = client.Name.Trim(),
					Secret = client.Secret,
					ServerHash = hash,
					BaseUrl = address,
					CertSha256 = pin
				};
			}).ToList();
			if(entries.Count == 0) throw new InvalidOperationException(StudentFault.EmbedNone);
			// Only Clients is set, so the top-level baseUrl, id and secret are serialized as null.
			return JsonSerializer.Serialize(new ExamServerConfig { Clients = entries }, JsonOptions);
		}

		static string PickNonBlank(string? value, string fallback) =>
			string.IsNullOrWhiteSpace(value) ? fallback : value;
	}
}
