using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RalroRo.Mes.Contracts;

namespace RalroRo.Ai.Client;

/// <summary>
/// HTTP client of the RalroRo AI gateway. Bodies are the JSON of the RalroRo.Mes.Contracts types as
/// System.Text.Json writes them; the session token travels as a bearer header.
/// Routes under the base address: api/ai/auth/login, api/ai/auth/logout, api/ai/chat,
/// api/ai/history (GET) and api/ai/history/clear.
/// </summary>
public sealed class RalroRoAiClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly RalroRoAiClientOptions _options;
    private readonly Uri _baseUri;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private string _token = string.Empty;
    private RalroRoAiSessionInfo? _session;

    public RalroRoAiClient(RalroRoAiClientOptions options, HttpClient? httpClient = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _baseUri = RalroRoAiEndpointResolver.ResolveApiBaseUri(options.ApiBaseUrl);
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
    }

    /// <summary>A token is held and its session has not expired.</summary>
    public bool IsAuthenticated => _token.Length > 0 && _session is { } s && s.ExpiresAt > DateTimeOffset.UtcNow;

    public async Task<RalroRoAiSessionInfo> LoginAsync(string userName, string password, bool root, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
            throw new RalroRoAiClientException("Kullanıcı adı ve parola zorunludur.", "LOGIN_INPUT_REQUIRED");
        var reply = Read<LoginReply>(await SendAsync(HttpMethod.Post, "api/ai/auth/login", new LoginRequest
        {
            UserName = userName.Trim(), Password = password, Root = root,
            ClientType = _options.ClientType, ClientName = _options.ClientName, DeviceId = _options.DeviceId,
            AppVersion = _options.AppVersion, SystemName = _options.SystemName, ClientPlatform = _options.ClientPlatform,
        }, authorize: false, cancellationToken).ConfigureAwait(false));
        if (string.IsNullOrWhiteSpace(reply.AccessToken) || reply.Session is null)
            throw new RalroRoAiClientException("RalroRo AI sunucusu oturum bilgisi döndürmedi.", "LOGIN_INVALID_RESPONSE");
        AttachSession(reply.AccessToken, reply.Session);
        return reply.Session;
    }

    /// <summary>
    /// Closes the server session when one is held; the local token is dropped even when the request
    /// fails. Without a token nothing is sent.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        if (_token.Length == 0)
            return;
        try
        {
            await SendAsync(HttpMethod.Post, "api/ai/auth/logout", null, authorize: true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            DetachSession();
        }
    }

    public async Task<RalroRoAiChatResponse> ChatAsync(RalroRoAiChatRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Read<RalroRoAiChatResponse>(await SendAsync(HttpMethod.Post, "api/ai/chat", request, authorize: true, cancellationToken).ConfigureAwait(false));
    }

    public async Task<RalroRoAssistantHistoryPage> GetHistoryAsync(RalroRoAiSurface surface, string cursor, CancellationToken cancellationToken = default)
    {
        var query = $"api/ai/history?surface={(int)surface}&pageSize={RalroRoAssistantExperience.PageSize}&cursor={Uri.EscapeDataString(cursor ?? string.Empty)}";
        return Read<RalroRoAssistantHistoryPage>(await SendAsync(HttpMethod.Get, query, null, authorize: true, cancellationToken).ConfigureAwait(false));
    }

    public Task ClearHistoryAsync(RalroRoAiSurface surface, string historyRevision, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "api/ai/history/clear", new ClearHistoryRequest { Surface = surface, HistoryRevision = historyRevision ?? string.Empty }, authorize: true, cancellationToken);

    /// <summary>Uses a session the host already holds (a profile session) instead of logging in.</summary>
    public void AttachSession(string accessToken, RalroRoAiSessionInfo session)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new ArgumentException("Oturum anahtarı boş olamaz.", nameof(accessToken));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _token = accessToken.Trim();
    }

    /// <summary>Forgets the local session without telling the server.</summary>
    public void DetachSession()
    {
        _token = string.Empty;
        _session = null;
    }

    public void Dispose()
    {
        DetachSession();
        if (_ownsHttp)
            _http.Dispose();
    }

    /// <summary>Sends one request and gives the body of a successful reply.</summary>
    private async Task<string> SendAsync(HttpMethod method, string relative, object? body, bool authorize, CancellationToken cancellationToken)
    {
        if (authorize && !IsAuthenticated)
            throw new RalroRoAiClientException("RalroRo AI oturumu açık değil veya süresi doldu. Yeniden giriş yapın.", "AUTH_REQUIRED");
        using var message = new HttpRequestMessage(method, new Uri(_baseUri, relative));
        if (authorize)
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body is not null)
            message.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A refused token ends the local session too, so the window offers login again.
            if (response.StatusCode == HttpStatusCode.Unauthorized && authorize)
                DetachSession();
            throw ToException(response.StatusCode, text);
        }
        return text;
    }

    private static T Read<T>(string text) where T : class
    {
        try
        {
            return (string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<T>(text, Json))
                ?? throw new RalroRoAiClientException("RalroRo AI sunucusu boş yanıt döndürdü.", "EMPTY_RESPONSE");
        }
        catch (JsonException ex)
        {
            throw new RalroRoAiClientException("RalroRo AI sunucusunun yanıtı okunamadı.", "INVALID_RESPONSE", ex);
        }
    }

    /// <summary>The gateway reports errors as {"ErrorCode": "...", "Message": "..."}; other bodies keep the HTTP status as code.</summary>
    private static RalroRoAiClientException ToException(HttpStatusCode status, string text)
    {
        ErrorReply? error = null;
        try { error = string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<ErrorReply>(text, Json); }
        catch (JsonException) { }
        var code = string.IsNullOrWhiteSpace(error?.ErrorCode) ? "HTTP" + (int)status : error!.ErrorCode;
        var message = string.IsNullOrWhiteSpace(error?.Message) ? $"RalroRo AI sunucusu isteği reddetti (HTTP {(int)status})." : error!.Message;
        return new RalroRoAiClientException(message, code);
    }

    private sealed class LoginRequest
    {
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public bool Root { get; set; }
        public string ClientType { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string SystemName { get; set; } = string.Empty;
        public string ClientPlatform { get; set; } = string.Empty;
    }

    private sealed class LoginReply
    {
        public string AccessToken { get; set; } = string.Empty;
        public RalroRoAiSessionInfo? Session { get; set; }
    }

    private sealed class ClearHistoryRequest
    {
        public RalroRoAiSurface Surface { get; set; }
        public string HistoryRevision { get; set; } = string.Empty;
    }

    private sealed class ErrorReply
    {
        public string ErrorCode { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
