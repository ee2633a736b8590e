// Stand-in for the exam server, listening on the address of the first client in the shell's
// exam-server.json (127.0.0.1). It serves the stand-in modules' built bytes:
//   GET  exam-login?clientId=&signature=   the sign-in module, with a sealed client token header
//   GET  exam-client (Bearer token)          the exam module
//   POST os-integrity (Bearer token)         compares the report with --os-reference
// Errors come back as a JSON body {"code", "msg"} with one of the server codes the shell knows.
// Usage: dotnet run --project stubs/exam-server [-- --config FILE] [--os-reference FILE]
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Briraria.Host.Contracts;
using Briraria.Security;

var configPath = Option("--config") ?? FindUp(Path.Combine("Briraria", "exam-server.json"));
var referencePath = Option("--os-reference");
using var config = JsonDocument.Parse(File.ReadAllText(configPath));
var clients = config.RootElement.GetProperty("clients").EnumerateArray()
    .ToDictionary(c => c.GetProperty("id").GetString()!, c => (Secret: c.GetProperty("secret").GetString()!, BaseUrl: c.GetProperty("baseUrl").GetString()!));
var prefix = new Uri(clients.Values.First().BaseUrl);
if (!IPAddress.IsLoopback(IPAddress.Parse(prefix.Host))) throw new InvalidOperationException("The stand-in server listens on loopback only.");
var tokens = new ConcurrentDictionary<string, string>();

using var listener = new HttpListener();
listener.Prefixes.Add(prefix.GetLeftPart(UriPartial.Authority) + "/");
listener.Start();
Console.WriteLine($"stand-in exam server on {prefix.GetLeftPart(UriPartial.Authority)}/");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

void Handle(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    try
    {
        var path = request.Url!.AbsolutePath.TrimStart('/');
        Console.WriteLine($"{request.HttpMethod} {path}");
        switch (path)
        {
            case "exam-login" when request.HttpMethod == "GET":
                ExamLogin(request, response);
                break;
            case "exam-client" when request.HttpMethod == "GET":
                if (!Authorized(request)) { Error(response, 401, "INVALID_LOGIN_TOKEN"); break; }
                Module(response, "ExamClient.dll", "EXAM_CLIENT_PACKAGE_MISSING");
                break;
            case "os-integrity" when request.HttpMethod == "POST":
                if (!Authorized(request)) { Error(response, 401, "CLIENT_TOKEN_REJECTED"); break; }
                OsIntegrity(request, response);
                break;
            default:
                Error(response, 404, "EXAM_NOT_FOUND");
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex);
        Error(response, 500, "EXAM_PACKAGE_UNREADABLE");
    }
    finally
    {
        response.Close();
    }
}

void ExamLogin(HttpListenerRequest request, HttpListenerResponse response)
{
    var id = request.QueryString["clientId"] ?? string.Empty;
    if (!clients.TryGetValue(id, out var client)) { Error(response, 401, "INVALID_CREDENTIALS"); return; }
    if (!CryptographyHelpers.VerifyQuerySignature(client.Secret, request.QueryString["signature"] ?? string.Empty, id))
    {
        Error(response, 401, "INVALID_CHECKSUM");
        return;
    }

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    tokens[token] = id;
    // The token travels in a header sealed with the campus key, as the shell reads it.
    using var sealedHeaders = new HttpResponseMessage();
    WireHeaders.Set(sealedHeaders.Headers, WireKeys.Campus(EmbeddedKeyMaterial.PrimaryKey, id), 1, token);
    foreach (var header in sealedHeaders.Headers) response.AddHeader(header.Key, header.Value.First());
    Module(response, "ExamLogin.dll", "EXAM_LOGIN_PACKAGE_MISSING");
}

void Module(HttpListenerResponse response, string fileName, string missingCode)
{
    var path = Path.Combine(AppContext.BaseDirectory, fileName);
    if (!File.Exists(path)) { Error(response, 404, missingCode); return; }
    var bytes = File.ReadAllBytes(path);
    response.ContentType = "application/octet-stream";
    response.OutputStream.Write(bytes);
}

void OsIntegrity(HttpListenerRequest request, HttpListenerResponse response)
{
    JsonObject? report;
    try
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var body = JsonNode.Parse(reader.ReadToEnd());
        if (body is not JsonObject bodyObject) { Error(response, 400, "OS_INTEGRITY_BODY_NOT_OBJECT"); return; }
        report = bodyObject["report"] as JsonObject;
    }
    catch (JsonException)
    {
        Error(response, 400, "OS_INTEGRITY_BODY_UNREADABLE");
        return;
    }

    if (report?["status"] is null) { Verdict(response, false, "OS_INTEGRITY_STATUS_MISSING"); return; }
    if (referencePath is null || !File.Exists(referencePath) || JsonNode.Parse(File.ReadAllText(referencePath)) is not JsonObject reference || reference.Count == 0)
    {
        Error(response, 500, "OS_INTEGRITY_REFERENCE_LIST_EMPTY");
        return;
    }

    // Every field of the reference must be in the report with the same value.
    foreach (var (name, expected) in reference)
    {
        var field = "OS_INTEGRITY_" + name.ToUpperInvariant() + "_";
        if (ServerNotice.Sentence(field + "MISMATCH") is null) { Verdict(response, false, "OS_INTEGRITY_COMPARE_FIELD_UNKNOWN"); return; }
        var actual = report[name]?.ToString();
        if (string.IsNullOrWhiteSpace(expected?.ToString())) { Verdict(response, false, field + "REFERENCE_EMPTY"); return; }
        if (string.IsNullOrWhiteSpace(actual)) { Verdict(response, false, field + "MISSING"); return; }
        if (!string.Equals(actual, expected!.ToString(), StringComparison.OrdinalIgnoreCase)) { Verdict(response, false, field + "MISMATCH"); return; }
    }
    Verdict(response, true, null);
}

bool Authorized(HttpListenerRequest request)
{
    var header = request.Headers["Authorization"] ?? string.Empty;
    return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.ContainsKey(header["Bearer ".Length..].Trim());
}

void Verdict(HttpListenerResponse response, bool match, string? code) =>
    Json(response, 200, new JsonObject { ["match"] = match, ["code"] = code });

void Error(HttpListenerResponse response, int status, string code) =>
    Json(response, status, new JsonObject { ["code"] = code, ["msg"] = code });

void Json(HttpListenerResponse response, int status, JsonObject body)
{
    response.StatusCode = status;
    response.ContentType = "application/json";
    response.OutputStream.Write(Encoding.UTF8.GetBytes(body.ToJsonString()));
}

string? Option(string name)
{
    var index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
}

static string FindUp(string relative)
{
    for (var directory = new DirectoryInfo(Directory.GetCurrentDirectory()); directory is not null; directory = directory.Parent)
    {
        var candidate = Path.Combine(directory.FullName, relative);
        if (File.Exists(candidate)) return candidate;
    }
    throw new FileNotFoundException(relative);
}
