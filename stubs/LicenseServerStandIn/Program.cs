// Stand-in for the licence servers (not rebuilt): it NEVER issues, signs or returns a licence - it holds no
// key and no answer of it can make a licence check pass. It listens on 127.0.0.1 and answers, as the
// program's clients send and read them:
//   GET  /api/license/health                      gateway health (Zebra LicenseGatewayClient.CheckHealthAsync)
//   POST /api/license/requests                    activation request: accepted, kept as pending, request id returned
//   POST /api/license/status                      known request (by requestId, else machineFingerprint): pending;
//                                                 unknown: not known (Zebra client, 009 GatewayRequestPresenceProbe)
//   POST /license-api/index.php?route=health-ping central licence portal health ping (007 MerkeziLisansClient)
// Requests are kept in memory only. Usage: mono LicenseServerStandIn.exe [port=8085]
using System.Net;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 8085;
var jsonOptions = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All) };
var pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // requestId -> machine fingerprint
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port} (never issues a licence)");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var route = request.Url!.AbsolutePath.TrimEnd('/') + (request.QueryString["route"] is { } r ? "?route=" + r : "");
    string body;
    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) body = reader.ReadToEnd();
    var status = 200;
    object answer;
    try
    {
        var json = body.Length == 0 ? default : JsonDocument.Parse(body).RootElement;
        string Field(string name) => json.ValueKind == JsonValueKind.Object
            && json.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: JsonValueKind.String } p
            ? p.Value.GetString()!.Trim() : "";
        var now = DateTimeOffset.UtcNow.ToString("O");
        switch (request.HttpMethod + " " + route)
        {
            case "GET /api/license/health":
                answer = new { ok = true, service = "RalroRo licence server stand-in", version = "stand-in-1", timeUtc = now, message = "Stand-in: takes requests, never issues a licence." };
                break;
            case "POST /api/license/requests":
                var requestId = $"REQ-STANDIN-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant()}";
                lock (pending) pending[requestId] = Field("machineFingerprint").ToUpperInvariant();
                answer = new { ok = true, received = true, requestId, status = "pending", timeUtc = now, message = "Talep alındı; onay bekliyor (stand-in lisans vermez)." };
                break;
            case "POST /api/license/status":
                string? known;
                lock (pending)
                    known = pending.ContainsKey(Field("requestId")) ? Field("requestId")
                        : pending.FirstOrDefault(x => x.Value.Length > 0 && x.Value.Equals(Field("machineFingerprint"), StringComparison.OrdinalIgnoreCase)).Key;
                answer = known is null
                    ? new { ok = true, known = false, found = false, active = false, revoked = false, status = "not_found", requestId = "", serverTimeUtc = now, message = "Bu makine için talep bilinmiyor." }
                    : new { ok = true, known = true, found = true, active = false, revoked = false, status = "pending", requestId = known, serverTimeUtc = now, message = "Talep onay bekliyor; stand-in lisans vermez." };
                break;
            case "POST /license-api/index.php?route=health-ping":
                answer = new { ok = true, status = "received", known = false, active = false, revoked = false };
                break;
            default:
                status = 404;
                answer = new { ok = false, error = "not_supported_by_stand_in" };
                break;
        }
    }
    catch (JsonException)
    {
        status = 400;
        answer = new { ok = false, error = "invalid_json" };
    }

    var bytes = JsonSerializer.SerializeToUtf8Bytes(answer, jsonOptions);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {route} -> {status} {System.Text.Encoding.UTF8.GetString(bytes)}");
}
