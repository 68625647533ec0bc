/*
 * Talks to an HTTP license gateway. Each public method checks or normalizes a payload, posts it as
 * JSON to one base URL with the route chosen by a query parameter, and then merges the HTTP status
 * with the parsed reply. A result's Ok flag is true only when both the status and the reply agree.
 * LicenseGatewayOptions builds every route URI and supplies an admin token, which the constructor
 * sets once as a default header. PullApprovedLicenseAsync runs a status query and may follow it
 * with a download, and AcknowledgeActivationAsync reports back after the license is written
 * locally. Reply bodies that don't parse become null through SafeDeserialize, and callers turn
 * that into failure results rather than exceptions.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

public sealed class LicenseGatewayClient
{
    private readonly HttpClient _httpClient;
    private readonly LicenseGatewayOptions _options;

    /// <summary>
    /// A passed-in HttpClient keeps its own Timeout, and the options Timeout applies only to a
    /// client created here. The token header is added only when a non-blank token resolves and the
    /// client does not already carry that header.
    /// </summary>
    public LicenseGatewayClient(LicenseGatewayOptions? options = null, HttpClient? httpClient = null)
    {
        _options = options ?? new LicenseGatewayOptions();
        _httpClient = httpClient ?? new HttpClient { Timeout = _options.Timeout };

        var token = _options.ResolveAdminToken();
        if (!string.IsNullOrWhiteSpace(token) && !_httpClient.DefaultRequestHeaders.Contains("X-JT-Admin-Token"))
        {
            _httpClient.DefaultRequestHeaders.Add("X-JT-Admin-Token", token);
        }

        _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    public async Task<LicenseGatewayRequestResult> SendActivationRequestAsync(ActivationRequestPayload request, CancellationToken cancellationToken = default)
    {
        // Activation has no checks of its own beyond those in the shared send path.
        return await SendLicenseRequestAsync("request", request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseGatewayRequestResult> SendRenewalRequestAsync(ActivationRequestPayload request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Both the flag and the type string must agree. A payload with RenewalRequested true but a
        // RequestType other than Renewal throws here, before any network call.
        if (!request.RenewalRequested || !string.Equals(request.RequestType, "Renewal", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Yenileme endpoint'i yalnız Renewal talebi kabul eder.");
        }

        // The IDs are checked against the schema with the CUS and ENT prefixes. Bad input throws,
        // while HTTP failures later come back as result objects.
        if (!ProfessionalLicenseSchema.IsValidId(request.CustomerId, "CUS"))
        {
            throw new InvalidOperationException("Yenileme için geçerli CustomerId zorunludur.");
        }

        if (!ProfessionalLicenseSchema.IsValidId(request.EntitlementId, "ENT"))
        {
            throw new InvalidOperationException("Yenileme için geçerli EntitlementId zorunludur.");
        }

        return await SendLicenseRequestAsync("renewal-request", request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<LicenseGatewayRequestResult> SendLicenseRequestAsync(string route, ActivationRequestPayload request, CancellationToken cancellationToken)
    {
        // Validation runs before posting, so an invalid payload throws and never reaches the
        // gateway.
        OfflineActivationService.NormalizeAndValidate(request);

        using var response = await _httpClient.PostAsJsonAsync(_options.BuildRouteUri(route), request, LicenseJson.Options, cancellationToken).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // An empty or unparseable body gives a default result with Ok, Received and RequestId all
        // unset, which forces protocolOk to false.
        var parsed = SafeDeserialize<LicenseGatewayRequestResult>(raw) ?? new LicenseGatewayRequestResult();
        // The gateway's own ok flag is not enough on its own: the reply must also say received and
        // carry a request id.
        var protocolOk = parsed.Ok && parsed.Received && !string.IsNullOrWhiteSpace(parsed.RequestId);
        // Ok is overwritten with the combined outcome. For example, HTTP 200 with ok and received
        // true but an empty requestId ends as Ok false with the error
        // gateway_confirmation_missing.
        parsed.Ok = response.IsSuccessStatusCode && protocolOk;
        // An error sent by the gateway is kept, and only a blank error is filled. On a non-success
        // status it becomes the code and name, for example http_503_ServiceUnavailable.
        if (string.IsNullOrWhiteSpace(parsed.Error) && !parsed.Ok)
        {
            parsed.Error = !response.IsSuccessStatusCode
                ? $"http_{(int)response.StatusCode}_{response.StatusCode}"
                : "gateway_confirmation_missing";
        }

        return parsed;
    }

    public async Task<LicenseGatewayStatusResult> GetStatusAsync(ActivationRequestPayload request, CancellationToken cancellationToken = default)
    {
        OfflineActivationService.NormalizeAndValidate(request);

        using var response = await _httpClient.PostAsJsonAsync(_options.BuildRouteUri("status"), request, LicenseJson.Options, cancellationToken).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Unlike the request path, a parse failure here is marked with status_json_parse_failed,
        // so the HTTP status fallback below is skipped.
        var parsed = SafeDeserialize<LicenseGatewayStatusResult>(raw) ?? new LicenseGatewayStatusResult { Error = "status_json_parse_failed" };
        parsed.Ok = response.IsSuccessStatusCode && parsed.Ok;
        if (string.IsNullOrWhiteSpace(parsed.Error) && !parsed.Ok)
        {
            parsed.Error = !response.IsSuccessStatusCode
                ? $"http_{(int)response.StatusCode}_{response.StatusCode}"
                : "gateway_status_not_confirmed";
        }
        // When the gateway omits a request id, the caller's id is echoed back.
        // PullApprovedLicenseAsync then always has a non-blank id to copy, provided the request
        // had one.
        if (string.IsNullOrWhiteSpace(parsed.RequestId))
        {
            parsed.RequestId = request.RequestId;
        }

        return parsed;
    }


    public async Task<LicenseRecoveryResult> RecoverLicenseAsync(
        LicenseRecoveryRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // RequestProof must be exactly 64 hex characters, which is 32 bytes. Upper and lower case
        // both pass Uri.IsHexDigit.
        if (request.RequestProof.Length != 64 || request.RequestProof.Any(ch => !Uri.IsHexDigit(ch)))
        {
            throw new InvalidOperationException("Sessiz kurtarma için 256-bit RequestProof zorunlu.");
        }
        // ProductId must parse as a GUID, but the parsed value is discarded and the original
        // string is sent.
        if (!Guid.TryParse(request.ProductId, out _))
        {
            throw new InvalidOperationException("Sessiz kurtarma için geçerli ProductId zorunlu.");
        }
        if (request.CanonicalDeviceId.Length != 64 || request.CanonicalDeviceId.Any(ch => !Uri.IsHexDigit(ch)))
        {
            throw new InvalidOperationException("Sessiz kurtarma için geçerli CanonicalDeviceId zorunlu.");
        }
        // At least one device alias is required, and its contents are not inspected here.
        if (request.DeviceAliases.Count == 0)
        {
            throw new InvalidOperationException("Sessiz kurtarma için en az bir güvenli cihaz alias'ı zorunlu.");
        }

        using var response = await _httpClient
            .PostAsJsonAsync(_options.BuildRouteUri("recover"), request, LicenseJson.Options, cancellationToken)
            .ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Any non-success status is reported as ServiceUnavailable without reading the body.
        if (!response.IsSuccessStatusCode)
        {
            return new LicenseRecoveryResult
            {
                Ok = false,
                Status = "ServiceUnavailable",
                Error = $"http_{(int)response.StatusCode}_{response.StatusCode}",
                Message = "Lisans kurtarma servisi isteği tamamlanamadı."
            };
        }
        var parsed = SafeDeserialize<LicenseRecoveryResult>(raw);
        // A reply with a blank Status is treated the same as one that does not parse.
        if (parsed is null || string.IsNullOrWhiteSpace(parsed.Status))
        {
            return new LicenseRecoveryResult
            {
                Ok = false,
                Status = "ServiceUnavailable",
                Error = "recovery_json_parse_failed",
                Message = "Lisans kurtarma servisi geçerli bir cevap vermedi."
            };
        }
        // The status is known to be successful at this point, so Ok reduces to the gateway's own
        // flag.
        parsed.Ok = parsed.Ok && response.IsSuccessStatusCode;
        // Only NoEntitlement with Ok false is rewritten, and other failed statuses pass through
        // unchanged.
        if (!parsed.Ok && LicenseRecoveryStatuses.Is(parsed.Status, "NoEntitlement"))
        {
            // İstek doğrulanmadan gelen yalancı "hak yok" gerçek satın alma kanıtı değildir.
            parsed.Status = "ServiceUnavailable";
            // A gateway-supplied error is kept, and unconfirmed_no_entitlement fills the field
            // only when it is blank.
            parsed.Error = string.IsNullOrWhiteSpace(parsed.Error) ? "unconfirmed_no_entitlement" : parsed.Error;
        }
        return parsed;
    }

    public async Task<LicenseGatewayDownloadResult> DownloadLicenseAsync(string licenseId, ActivationRequestPayload request, CancellationToken cancellationToken = default)
    {
        // A blank licenseId returns a failed result instead of throwing, unlike a null request
        // just below.
        if (string.IsNullOrWhiteSpace(licenseId))
        {
            return LicenseGatewayDownloadResult.Fail("licenseId boş.");
        }

        ArgumentNullException.ThrowIfNull(request);
        OfflineActivationService.NormalizeAndValidate(request);
        // Only the license id plus the identity and proof fields are sent, not the whole request.
        // The id is trimmed, and the other values are sent as NormalizeAndValidate left them.
        var payload = new { licenseId = licenseId.Trim(), requestId = request.RequestId, requestProof = request.RequestProof, productId = request.ProductId, productDeviceId = request.ProductDeviceId, canonicalDeviceId = request.CanonicalDeviceId, canonicalDeviceIdStandard = request.CanonicalDeviceIdStandard, installationId = request.InstallationId, machineFingerprint = request.MachineFingerprint, licenseScope = request.LicenseScope };

        using var response = await _httpClient.PostAsJsonAsync(_options.BuildRouteUri("download"), payload, LicenseJson.Options, cancellationToken).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // On HTTP failure the raw reply body goes into the message unchanged.
            return LicenseGatewayDownloadResult.Fail($"Gateway download HTTP {(int)response.StatusCode}: {raw}");
        }

        // A successful status whose body does not parse as LicensePayload is still reported as a
        // failure.
        var license = SafeDeserialize<LicensePayload>(raw);
        return license is null
            ? LicenseGatewayDownloadResult.Fail("Lisans JSON okunamadı.")
            : LicenseGatewayDownloadResult.Ok(license);
    }

    public async Task<LicenseGatewayDownloadResult> PullApprovedLicenseAsync(ActivationRequestPayload request, CancellationToken cancellationToken = default)
    {
        // GetStatusAsync runs NormalizeAndValidate on the request, so no separate check is made
        // here.
        var status = await GetStatusAsync(request, cancellationToken).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(status.RequestId))
        {
            // The caller's request object is mutated, so the following download and any later
            // acknowledgment use the id the gateway reported.
            request.RequestId = status.RequestId.Trim();
        }

        // A license returned inline with the status saves the download round trip.
        if (status.License is not null)
        {
            return LicenseGatewayDownloadResult.Ok(status.License, status.RequestId, status.EffectiveStatus);
        }

        // Status.Ok is never checked, so a failed status query ends here too, with status, message
        // and error combined into one text.
        if (string.IsNullOrWhiteSpace(status.LicenseId))
        {
            return LicenseGatewayDownloadResult.Fail($"Onaylı licenseId yok. Status={status.EffectiveStatus}; Message={status.Message}; Error={status.Error}");
        }

        var downloaded = await DownloadLicenseAsync(status.LicenseId, request, cancellationToken).ConfigureAwait(false);
        // A successful download is rewrapped to carry the status reply's request id and effective
        // status, which RequiresActivationAck reads. A failed download is returned as is.
        return downloaded.Success && downloaded.License is not null
            ? LicenseGatewayDownloadResult.Ok(downloaded.License, status.RequestId, status.EffectiveStatus)
            : downloaded;
    }


    /// <summary>
    /// Sunucuya lisansın iki lokal kopyaya da aynı içerikle yazıldığını bildirir.
    /// </summary>
    public async Task<LicenseGatewayActivationAckResult> AcknowledgeActivationAsync(
        LicensePayload license,
        ActivationRequestPayload currentRequest,
        string requestId,
        string requestProof,
        LicenseFileCopyProof proof,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(license);
        ArgumentNullException.ThrowIfNull(currentRequest);
        OfflineActivationService.NormalizeAndValidate(currentRequest);
        ArgumentNullException.ThrowIfNull(proof);
        if (string.IsNullOrWhiteSpace(requestId))
        {
            throw new InvalidOperationException("Aktivasyon ACK için RequestId zorunlu.");
        }
        // Same 64-hex-character rule as recovery. The proof is upper-cased before sending, so
        // upper and lower case inputs produce the same payload.
        if (string.IsNullOrWhiteSpace(requestProof)
            || requestProof.Length != 64
            || requestProof.Any(ch => !Uri.IsHexDigit(ch)))
        {
            throw new InvalidOperationException("Aktivasyon ACK için 256-bit RequestProof zorunlu.");
        }
        // A failed copy proof throws before any request, so mismatched local copies are never
        // acknowledged. Both digests still travel in the payload for the server to compare.
        if (!proof.IsValid)
        {
            throw new InvalidOperationException("Aktivasyon ACK gönderilmedi: iki lisans kopyası aynı değil.");
        }

        var payload = new
        {
            requestId = requestId.Trim(),
            requestProof = requestProof.Trim().ToUpperInvariant(),
            licenseId = license.LicenseId,
            productId = currentRequest.ProductId,
            productDeviceId = currentRequest.ProductDeviceId,
            canonicalDeviceId = currentRequest.CanonicalDeviceId,
            canonicalDeviceIdStandard = currentRequest.CanonicalDeviceIdStandard,
            installationId = currentRequest.InstallationId,
            machineFingerprint = currentRequest.MachineFingerprint,
            licenseScope = currentRequest.LicenseScope,
            primarySha256 = proof.PrimarySha256,
            mirrorSha256 = proof.MirrorSha256
        };

        using var response = await _httpClient
            .PostAsJsonAsync(_options.BuildRouteUri("activation-ack"), payload, LicenseJson.Options, cancellationToken)
            .ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var parsed = SafeDeserialize<LicenseGatewayActivationAckResult>(raw)
            ?? new LicenseGatewayActivationAckResult { Error = "activation_ack_json_parse_failed", Message = raw };
        // Confirmation needs three things: HTTP success, ok in the body and acknowledged in the
        // body.
        parsed.Ok = response.IsSuccessStatusCode && parsed.Ok && parsed.Acknowledged;
        if (!parsed.Ok && string.IsNullOrWhiteSpace(parsed.Error))
        {
            parsed.Error = response.IsSuccessStatusCode
                ? "activation_ack_not_confirmed"
                : $"http_{(int)response.StatusCode}_{response.StatusCode}";
        }
        return parsed;
    }

    /// <summary>
    /// Any exception during parsing, including on empty or malformed JSON, yields default(T). That
    /// is null for the reference result types used here, and each caller replaces it with its own
    /// failure result.
    /// </summary>
    private static T? SafeDeserialize<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, LicenseJson.Options);
        }
        catch
        {
            return default;
        }
    }
}

/// <summary>
/// Holds the gateway's reply to a request or renewal. JSON properties with no matching member are
/// kept in Extra instead of being dropped.
/// </summary>
public sealed class LicenseGatewayRequestResult
{
    public bool Ok { get; set; }
    public bool Received { get; set; }
    public string RequestId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public DateTimeOffset? TimeUtc { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class LicenseGatewayStatusResult
{
    public bool Ok { get; set; }
    public bool Known { get; set; }

    public string Status { get; set; } = string.Empty;

    public bool Active { get; set; }
    public string LicenseStatus { get; set; } = string.Empty;
    public bool CanRequestActivation { get; set; }
    public string Message { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public LicensePayload? License { get; set; }
    public string Error { get; set; } = string.Empty;
    public DateTimeOffset? ServerTimeUtc { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Status wins over LicenseStatus. For example, Status " " and LicenseStatus " Active " give
    /// "Active".
    /// </summary>
    public string EffectiveStatus
    {
        get
        {
            return FirstNonEmpty(Status, LicenseStatus);
        }
    }

    /// <summary>
    /// Can be true even when Ok is false, because it looks only at the Active flag and the
    /// effective status text.
    /// </summary>
    public bool IsApprovedLike => Active || LicenseStatusText.IsActive(EffectiveStatus)
        || LicenseStatusText.IsIssuedWaitingPull(EffectiveStatus);

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}

/// <summary>
/// The Ok and Fail factories set Message themselves. Fail leaves License null and RequestId and
/// Status empty.
/// </summary>
public sealed class LicenseGatewayDownloadResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string RequestId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public LicensePayload? License { get; init; }

    /// <summary>
    /// Depends on Status, which PullApprovedLicenseAsync fills from the status reply. A plain
    /// DownloadLicenseAsync result has an empty Status.
    /// </summary>
    public bool RequiresActivationAck => LicenseStatusText.IsIssuedWaitingPull(Status);

    /// <summary>
    /// Null request ids or statuses become empty strings, and non-null ones are trimmed.
    /// </summary>
    public static LicenseGatewayDownloadResult Ok(LicensePayload license, string requestId = "", string status = "") => new()
    {
        Success = true,
        License = license,
        RequestId = requestId?.Trim() ?? string.Empty,
        Status = status?.Trim() ?? string.Empty,
        Message = "Lisans indirildi."
    };

    public static LicenseGatewayDownloadResult Fail(string message) => new()
    {
        Success = false,
        Message = message
    };
}

public sealed class LicenseGatewayActivationAckResult
{
    public bool Ok { get; set; }
    public bool Acknowledged { get; set; }
    public bool Idempotent { get; set; }
    public string ActivationAckId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class LicenseGatewayOptions
{
    /// <summary>
    /// The same address is also the fallback in BuildRouteUri when this property is blank.
    /// </summary>
    public string GatewayBaseUrl { get; set; } = "https://gateway.example/license-api/index.php";

    public bool AllowUnsignedLicenseForDevelopment { get; set; } = false;

    public string AdminToken { get; set; } = string.Empty;
    /// <summary>
    /// Used only when the gateway client creates its own HttpClient.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(12);
    public string PublicKeyPem { get; set; } = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvkDkOoGQ30vsE0hOoQPl\nCaxEv7c4YnhceV2+GYg+nr2TX8wbR2E3a/fMp8LLw4JLuEGE+yY8zV2XZtvLbb4m\nikaG8AkNsIYOEjM5EDusOxF9afMohJvs53GRgkl2Qb3522MtTgMsgV0gI7Exb9zU\nSB9kw/aMc1vRpQuYq3Njxnm4KIMTIl/ke1OB4PF2Rx0Ws60E6E3SSxQ5Z0iFgfFN\nOU8HahJXYyb/HbK/zbSHFCrNR38kJBBDMndg8HDECALms8MgZAFgHxjpFj1QJxMx\np62GIDAh10W2ZNmpJMMj7hFhEANSED5tcbzThfLuz7BLag/F8j1bJRPNZUvRAPpH\nxQIDAQAB\n-----END PUBLIC KEY-----";

    public Uri BuildRouteUri(string route)
    {
        var baseUrl = string.IsNullOrWhiteSpace(GatewayBaseUrl)
            ? "https://gateway.example/license-api/index.php"
            : GatewayBaseUrl.Trim();

        // index.php is appended only when the base has no query string and does not already end
        // with it, case-insensitively.
        if (!baseUrl.Contains("?", StringComparison.Ordinal) && !baseUrl.TrimEnd('/').EndsWith("/index.php", StringComparison.OrdinalIgnoreCase))
        {
            baseUrl = baseUrl.TrimEnd('/') + "/index.php";
        }

        var separator = baseUrl.Contains('?') ? "&" : "?";
        // Slashes around the route are stripped and the rest is escaped, so "/activation-ack/"
        // becomes route=activation-ack.
        return new Uri(baseUrl.TrimEnd('/') + separator + "route=" + Uri.EscapeDataString(route.Trim('/')));
    }

    /// <summary>
    /// An explicit AdminToken wins after trimming. Otherwise the three environment variables are
    /// tried in order.
    /// </summary>
    public string ResolveAdminToken()
    {
        if (!string.IsNullOrWhiteSpace(AdminToken))
        {
            return AdminToken.Trim();
        }

        // The ?? chain stops at the first variable that is set at all, even when it is blank. A
        // blank earlier variable then leads to an empty token rather than falling through to a
        // later one.
        var envToken = Environment.GetEnvironmentVariable("JT_LICENSE_ADMIN_TOKEN")
            ?? Environment.GetEnvironmentVariable("RalroRo__LicenseAdminToken")
            ?? Environment.GetEnvironmentVariable("RalroRo_LicenseAdminToken");

        if (!string.IsNullOrWhiteSpace(envToken))
        {
            return envToken.Trim();
        }

        return string.Empty;
    }
}
