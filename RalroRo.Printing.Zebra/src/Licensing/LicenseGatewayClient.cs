/*
 * Talks to the licence gateway over HTTP with one JSON client shared by every instance. It posts
 * activation requests, asks for a machine's request or licence status, and checks gateway health.
 * Each call first turns the configured address into an endpoint under the gateway route prefix. It
 * then reads the reply as a loose JSON element and takes fields by case-insensitive name, with
 * fallback names and lenient types. A status query first reads the local request history and
 * repeats the newest matching request's ids, so the reply can be tied to that request.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Security.Cryptography;
using RalroRo.Licensing.Core;

namespace RalroRo.Printing.Zebra.Licensing;

/// <summary>
/// Result of a submission: Success needs a 2xx reply with ok or success true, received true and a
/// non-blank request id, and RetryAfterSeconds comes from the body or else the Retry-After header.
/// </summary>
[SuppressMessage("Design", "MA0048:Dosya adı sınıf adıyla eşleşmelidir", Justification = "Dar bir geçiş adaptörü; DI kayıtları ve test dosyaları geçici sınıf adını kullanıyor.")]
public sealed record LicenseRequestSubmitResult(bool Success, string RequestId, string Status, string Message, string Endpoint = "", int? RetryAfterSeconds = null);

[SuppressMessage("Design", "MA0048:Dosya adı sınıf adıyla eşleşmelidir", Justification = "Dar bir geçiş adaptörü; DI kayıtları ve test dosyaları geçici sınıf adını kullanıyor.")]
public sealed record LicenseGatewayHealthResult(bool Success, string Endpoint, string Service, string Version, string TimeUtc, string Message);

/// <summary>
/// Filled by FetchApprovedLicenseByFingerprintAsync, where missing reply fields fall back to the
/// fingerprint and request id that were sent.
/// </summary>
public sealed class LicenseOnlineStatusResult
{
    public bool Ok { get; set; }
    public bool Known { get; set; }
    public bool Active { get; set; }
    public bool Revoked { get; set; }
    public string Status { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public LicenseFile? License { get; set; }
    public string RequestId { get; set; } = string.Empty;
    public string RequestProof { get; set; } = string.Empty;
}

/// <summary>
/// JSON body posted to the status endpoint, built by BuildStatusRequestAsync from the newest stored
/// request for the machine plus the fixed product profile values.
/// </summary>
internal sealed class LicenseStatusRequest
{
    public string RequestId { get; set; } = string.Empty;
    public string RequestProof { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceId { get; set; } = string.Empty;
    /// <summary>
    /// Same standard label that LicenseProductProfile.CreateRequest puts on activation requests.
    /// </summary>
    public string CanonicalDeviceIdStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public string InstallationId { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    public string ProductEdition { get; set; } = string.Empty;
    public string ProductRole { get; set; } = string.Empty;
    public string DeploymentMode { get; set; } = string.Empty;
    public string UsageType { get; set; } = string.Empty;
    public string LicenseScope { get; set; } = string.Empty;
}

/// <summary>
/// Zebra lisans gateway istemcisi: başvuru {base}/api/license/requests, durum {base}/api/license/status,
/// sağlık {base}/api/license/health. Sunucuya ulaşılamazsa başvuru ve sağlık başarısız sonuç, durum
/// sorgusu null döner; hiçbiri ağ hatasıyla atmaz. Gelen lisans burada doğrulanmaz ve kaydedilmez.
/// </summary>
public sealed class LicenseGatewayClient
{
    /// <summary>
    /// Web defaults give camelCase names when writing, and case-insensitive reading is set
    /// explicitly; the same options are used to deserialize the embedded LicenseFile.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// One static client is shared by every instance and call, so its 15-second timeout and default
    /// headers apply to all requests.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
    private readonly LicenseActivationRequestStore _requestStore;

    /// <summary>
    /// licenseRoot holds the activation request history; a status query reuses the newest request
    /// sent for the same machine so the reply can be tied to it.
    /// </summary>
    public LicenseGatewayClient(string licenseRoot)
    {
        _requestStore = new LicenseActivationRequestStore(licenseRoot);
    }

    /// <summary>
    /// Throws only for a null request; a bad address returns a failure result without any network
    /// call, and transport or unreadable-reply errors also come back as a failure result.
    /// </summary>
    public async Task<LicenseRequestSubmitResult> SubmitRequestAsync(ActivationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var endpoint = BuildEndpoint(request.LicenseServerUrl, "requests");
        if (endpoint is null)
            return new LicenseRequestSubmitResult(false, string.Empty, string.Empty, "Lisans sunucu adresi geçersiz: " + request.LicenseServerUrl);

        try
        {
            using var response = await Http.PostAsJsonAsync(endpoint, request, JsonOptions, cancellationToken).ConfigureAwait(false);
            var root = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
            var requestId = ReadString(root, "requestId");
            var status = ReadString(root, "status", "requestStatus");
            // A whole-number retryAfterSeconds in the body wins; otherwise the header's delta form
            // is used, truncated to whole seconds (e.g. 30.7 gives 30), and a date-form header
            // gives null.
            var retryAfter = ReadInt(root, "retryAfterSeconds") ?? (int?)response.Headers.RetryAfter?.Delta?.TotalSeconds;
            // Like the core gateway client: a 2xx answer counts only with ok, received and a request id.
            var success = response.IsSuccessStatusCode
                && ReadBool(root, "ok", "success") == true
                && ReadBool(root, "received") == true
                && !string.IsNullOrWhiteSpace(requestId);
            // A message from the server is kept even on success; only when none is given is a
            // local text chosen from the outcome and the HTTP code.
            var message = ReadString(root, "message", "error");
            if (string.IsNullOrWhiteSpace(message))
                message = success ? "Lisans talebi sunucuya kaydedildi." : $"Gateway talebi onaylamadı (HTTP {(int)response.StatusCode}).";
            return new LicenseRequestSubmitResult(success, requestId, status, message, endpoint.ToString(), retryAfter);
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            return new LicenseRequestSubmitResult(false, string.Empty, string.Empty, "Gateway'e ulaşılamadı: " + ex.Message, endpoint.ToString());
        }
    }

    /// <summary>
    /// Asks the gateway for this machine's request/licence status. Returns null when the server
    /// cannot be reached, answers with an error status or sends no readable JSON.
    /// </summary>
    public async Task<LicenseOnlineStatusResult?> FetchApprovedLicenseByFingerprintAsync(string serverUrl, string machineFingerprint, CancellationToken cancellationToken = default)
    {
        var endpoint = BuildEndpoint(serverUrl, "status");
        // Trimmed and upper-cased the same way CreateRequest stores fingerprints, so it matches
        // the history and the sent body.
        var fingerprint = (machineFingerprint ?? string.Empty).Trim().ToUpperInvariant();
        if (endpoint is null || fingerprint.Length == 0)
            return null;

        // Runs before the try, so an exception while loading the request history is not turned
        // into a null result here.
        var statusRequest = await BuildStatusRequestAsync(fingerprint, cancellationToken).ConfigureAwait(false);
        try
        {
            using var response = await Http.PostAsJsonAsync(endpoint, statusRequest, JsonOptions, cancellationToken).ConfigureAwait(false);
            // Unlike SubmitRequestAsync, a non-2xx reply yields null rather than a result carrying
            // the server's message.
            if (!response.IsSuccessStatusCode)
                return null;
            var root = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
            // Covers an unreadable body too, since ReadJsonAsync returns an undefined element for
            // it.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
                return null;

            var status = ReadString(root, "status", "requestStatus", "licenseStatus");
            var requestId = ReadString(root, "requestId");
            // Active and Revoked are true when either the boolean field or the status text says
            // so; RequestProof is always the locally stored proof, and a License that fails to
            // deserialize throws a JsonException, which the filter below turns into null.
            return new LicenseOnlineStatusResult
            {
                Ok = ReadBool(root, "ok", "success") == true,
                Known = ReadBool(root, "known", "found") == true,
                Active = ReadBool(root, "active") == true || LicenseStatusText.IsActive(status),
                Revoked = ReadBool(root, "revoked") == true || LicenseStatusText.IsRevoked(status),
                Status = status,
                LicenseId = ReadString(root, "licenseId"),
                MachineFingerprint = ReadString(root, "machineFingerprint") is { Length: > 0 } replied ? replied : fingerprint,
                Message = ReadString(root, "message", "error"),
                SourceUrl = endpoint.ToString(),
                License = TryGetProperty(root, "license", out var license) && license.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? System.Text.Json.JsonSerializer.Deserialize<LicenseFile>(license, JsonOptions)
                    : null,
                RequestId = string.IsNullOrWhiteSpace(requestId) ? statusRequest.RequestId : requestId,
                RequestProof = statusRequest.RequestProof
            };
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            return null;
        }
    }

    /// <summary>
    /// Sends a GET with no body; the result is successful only for a 2xx reply with ok or success
    /// true.
    /// </summary>
    public async Task<LicenseGatewayHealthResult> CheckHealthAsync(string serverUrl, CancellationToken cancellationToken = default)
    {
        var endpoint = BuildEndpoint(serverUrl, "health");
        if (endpoint is null)
            return new LicenseGatewayHealthResult(false, string.Empty, string.Empty, string.Empty, string.Empty, "Lisans sunucu adresi geçersiz: " + serverUrl);

        // The health badge polls every few seconds, so a silent server is given up on sooner than
        // the other calls.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The filter below checks the caller's token, not this linked one, so when these 6 seconds
        // run out the cancellation counts as a transport failure and is returned as unreachable.
        timeout.CancelAfter(TimeSpan.FromSeconds(6));
        try
        {
            using var response = await Http.GetAsync(endpoint, timeout.Token).ConfigureAwait(false);
            var root = await ReadJsonAsync(response, timeout.Token).ConfigureAwait(false);
            var success = response.IsSuccessStatusCode && ReadBool(root, "ok", "success") == true;
            var message = ReadString(root, "message", "error");
            if (string.IsNullOrWhiteSpace(message))
                message = success ? "Gateway hazır." : $"Gateway sağlıklı yanıt vermedi (HTTP {(int)response.StatusCode}).";
            return new LicenseGatewayHealthResult(success, endpoint.ToString(), ReadString(root, "service"), ReadString(root, "version"), ReadString(root, "timeUtc", "serverTimeUtc"), message);
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            return new LicenseGatewayHealthResult(false, endpoint.ToString(), string.Empty, string.Empty, string.Empty, "Gateway'e ulaşılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// With no history or no matching entry, the request id, proof and installation id stay empty,
    /// and the two device ids are computed fresh the same way CreateRequest computes them.
    /// </summary>
    private async Task<LicenseStatusRequest> BuildStatusRequestAsync(string fingerprint, CancellationToken cancellationToken)
    {
        var history = await _requestStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Items are newest first, so this is the last request this machine filed.
        var sent = history?.Items
            .Select(item => item.Request)
            .FirstOrDefault(request => string.Equals((request.MachineFingerprint ?? string.Empty).Trim(), fingerprint, StringComparison.OrdinalIgnoreCase));
        return new LicenseStatusRequest
        {
            RequestId = sent?.RequestId ?? string.Empty,
            RequestProof = sent?.RequestProof ?? string.Empty,
            ProductId = LicenseProductProfile.ProductId,
            ProductDeviceId = sent?.ProductDeviceId is { Length: > 0 } deviceId ? deviceId : ProductIdentityService.CreateProductDeviceId(Guid.Parse(LicenseProductProfile.ProductId), fingerprint),
            CanonicalDeviceId = sent?.CanonicalDeviceId is { Length: > 0 } canonical ? canonical : MachineFingerprintProvider.CreateCanonicalDeviceId(),
            InstallationId = sent?.InstallationId ?? string.Empty,
            MachineFingerprint = fingerprint,
            ProductEdition = LicenseProductProfile.ProductEdition,
            ProductRole = LicenseProductProfile.ProductRole,
            DeploymentMode = LicenseProductProfile.DeploymentMode,
            UsageType = LicenseProductProfile.UsageType,
            LicenseScope = LicenseProductProfile.LicenseScope
        };
    }

    /// <summary>
    /// A blank address uses the configured default; an address that already ends in the route
    /// prefix (or one of its routes) is not given it twice. Only absolute http/https addresses.
    /// </summary>
    private static Uri? BuildEndpoint(string? serverUrl, string route)
    {
        // Example: "{base}/api/license/status" loses "/status", then "/api/license", and then gets
        // "/api/license/" plus the route; the trailing slash is already gone because
        // NormalizeBaseUrl trims it.
        var baseUrl = LicenseProductProfile.NormalizeBaseUrl(serverUrl);
        foreach (var suffix in new[] { "/requests", "/status", "/health" })
        {
            if (baseUrl.EndsWith(LicenseProductProfile.GatewayRoutePrefix + suffix, StringComparison.OrdinalIgnoreCase))
            {
                // Only one trailing route is removed, because the loop stops after the first
                // match.
                baseUrl = baseUrl[..^suffix.Length];
                break;
            }
        }

        if (baseUrl.EndsWith(LicenseProductProfile.GatewayRoutePrefix, StringComparison.OrdinalIgnoreCase))
            baseUrl = baseUrl[..^LicenseProductProfile.GatewayRoutePrefix.Length];

        // Relative addresses and schemes other than http and https give null, which every caller
        // turns into an "invalid address" result or null.
        return Uri.TryCreate(baseUrl.TrimEnd('/') + LicenseProductProfile.GatewayRoutePrefix + "/" + route, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;
    }

    /// <summary>Network, timeout and unreadable-reply failures; a cancellation the caller asked for is passed on.</summary>
    private static bool IsTransportFailure(Exception ex, CancellationToken cancellationToken)
        => !cancellationToken.IsCancellationRequested
            && ex is HttpRequestException or OperationCanceledException or System.IO.IOException or System.Text.Json.JsonException;

    /// <summary>An empty or non-JSON body (an HTML error page, say) reads as an undefined element, which has no fields.</summary>
    private static async Task<System.Text.Json.JsonElement> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The whole body is read as text first, so an empty or non-JSON body can be handled
        // without throwing.
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Parsing an empty string throws JsonException as well, so an empty body also ends up
            // as the default element.
            using var document = System.Text.Json.JsonDocument.Parse(content);
            // Clone is needed because the document is disposed on return, and elements taken from
            // it would be invalid afterwards.
            return document.RootElement.Clone();
        }
        catch (System.Text.Json.JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// The first name that is present decides: a non-boolean value there gives null without trying
    /// later names, e.g. {"ok":"yes","success":true} reads as null; strings such as "true" or
    /// "False" are parsed.
    /// </summary>
    private static bool? ReadBool(System.Text.Json.JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!TryGetProperty(root, name, out var value)) continue;
            return value.ValueKind switch
            {
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                System.Text.Json.JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
                _ => null
            };
        }
        return null;
    }

    /// <summary>
    /// Unlike ReadBool, a present name with a non-string value (number, JSON null) is skipped and
    /// the next name is tried; the result is never null.
    /// </summary>
    private static string ReadString(System.Text.Json.JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (TryGetProperty(root, name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String)
                return value.GetString() ?? string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Only numbers that fit an Int32 count; 1.5 or a quoted "30" gives null.
    /// </summary>
    private static int? ReadInt(System.Text.Json.JsonElement root, string name)
        => TryGetProperty(root, name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// Names match without regard to case, the first matching property wins, and a non-object root
    /// such as the undefined default always gives false.
    /// </summary>
    private static bool TryGetProperty(System.Text.Json.JsonElement root, string name, out System.Text.Json.JsonElement value)
    {
        value = default;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
        foreach (var property in root.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            value = property.Value;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Called once, to set up the shared static client.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Every request asks for JSON, which the reply parsing relies on.
        http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // Added without header validation so the custom client header is taken as it stands.
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-JT-Client", "RalroRo-ZebraLabelEditor");
        return http;
    }
}
