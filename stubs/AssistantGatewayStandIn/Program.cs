// A plain stand-in for the RalroRo AI assistant gateway: no AI model and no real sign-in are rebuilt.
// It serves the routes RalroRo.Ai.Client calls on 127.0.0.1, with the JSON of RalroRo.Mes.Contracts:
//   POST api/ai/auth/login    any user name with the password given at start; a wrong one is refused (401, AUTH_INVALID_CREDENTIALS)
//   POST api/ai/chat          the answer is built from the request: question, surface, the window fields received; its sources are what was sent
//   GET  api/ai/history       the user's messages, newest page first (cursor = messages already read)
//   POST api/ai/history/clear POST api/ai/auth/logout
// Usage: mono AssistantGatewayStandIn.exe <password> [port=8787]
using System.Net;
using System.Text;
using System.Text.Json;
using RalroRo.Mes.Contracts;

if (args.Length == 0 || args[0].Length == 0)
{
    Console.Error.WriteLine("Usage: mono AssistantGatewayStandIn.exe <password> [port=8787]");
    return 2;
}
var password = args[0];
var port = args.Length > 1 ? int.Parse(args[1]) : 8787;
var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
var sessions = new Dictionary<string, (string User, bool Root)>();
var histories = new Dictionary<string, List<RalroRoAssistantMessage>>(StringComparer.OrdinalIgnoreCase);
var conversations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var revision = 0;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Assistant gateway stand-in on http://127.0.0.1:{port}/ (set JT_AI_GATEWAY_URL to this address)");
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var path = request.Url!.AbsolutePath.TrimEnd('/');
    var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
    var (status, reply) = Handle(request.HttpMethod, path, body, request.Headers["Authorization"] ?? "", request.QueryString["cursor"], request.QueryString["pageSize"]);
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {path} -> {status}");
    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
}

(int, object) Handle(string method, string path, string body, string authorization, string? cursor, string? pageSize)
{
    if (method == "POST" && path == "/api/ai/auth/login")
    {
        var login = JsonSerializer.Deserialize<JsonElement>(body);
        var user = login.TryGetProperty("UserName", out var u) ? u.GetString() ?? "" : "";
        var root = login.TryGetProperty("Root", out var r) && r.ValueKind == JsonValueKind.True;
        if (user.Trim().Length == 0 || !login.TryGetProperty("Password", out var p) || p.GetString() != password)
            return (401, Error("AUTH_INVALID_CREDENTIALS", "Kullanıcı adı veya parola hatalı."));
        var token = Guid.NewGuid().ToString("N");
        sessions[token] = (user, root);
        return (200, new { AccessToken = token, Session = new { UserId = Math.Abs(user.GetHashCode() % 100000), UserName = user, DisplayName = user, Roles = new[] { root ? "Root" : "Operator" }, ExpiresAt = DateTimeOffset.UtcNow.AddHours(8), IsServiceSession = false, IsRootSession = root } });
    }
    var bearer = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : "";
    if (!sessions.TryGetValue(bearer, out var session))
        return (401, Error("AUTH_REQUIRED", "Oturum bulunamadı veya kapatıldı."));
    if (!histories.TryGetValue(session.User, out var history))
        histories[session.User] = history = new List<RalroRoAssistantMessage>();
    switch (method, path)
    {
        case ("POST", "/api/ai/auth/logout"):
            sessions.Remove(bearer);
            return (200, new { });
        case ("POST", "/api/ai/chat"):
            var chat = JsonSerializer.Deserialize<RalroRoAiChatRequest>(body, json)!;
            if (chat.Message.Trim().Length == 0)
                return (400, Error("MESSAGE_REQUIRED", "Soru boş."));
            var window = chat.WindowSnapshot;
            var fields = window is null ? "pencere bilgisi gelmedi" : window.Fields.Length == 0 ? "alan yok" : string.Join("; ", window.Fields.Select(f => $"{f.Label} = {f.Value}"));
            var answer = $"[Stand-in, yapay zekâ yok] Sorunuz: \"{chat.Message.Trim()}\". Yüzey: {chat.Surface} ({(int)chat.Surface}), çalışma alanı: {chat.Workspace}. " +
                $"Pencere: {window?.Title ?? chat.CurrentPageTitle} — {fields}.";
            var sources = new List<RalroRoAiSourceDto> { new() { SourceType = "REQUEST", SourceId = "question", Title = "Gönderilen soru", Publisher = "Stand-in", Snippet = chat.Message.Trim() } };
            if (window is not null)
                sources.Add(new() { SourceType = "WINDOW", SourceId = window.Route, Title = window.Title.Length > 0 ? window.Title : window.Route, Publisher = "Stand-in", Snippet = $"{window.Fields.Length} alan, {window.Actions.Length} işlem" });
            var conversation = conversations[session.User] = chat.ConversationId.Length > 0 ? chat.ConversationId : Guid.NewGuid().ToString("N");
            history.Add(new() { InteractionId = Guid.NewGuid().ToString("N"), Role = "user", Text = chat.Message.Trim(), CreatedAtUtc = DateTimeOffset.UtcNow });
            history.Add(new() { InteractionId = Guid.NewGuid().ToString("N"), Role = "assistant", Text = answer, CreatedAtUtc = DateTimeOffset.UtcNow });
            revision++;
            return (200, new RalroRoAiChatResponse
            {
                ConversationId = conversation, InteractionId = history[history.Count - 1].InteractionId, Answer = answer, Intent = RalroRoAiIntent.GeneralConversation,
                ModelProvider = "AssistantGatewayStandIn", GeneratedAtUtc = DateTimeOffset.UtcNow, Workspace = chat.Workspace, Surface = chat.Surface, Sources = sources,
            });
        case ("GET", "/api/ai/history"):
            var skip = int.TryParse(cursor, out var c) ? Math.Max(0, c) : 0;
            var size = int.TryParse(pageSize, out var s) && s > 0 ? s : RalroRoAssistantExperience.PageSize;
            var page = history.AsEnumerable().Reverse().Skip(skip).Take(size).Reverse().ToArray();
            return (200, new RalroRoAssistantHistoryPage { ConversationId = conversations.TryGetValue(session.User, out var id) ? id : "", Messages = page, NextCursor = skip + page.Length < history.Count ? (skip + page.Length).ToString() : "", HistoryRevision = revision.ToString() });
        case ("POST", "/api/ai/history/clear"):
            var clear = JsonSerializer.Deserialize<JsonElement>(body);
            var expected = clear.TryGetProperty("HistoryRevision", out var h) ? h.GetString() ?? "" : "";
            if (expected.Length > 0 && expected != revision.ToString())
                return (409, Error("HISTORY_REVISION_CONFLICT", "Geçmiş bu arada değişti; yeniden yükleyin."));
            history.Clear();
            conversations.Remove(session.User);
            revision++;
            return (200, new { });
        default:
            return (404, Error("NOT_FOUND", $"{method} {path} bu stand-in'de yok."));
    }
}

static object Error(string code, string message) => new { ErrorCode = code, Message = message };
