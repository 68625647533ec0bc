using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

/// <summary>
/// Builds, validates and stores offline activation requests as JSON files under per-product
/// Pending, Sent and Failed folders.
/// </summary>
public sealed class OfflineActivationService
{
    /// <summary>
    /// Web defaults give camelCase names; case-insensitive reading lets hand-edited or differently
    /// cased request files still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly OfflineActivationPaths _paths;

    public OfflineActivationService(OfflineActivationPaths? paths = null)
    {
        // With no paths given, OfflineActivationPaths receives two nulls and its own defaults
        // apply.
        _paths = paths ?? new OfflineActivationPaths(null, null);
    }

    public OfflineActivationPaths Paths => _paths;

    public ActivationRequestPayload CreateRequest(
        ProductLicenseProfile profile,
        string machineFingerprint,
        string clientVersion,
        string companyName = "",
        string contactName = "",
        string contactPhone = "",
        string contactEmail = "",
        string notes = "",
        int requestedDurationDays = 365,
        bool renewalRequested = false,
        DeviceIdentityEvidence? deviceIdentityOverride = null)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var now = DateTimeOffset.UtcNow;
        // Fingerprint is trimmed and upper-cased before ProductDeviceId is derived, so the same
        // machine gives the same ID whatever the caller's casing.
        var fingerprint = (machineFingerprint ?? string.Empty).Trim().ToUpperInvariant();
        var installation = ProductIdentityService.LoadOrCreate(profile);
        var deviceEvidence = deviceIdentityOverride ?? MachineFingerprintProvider.CreateIdentityEvidence();
        // Refuses to create a request at all when device evidence is weak, rather than sending one
        // that cannot be bound to a device.
        if (!deviceEvidence.HasSufficientEvidence)
        {
            throw new InvalidOperationException("Güvenli cihaz kanıtı üretilemedi; yeni müşteri talebi oluşturulmadı.");
        }
        // RequestProof is 32 random bytes as 64 hex characters, exactly the length and alphabet
        // NormalizeAndValidate demands.
        return new ActivationRequestPayload
        {
            RequestId = BuildRequestId(profile.ProductRole, now),
            RequestProof = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            ProductId = profile.ProductId.ToString("D"),
            ProductDeviceId = ProductIdentityService.CreateProductDeviceId(profile.ProductId, fingerprint),
            CanonicalDeviceId = deviceEvidence.CanonicalDeviceId,
            CanonicalDeviceIdStandard = deviceEvidence.Standard,
            DeviceIdentityStandard = deviceEvidence.Standard,
            DeviceAliases = deviceEvidence.Aliases,
            InstallationId = installation.InstallationId,
            ProductRole = profile.ProductRole,
            DeploymentMode = profile.DeploymentMode,
            UsageType = profile.UsageType,
            LicenseScope = profile.LicenseScope,
            DisplayName = profile.DisplayName,
            ClientVersion = (clientVersion ?? string.Empty).Trim(),
            MachineName = Environment.MachineName,
            MachineFingerprint = fingerprint,
            OsInfo = Environment.OSVersion.VersionString,
            UserName = Environment.UserName,
            CompanyName = (companyName ?? string.Empty).Trim(),
            RequestedEdition = profile.DefaultEdition,
            RequestedDurationDays = requestedDurationDays <= 0 ? 365 : requestedDurationDays,
            RequestCreatedAtUtc = now,
            ContactName = (contactName ?? string.Empty).Trim(),
            ContactPhone = (contactPhone ?? string.Empty).Trim(),
            ContactEmail = (contactEmail ?? string.Empty).Trim(),
            Notes = (notes ?? string.Empty).Trim(),
            RenewalRequested = renewalRequested,
            RequestType = renewalRequested ? "Renewal" : "NewCustomer"
        };
    }

    /// <summary>
    /// Normalizes first so the file name is built from the cleaned role and RequestId; never
    /// overwrites an existing pending file.
    /// </summary>
    public async Task<string> SavePendingAsync(ActivationRequestPayload request, CancellationToken cancellationToken = default)
    {
        NormalizeAndValidate(request);
        _paths.EnsureProduct(request.ProductRole);
        var fileName = BuildRequestFileName(request);
        var path = Path.Combine(_paths.PendingRequests(request.ProductRole), fileName);
        path = UniquePath(path);
        await WriteJsonAtomicAsync(path, request, cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Replaces the local RequestId with the one the gateway assigned and rewrites the same pending
    /// file in place; the file name keeps the old ID suffix.
    /// </summary>
    public async Task<string> RebindPendingRequestIdAsync(
        string pendingPath,
        ActivationRequestPayload request,
        string gatewayRequestId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var canonicalRequestId = (gatewayRequestId ?? string.Empty).Trim();
        // Gateway IDs outside 8 to 160 characters after trimming are rejected before anything is
        // touched.
        if (canonicalRequestId.Length is < 8 or > 160)
        {
            throw new InvalidOperationException("Gateway kanonik RequestId geçersiz.");
        }

        NormalizeAndValidate(request);
        // The trailing separator stops a sibling folder such as "Pending2" from passing the prefix
        // check against "Pending".
        var pendingRoot = Path.GetFullPath(_paths.PendingRequests(request.ProductRole))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var exactPath = Path.GetFullPath(pendingPath ?? string.Empty);
        // Only an existing .json file inside this product's pending folder may be rewritten; the
        // comparison ignores case.
        if (!exactPath.StartsWith(pendingRoot, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetExtension(exactPath), ".json", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(exactPath))
        {
            throw new InvalidOperationException("Pending talep yolu güvenli ürün klasörüyle eşleşmiyor.");
        }

        // On any failure the caller's object gets its old RequestId back, so memory and disk stay
        // in agreement.
        var previousRequestId = request.RequestId;
        request.RequestId = canonicalRequestId;
        try
        {
            NormalizeAndValidate(request);
            await WriteJsonAtomicAsync(exactPath, request, cancellationToken).ConfigureAwait(false);
            return exactPath;
        }
        catch
        {
            request.RequestId = previousRequestId;
            throw;
        }
    }

    /// <summary>
    /// Keeps a separate copy of each send attempt, wrapped with the local outcome, the gateway's
    /// reply and the storage time.
    /// </summary>
    public async Task<string> SaveOutcomeCopyAsync(ActivationRequestPayload request, bool sent, object? gatewayResult = null, CancellationToken cancellationToken = default)
    {
        NormalizeAndValidate(request);
        _paths.EnsureProduct(request.ProductRole);
        var directory = sent ? _paths.SentRequests(request.ProductRole) : _paths.FailedRequests(request.ProductRole);
        // "REQ-X-…-ABC123.json" becomes "REQ-X-…-ABC123.sent.json" or ".failed.json".
        var baseName = BuildRequestFileName(request).Replace(".json", sent ? ".sent.json" : ".failed.json", StringComparison.OrdinalIgnoreCase);
        var path = UniquePath(Path.Combine(directory, baseName));
        var envelope = new OfflineActivationRequestEnvelope
        {
            Request = request,
            LocalStatus = sent ? "Sent" : "Failed",
            GatewayResult = gatewayResult,
            StoredUtc = DateTimeOffset.UtcNow
        };
        await WriteJsonAtomicAsync(path, envelope, cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Example: role "server" at 14:05:09 UTC on a given day gives "REQ-SERVER-yyyyMMdd-140509-"
    /// plus six upper-case hex characters.
    /// </summary>
    public static string BuildRequestId(string productRole, DateTimeOffset createdUtc)
        => $"REQ-{OfflineActivationPaths.Safe(productRole).ToUpperInvariant()}-{createdUtc.UtcDateTime:yyyyMMdd-HHmmss}-" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();

    public static string BuildRequestFileName(ActivationRequestPayload request)
    {
        var role = OfflineActivationPaths.Safe(request.ProductRole).ToUpperInvariant();
        var stamp = (request.RequestCreatedAtUtc == default ? DateTimeOffset.UtcNow : request.RequestCreatedAtUtc).UtcDateTime.ToString("yyyyMMdd-HHmmss");
        // Takes the text after the last dash of RequestId, so "REQ-SERVER-20240101-140509-A1B2C3"
        // yields "A1B2C3".
        var id = request.RequestId.Split('-', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        return $"REQ-{role}-{stamp}-{OfflineActivationPaths.Safe(id)}.json";
    }

    /// <summary>
    /// Mutates the request in place into canonical form, then throws listing every field still
    /// missing or malformed.
    /// </summary>
    public static void NormalizeAndValidate(ActivationRequestPayload request)
    {
        ArgumentNullException.ThrowIfNull(request);

        request.ProductRole = LicenseScopeBuilder.NormalizeToken(request.ProductRole);
        request.DeploymentMode = LicenseScopeBuilder.NormalizeToken(request.DeploymentMode);
        request.UsageType = LicenseScopeBuilder.NormalizeUsageType(request.UsageType);
        // LicenseScope is always rebuilt from the three normalized tokens, so a stored scope value
        // is never trusted as given.
        request.LicenseScope = LicenseScopeBuilder.Build(request.ProductRole, request.DeploymentMode, request.UsageType);
        request.MachineFingerprint = (request.MachineFingerprint ?? string.Empty).Trim().ToUpperInvariant();
        request.ProductId = (request.ProductId ?? string.Empty).Trim();
        request.ProductDeviceId = (request.ProductDeviceId ?? string.Empty).Trim().ToUpperInvariant();
        request.CanonicalDeviceId = (request.CanonicalDeviceId ?? string.Empty).Trim().ToUpperInvariant();
        request.CanonicalDeviceIdStandard = string.IsNullOrWhiteSpace(request.CanonicalDeviceIdStandard) ? "JT-CANONICAL-DEVICE-ID-V3" : request.CanonicalDeviceIdStandard.Trim().ToUpperInvariant();
        request.DeviceIdentityStandard = string.IsNullOrWhiteSpace(request.DeviceIdentityStandard) ? request.CanonicalDeviceIdStandard : request.DeviceIdentityStandard.Trim().ToUpperInvariant();
        request.DeviceAliases ??= [];
        // Keeps only aliases with a 64-character hex hash and drops duplicates by kind plus hash,
        // ignoring case; the first of each pair wins.
        request.DeviceAliases = request.DeviceAliases
            .Where(x => x is not null && x.ValueHash?.Length == 64 && x.ValueHash.All(Uri.IsHexDigit))
            .GroupBy(x => (x.Kind ?? string.Empty) + "|" + x.ValueHash, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToList();
        request.InstallationId = (request.InstallationId ?? string.Empty).Trim();
        request.ClientVersion = (request.ClientVersion ?? string.Empty).Trim();
        // A blank RequestId gets a fresh one, so validation never fails on RequestId itself.
        request.RequestId = string.IsNullOrWhiteSpace(request.RequestId) ? BuildRequestId(request.ProductRole, DateTimeOffset.UtcNow) : request.RequestId.Trim();
        request.SourceRequestId = (request.SourceRequestId ?? string.Empty).Trim();
        request.RequestProof = (request.RequestProof ?? string.Empty).Trim().ToUpperInvariant();
        // Must run before the file name is built, otherwise the name's time stamp and the stored
        // creation time could differ.
        if (request.RequestCreatedAtUtc == default) request.RequestCreatedAtUtc = DateTimeOffset.UtcNow;

        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(request.ProductRole)) missing.Add(nameof(request.ProductRole));
        if (string.IsNullOrWhiteSpace(request.DeploymentMode)) missing.Add(nameof(request.DeploymentMode));
        if (string.IsNullOrWhiteSpace(request.UsageType)) missing.Add(nameof(request.UsageType));
        if (string.IsNullOrWhiteSpace(request.MachineFingerprint)) missing.Add(nameof(request.MachineFingerprint));
        if (string.IsNullOrWhiteSpace(request.ClientVersion)) missing.Add(nameof(request.ClientVersion));
        if (request.RequestProof.Length != 64 || request.RequestProof.Any(ch => !Uri.IsHexDigit(ch))) missing.Add(nameof(request.RequestProof));
        if (!Guid.TryParse(request.ProductId, out _)) missing.Add(nameof(request.ProductId));
        if (string.IsNullOrWhiteSpace(request.ProductDeviceId)) missing.Add(nameof(request.ProductDeviceId));
        if (request.CanonicalDeviceId.Length != 64 || request.CanonicalDeviceId.Any(ch => !Uri.IsHexDigit(ch))) missing.Add(nameof(request.CanonicalDeviceId));
        if (!Guid.TryParse(request.InstallationId, out _)) missing.Add(nameof(request.InstallationId));
        if (missing.Count > 0)
        {
            throw new InvalidOperationException("FAZ216 request zorunlu alan eksik: " + string.Join(", ", missing));
        }
    }

    /// <summary>
    /// Appends -2, -3 … up to -9999, then falls back to a GUID suffix; existence is checked, not
    /// reserved, so two concurrent writers can still pick the same name.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 2; i < 10000; i++)
        {
            var candidate = Path.Combine(directory, $"{stem}-{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }

        return Path.Combine(directory, $"{stem}-{Guid.NewGuid():N}{ext}");
    }

    /// <summary>
    /// Writes to a unique temp file with write-through and a disk flush, then swaps it in, so
    /// readers never see a half-written JSON file.
    /// </summary>
    private static async Task WriteJsonAtomicAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var backup = path + ".bak";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }

        try
        {
            if (File.Exists(path))
            {
                // Replace keeps the previous version as path.bak; each later rewrite overwrites
                // that backup.
                File.Replace(temp, path, backup, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temp, path);
            }
        }
        finally
        {
            // Removes the temp file only when the swap failed; after a successful move or replace
            // it no longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

/// <summary>
/// Shape of the stored Sent and Failed copies.
/// </summary>
public sealed class OfflineActivationRequestEnvelope
{
    public ActivationRequestPayload Request { get; set; } = new();
    public string LocalStatus { get; set; } = string.Empty;
    public object? GatewayResult { get; set; }
    public DateTimeOffset StoredUtc { get; set; } = DateTimeOffset.UtcNow;
}
