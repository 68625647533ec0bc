using System.Net.Http.Json;
using System.Text.Json;
using RalroRo.Licensing.Core;

namespace RalroRo.MerkeziLisans;

/// <summary>
/// Offline-first central licence runtime: decides from the locally stored, server-signed licence and
/// its state; the network is only used for the health ping (which may carry a signed revocation
/// command) and the activation acknowledgement. Unsigned licences are never accepted.
/// </summary>
public sealed class MerkeziLisansClient
{
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromHours(1);
    private readonly MerkeziLisansOptions _options;
    private readonly MerkeziLisansStorage _storage;

    public MerkeziLisansClient(MerkeziLisansOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _storage = new MerkeziLisansStorage(options);
    }

    public async Task<MerkeziLisansResult> EvaluateLocalAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        MerkeziLisansDocument? document;
        try
        {
            document = await _storage.LoadLicenseAsync(cancellationToken).ConfigureAwait(false);
            if (document is not null && await _storage.LicenseCopiesDifferAsync(cancellationToken).ConfigureAwait(false))
                return Fail(MerkeziLisansStatus.StorageTampered, "Merkezi lisansın iki kopyası birbirini tutmuyor.", document);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return Fail(MerkeziLisansStatus.StorageTampered, "Merkezi lisans dosyası okunamadı veya bozulmuş.");
        }

        if (document is null)
        {
            // Older licence files are left to the caller's own verifier (LicenseStartupGate asks it
            // only when this decision is Unknown).
            return _options.GetAdditionalLicenseArtifactPaths().Any(File.Exists)
                ? Fail(MerkeziLisansStatus.Unknown, "Merkezi lisans kaydı yok; yerel lisans dosyası ayrıca denetlenmeli.")
                : Fail(MerkeziLisansStatus.MissingLicense, "Merkezi lisans bulunamadı. Lisans aktivasyonu gerekli.");
        }

        MerkeziLisansState state;
        try
        {
            state = await _storage.LoadStateAsync(cancellationToken).ConfigureAwait(false) ?? new MerkeziLisansState();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return Fail(MerkeziLisansStatus.StateTampered, "Merkezi lisans state dosyası bozulmuş.", document);
        }

        var result = await DecideAsync(document, state, now, cancellationToken).ConfigureAwait(false);
        // A clock found running behind never moves LastSeenUtc back; once the clock is right again
        // the flag clears.
        state.ClockTamperSuspected = result.Status is MerkeziLisansStatus.StateTampered;
        if (!state.ClockTamperSuspected)
        {
            state.LastSeenUtc = now;
        }

        if (result.CanRun)
        {
            state.LastValidatedLicenseId = document.LicenseId;
            state.LastValidatedValidFromUtc = document.ValidFromUtc;
            state.LastValidatedValidUntilUtc = document.ValidUntilUtc;
            state.LastValidatedIsLifetime = document.IsLifetime;
            state.LastLicenseHash = LicenseSignatureVerifier.ComputeDocumentHash(document);
        }

        await _storage.SaveStateAsync(state, cancellationToken).ConfigureAwait(false);
        return result;
    }

    private async Task<MerkeziLisansResult> DecideAsync(MerkeziLisansDocument document, MerkeziLisansState state, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (!LicenseSignatureVerifier.Verify(document, _options.PublicKeyPem, allowUnsignedForDevelopment: false))
            return Fail(MerkeziLisansStatus.InvalidSignature, "Merkezi lisans imzası doğrulanamadı.", document);
        if (now < state.LastSeenUtc - ClockRollbackTolerance)
            return Fail(MerkeziLisansStatus.StateTampered, "Sistem saati son kullanımdan geriye alınmış görünüyor.", document);
        if (!Same(document.ProductCode, _options.ProductCode)
            || (!string.IsNullOrWhiteSpace(_options.ProductId) && !string.IsNullOrWhiteSpace(document.ProductId) && !Same(document.ProductId, _options.ProductId)))
            return Fail(MerkeziLisansStatus.ProductMismatch, "Merkezi lisans bu ürün için düzenlenmemiş.", document);
        if (!Same(document.ProductScope, _options.ProductScope))
            return Fail(MerkeziLisansStatus.ScopeMismatch, "Merkezi lisans kapsamı bu kurulumla eşleşmiyor.", document);
        if (!Same(document.MachineFingerprint, _options.GetMachineFingerprint()) || !CanonicalDeviceMatches(document))
            return Fail(MerkeziLisansStatus.MachineFingerprintMismatch, "Merkezi lisans bu bilgisayar için düzenlenmemiş.", document);
        if (Same(document.Status, "revoked"))
            return Fail(MerkeziLisansStatus.Revoked, "Merkezi lisans iptal edilmiş.", document);
        if (!Same(document.Status, "active"))
            return Fail(MerkeziLisansStatus.ServerRejected, "Merkezi lisans durumu etkin değil: " + document.Status, document);
        if (state.RevokedAtUtc is not null)
        {
            // After a verified revocation only a different, verified licence may run again.
            // The stored command is verified again, so an unreadable or edited file keeps the revocation.
            MerkeziLisansRevocationCommand? command = null;
            try
            {
                command = await _storage.LoadRevocationCommandAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                command = null;
            }

            if (!MerkeziLisansRevocationVerifier.VerifyAuthoritySignature(command, _options.PublicKeyPem, now, out _)
                || !MerkeziLisansReactivationPolicy.TryValidate(command, true, document.LicenseId, out _))
                return Fail(MerkeziLisansStatus.Revoked, "Bu bilgisayardaki lisans merkezden iptal edildi.", document);
        }

        if (!document.IsLifetime && (document.ValidUntilUtc is null || document.ValidUntilUtc <= now))
            return Fail(MerkeziLisansStatus.Expired, "Merkezi lisansın süresi dolmuş.", document);
        if (document.ValidFromUtc > now.Add(ClockRollbackTolerance))
            return Fail(MerkeziLisansStatus.StateTampered, "Merkezi lisans başlangıcı sistem saatinin ilerisinde.", document);

        int? days = document.IsLifetime ? null : (int)Math.Ceiling((document.ValidUntilUtc!.Value - now).TotalDays);
        var warn = days is not null && days <= _options.WarningDaysBeforeExpiry;
        return new MerkeziLisansResult
        {
            Status = MerkeziLisansStatus.Valid,
            CanRun = true,
            IsLifetime = document.IsLifetime,
            DaysRemaining = days,
            ShouldShowExpiryWarning = warn,
            ShouldOfferRenewalRequest = warn,
            LicenseId = document.LicenseId,
            CustomerName = document.CustomerName,
            CompanyName = document.CompanyName,
            ValidFromUtc = document.ValidFromUtc,
            ValidUntilUtc = document.ValidUntilUtc,
            Message = warn ? $"Merkezi lisans geçerli; {days} gün kaldı." : "Merkezi lisans geçerli."
        };
    }

    /// <summary>Stores a licence pulled from the server after verifying its signature and binding.</summary>
    public async Task<MerkeziLisansCopyProof> SavePulledLicenseAsync(MerkeziLisansDocument document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!LicenseSignatureVerifier.Verify(document, _options.PublicKeyPem, allowUnsignedForDevelopment: false))
            throw new InvalidDataException("Merkezi lisans imzası doğrulanamadı; kaydedilmedi.");
        if (!Same(document.ProductCode, _options.ProductCode) || !Same(document.ProductScope, _options.ProductScope))
            throw new InvalidDataException("Merkezi lisans bu ürün/kapsam için değil; kaydedilmedi.");
        if (!Same(document.MachineFingerprint, _options.GetMachineFingerprint()))
            throw new InvalidDataException("Merkezi lisans bu bilgisayar için değil; kaydedilmedi.");
        var proof = await _storage.SaveLicenseAsync(document, cancellationToken).ConfigureAwait(false);
        if (!proof.IsValid)
            throw new IOException("Merkezi lisansın iki kopyası aynı yazılamadı.");
        return proof;
    }

    /// <summary>Stores the licence, then reports both copies to the server; an unconfirmed ACK throws.</summary>
    public async Task<MerkeziLisansCopyProof> SavePulledLicenseAndAcknowledgeAsync(
        MerkeziLisansDocument document,
        string requestId,
        string requestProof,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(requestId))
            throw new InvalidOperationException("Aktivasyon ACK için RequestId zorunlu.");
        var proof = await SavePulledLicenseAsync(document, cancellationToken).ConfigureAwait(false);
        var payload = new
        {
            requestId = requestId.Trim(),
            requestProof = (requestProof ?? string.Empty).Trim().ToUpperInvariant(),
            licenseId = document.LicenseId,
            productId = FirstNonEmpty(document.ProductId, _options.ProductId),
            productDeviceId = _options.GetProductDeviceId(),
            canonicalDeviceId = document.CanonicalDeviceId,
            installationId = _options.GetInstallationId(),
            machineFingerprint = _options.GetMachineFingerprint(),
            licenseScope = _options.ProductScope,
            primarySha256 = proof.PrimarySha256,
            mirrorSha256 = proof.MirrorSha256
        };
        using var http = CreateHttpClient();
        using var response = await http.PostAsJsonAsync(RouteUri("activation-ack"), payload, cancellationToken).ConfigureAwait(false);
        var envelope = await ReadEnvelopeAsync(response, cancellationToken).ConfigureAwait(false);
        var acknowledged = envelope?.Extra is { } extra && extra.TryGetValue("acknowledged", out var value) && value.ValueKind == JsonValueKind.True;
        if (!response.IsSuccessStatusCode || envelope is null || !envelope.Ok || !acknowledged)
            throw new InvalidOperationException("Merkezi lisans aktivasyon ACK sunucu tarafından onaylanmadı: HTTP " + (int)response.StatusCode);
        return proof;
    }

    /// <summary>
    /// Sends the minimum telemetry at most once per HealthPingIntervalHours. A signed revocation
    /// command in the answer that verifies for this device and licence is recorded and passed to
    /// VerifiedRevocationCallback. Network and server errors never throw.
    /// </summary>
    public async Task<MerkeziLisansRevocationCheckResult> TrySendHealthPingAsync(string appVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_options.HealthPingEnabled || string.IsNullOrWhiteSpace(_options.GatewayBaseUrl))
                return MerkeziLisansRevocationCheckResult.Continue("health_ping_disabled");
            var state = await _storage.LoadStateAsync(cancellationToken).ConfigureAwait(false) ?? new MerkeziLisansState();
            var now = DateTimeOffset.UtcNow;
            if (state.LastHealthPingUtc is { } last && now - last < TimeSpan.FromHours(_options.HealthPingIntervalHours) && now >= last)
                return MerkeziLisansRevocationCheckResult.Continue("health_ping_not_due");

            var local = await EvaluateLocalAsync(cancellationToken).ConfigureAwait(false);
            var document = await _storage.LoadLicenseAsync(cancellationToken).ConfigureAwait(false);
            var ping = new MerkeziLisansHealthPing
            {
                ProductId = FirstNonEmpty(document?.ProductId, _options.ProductId),
                ProductDeviceId = _options.GetProductDeviceId(),
                CanonicalDeviceId = SafeCanonicalDeviceId(),
                InstallationId = _options.GetInstallationId(),
                ProductCode = _options.ProductCode,
                ProductScope = _options.ProductScope,
                LicenseId = document?.LicenseId ?? string.Empty,
                AppVersion = appVersion ?? string.Empty,
                MachineFingerprint = _options.GetMachineFingerprint(),
                LocalTimeUtc = now,
                RuntimeStatus = local.Status.ToString(),
                DaysRemaining = local.DaysRemaining,
                IsLifetime = local.IsLifetime
            };
            using var http = CreateHttpClient();
            using var response = await http.PostAsJsonAsync(RouteUri("health-ping"), ping, cancellationToken).ConfigureAwait(false);
            var envelope = await ReadEnvelopeAsync(response, cancellationToken).ConfigureAwait(false);
            state = await _storage.LoadStateAsync(cancellationToken).ConfigureAwait(false) ?? state;
            state.LastHealthPingUtc = now;
            var decision = await ApplyRevocationAsync(envelope?.RevocationCommand, document, state, now, cancellationToken).ConfigureAwait(false);
            await _storage.SaveStateAsync(state, cancellationToken).ConfigureAwait(false);
            return decision;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or JsonException or UriFormatException)
        {
            return MerkeziLisansRevocationCheckResult.Continue("health_ping_failed: " + ex.Message);
        }
    }

    private async Task<MerkeziLisansRevocationCheckResult> ApplyRevocationAsync(
        MerkeziLisansRevocationCommand? command,
        MerkeziLisansDocument? document,
        MerkeziLisansState state,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (command is null)
            return MerkeziLisansRevocationCheckResult.Continue("no_revocation_command");
        if (!MerkeziLisansRevocationVerifier.Verify(command, _options, document, now, out var error))
            return MerkeziLisansRevocationCheckResult.Continue(error);
        if (command.SequenceNumber <= state.LastRevocationSequence)
            return MerkeziLisansRevocationCheckResult.Continue("revocation_sequence_replayed");

        await _storage.SaveRevocationCommandAsync(command, cancellationToken).ConfigureAwait(false);
        state.LastRevocationSequence = command.SequenceNumber;
        state.LastRevocationCommandId = command.CommandId;
        state.RevokedAtUtc = now;
        var result = new MerkeziLisansRevocationCheckResult(MerkeziLisansOnlineDecision.RevokeAndPurge, "Lisans merkezden iptal edildi.", command);
        if (_options.VerifiedRevocationCallback is { } callback)
            await callback(result).ConfigureAwait(false);
        return result;
    }

    private bool CanonicalDeviceMatches(MerkeziLisansDocument document)
        => string.IsNullOrWhiteSpace(document.CanonicalDeviceId) || Same(document.CanonicalDeviceId, SafeCanonicalDeviceId())
            || RalroRo.Licensing.Core.MachineFingerprintProvider.MatchesDeviceIdentity(document.CanonicalDeviceId, document.CanonicalDeviceIdStandard);

    private string SafeCanonicalDeviceId()
    {
        try
        {
            return _options.GetCanonicalDeviceId();
        }
        catch
        {
            return string.Empty;
        }
    }

    private Uri RouteUri(string route) => new LicenseGatewayOptions { GatewayBaseUrl = _options.GatewayBaseUrl }.BuildRouteUri(route);

    private static HttpClient CreateHttpClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }

    private static async Task<MerkeziLisansStatusEnvelope?> ReadEnvelopeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<MerkeziLisansStatusEnvelope>(raw, MerkeziLisansStorage.JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static MerkeziLisansResult Fail(MerkeziLisansStatus status, string message, MerkeziLisansDocument? document = null) => new()
    {
        Status = status,
        CanRun = false,
        IsLifetime = document?.IsLifetime ?? false,
        LicenseId = document?.LicenseId ?? string.Empty,
        CustomerName = document?.CustomerName ?? string.Empty,
        CompanyName = document?.CompanyName ?? string.Empty,
        ValidFromUtc = document?.ValidFromUtc,
        ValidUntilUtc = document?.ValidUntilUtc,
        Message = message
    };

    private static bool Same(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left) && string.Equals(left.Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
