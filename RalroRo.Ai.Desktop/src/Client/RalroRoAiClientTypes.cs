namespace RalroRo.Ai.Client;

/// <summary>Who is calling the gateway; sent with the login.</summary>
public sealed class RalroRoAiClientOptions
{
    public string ApiBaseUrl { get; init; } = string.Empty;
    public string ClientType { get; init; } = string.Empty;
    public string ClientName { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;
    public string SystemName { get; init; } = string.Empty;
    public string ClientPlatform { get; init; } = string.Empty;
}

/// <summary>The signed-in user as the gateway (or the host's profile session) reports it.</summary>
public sealed class RalroRoAiSessionInfo
{
    public long UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public IReadOnlyList<string> Roles { get; set; } = [];
    public DateTimeOffset ExpiresAt { get; set; }
    public bool IsServiceSession { get; set; }
    public bool IsRootSession { get; set; }
}

/// <summary>A refusal or unreadable reply of the gateway; ErrorCode is the gateway's code (or HTTPnnn).</summary>
public sealed class RalroRoAiClientException : Exception
{
    public RalroRoAiClientException(string message, string errorCode, Exception? innerException = null)
        : base(message, innerException) => ErrorCode = errorCode ?? string.Empty;

    public string ErrorCode { get; }
}

public static class RalroRoAiEndpointResolver
{
    /// <summary>
    /// An absolute https address, or http only on the loopback (a local gateway); no user info,
    /// query or fragment. The result ends in "/" so route paths are joined below it.
    /// </summary>
    public static Uri ResolveApiBaseUri(string? apiBaseUrl)
    {
        if (!Uri.TryCreate(apiBaseUrl?.Trim(), UriKind.Absolute, out var uri))
            throw new InvalidOperationException("RalroRo AI sunucu adresi geçerli bir mutlak adres değil.");
        var https = uri.Scheme == Uri.UriSchemeHttps;
        if (!https && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new InvalidOperationException("RalroRo AI sunucu adresi HTTPS olmalıdır (HTTP yalnız bu bilgisayardaki yerel sunucu için).");
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidOperationException("RalroRo AI sunucu adresi kullanıcı bilgisi, sorgu veya parça içeremez.");
        var path = uri.AbsolutePath.EndsWith("/", StringComparison.Ordinal) ? uri.AbsolutePath : uri.AbsolutePath + "/";
        return new UriBuilder(uri.Scheme, uri.Host, uri.Port, path).Uri;
    }
}
