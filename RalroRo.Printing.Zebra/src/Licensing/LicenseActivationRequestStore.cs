/*
 * Stores license activation requests as JSON files. A new request is saved in a machine-wide
 * pending folder. A request ID returned by the gateway can later be written back into that same
 * pending file. The final result is saved in a sent or failed folder, together with the gateway
 * response. Before a request file in those folders is written, NormalizeForFaz216 fixes the
 * product identity fields and fills or repairs the ID, proof and nonce. Separately, AddAsync and
 * LoadAsync keep a newest-first history of at most 100 entries in activation-requests.json, under
 * the root passed to the constructor.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRo.Printing.Zebra.Storage;

namespace RalroRo.Printing.Zebra.Licensing;

/// <summary>
/// Lisans talep JSON modeli.
/// </summary>
public sealed class ActivationRequest
{
    /// <summary>
    /// These defaults only apply to a freshly built object. NormalizeForFaz216 overwrites
    /// SchemaVersion, the product role, scope and version fields, and DisplayName, whatever a
    /// caller or the deserializer set.
    /// </summary>
    public string SchemaVersion { get; set; } = "LicenseRequestV2";
    public string ProductId { get; set; } = string.Empty;
    public string ProductDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceId { get; set; } = string.Empty;
    public string CanonicalDeviceIdStandard { get; set; } = "JT-CANONICAL-DEVICE-ID-V3";
    public string InstallationId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// Kept only if it is exactly 64 hex digits after trimming and upper-casing. Otherwise
    /// normalization replaces it with 32 random bytes in uppercase hex. The same rule applies to
    /// Nonce.
    /// </summary>
    public string RequestProof { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public string RequestType { get; set; } = "Manual";
    public string CustomerName { get; set; } = string.Empty;
    public string FacilityName { get; set; } = string.Empty;
    public string TrackCode { get; set; } = string.Empty;
    public string ContactName { get; set; } = string.Empty;
    public string ContactPhone { get; set; } = string.Empty;
    public string ContactEmail { get; set; } = string.Empty;
    public string LicenseDurationText { get; set; } = "1 Yıl";
    public string ProgramName { get; set; } = "Etiket Bastırma Programı";
    public string TrackingSystem { get; set; } = "Etiket Bastırma Programı";
    public string IntendedUse { get; set; } = "ETIKET_YAZDIRMA";
    public string ProductName { get; set; } = "RalroRo";
    public string ProductEdition { get; set; } = "Zebra ZT411 Etiket Yazdırma";
    public string ProductRole { get; set; } = "ZebraLabelEditor";
    public string DeploymentMode { get; set; } = "WindowsStandalone";
    public string UsageType { get; set; } = "ETIKET_YAZDIRMA";
    public string LicenseScope { get; set; } = "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA";
    public string MachineFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// Taken from the current environment when the object is constructed. Normalization falls back
    /// to the environment value again only when the field is blank.
    /// </summary>
    public string MachineName { get; set; } = Environment.MachineName;
    public string AppVersion { get; set; } = LicenseProductProfile.AppVersion;
    public string LicenseServerUrl { get; set; } = "https://www.license-server.example";
    public DateTimeOffset RequestedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Note { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    public string OsInfo { get; set; } = Environment.OSVersion.VersionString;
    public string UserName { get; set; } = Environment.UserName;
    public string CompanyName { get; set; } = string.Empty;
    /// <summary>
    /// During normalization a blank edition becomes "Professional", so this "Standard" default
    /// survives only when it is left untouched.
    /// </summary>
    public string RequestedEdition { get; set; } = "Standard";
    /// <summary>
    /// Zero or negative values are turned into 365 by normalization.
    /// </summary>
    public int RequestedDurationDays { get; set; } = 365;
    /// <summary>
    /// Also supplies the timestamp part of the request file name built by BuildRequestFileName.
    /// </summary>
    public DateTimeOffset RequestCreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string CurrentLicenseId { get; set; } = string.Empty;
    public bool RenewalRequested { get; set; }
}

public sealed class LicenseActivationRequestStore
{
    /// <summary>
    /// Web defaults write camelCase property names. Case-insensitive matching still reads files
    /// whose property names are cased differently.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Path of the history file used only by AddAsync and LoadAsync. The pending, sent and failed
    /// folders do not depend on it.
    /// </summary>
    private readonly string _path;

    public LicenseActivationRequestStore(string licenseRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseRoot);
        _path = Path.Combine(licenseRoot, "activation-requests.json");
    }

    /// <summary>
    /// Built from the common application data folder each time it is read, so every user of the
    /// machine shares these folders.
    /// </summary>
    public string StandardRequestsRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalroRo", "Licensing", "Requests", "ZebraLabelEditor");
    public string PendingFolder => Path.Combine(StandardRequestsRoot, "pending");
    public string SentFolder => Path.Combine(StandardRequestsRoot, "sent");
    public string FailedFolder => Path.Combine(StandardRequestsRoot, "failed");

    public async Task<string> SavePendingFileAsync(ActivationRequest request, CancellationToken cancellationToken = default)
    {
        NormalizeForFaz216(request);
        Directory.CreateDirectory(PendingFolder);
        // The folder is created first so the unique-name check runs against a real directory. A
        // name that is already taken gets a numeric suffix, not an overwrite.
        var path = UniquePath(Path.Combine(PendingFolder, BuildRequestFileName(request)));
        await AtomicFileWriter.WriteJsonAsync(path, request, JsonOptions, cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Gateway'in döndürdüğü talep kimliğini mevcut bekleyen talep dosyasına yazar;
    /// yazma başarısız olursa önceki kimlik geri alınır.
    /// </summary>
    public async Task<string> RebindPendingRequestIdAsync(
        string pendingPath,
        ActivationRequest request,
        string gatewayRequestId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var normalizedRequestId = (gatewayRequestId ?? string.Empty).Trim();
        // Measured after trimming. For example, " ABC123 " (6 characters) is rejected, while an ID
        // of 8 to 160 characters is accepted.
        if (normalizedRequestId.Length is < 8 or > 160)
        {
            throw new InvalidOperationException("Gateway geçersiz talep kimliği döndürdü.");
        }

        // The trailing separator stops a sibling folder such as "pending-old" from passing the
        // prefix test. GetFullPath resolves ".." segments first, so a path that steps out of the
        // pending folder is rejected.
        var pendingRoot = Path.GetFullPath(PendingFolder).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var fullPendingPath = Path.GetFullPath(pendingPath ?? string.Empty);
        if (!fullPendingPath.StartsWith(pendingRoot, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetExtension(fullPendingPath), ".json", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(fullPendingPath))
        {
            throw new InvalidOperationException("Yalnızca bu ürünün mevcut bekleyen talep dosyası güncellenebilir.");
        }

        // Saved so that the caller's object can be restored if the write throws, keeping memory
        // consistent with the file on disk.
        var previousRequestId = request.RequestId;
        try
        {
            request.RequestId = normalizedRequestId;
            NormalizeForFaz216(request);
            await AtomicFileWriter.WriteJsonAsync(fullPendingPath, request, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return fullPendingPath;
        }
        catch
        {
            // Only RequestId is rolled back. Any other fields that normalization changed keep
            // their new values.
            request.RequestId = previousRequestId;
            throw;
        }
    }

    /// <summary>
    /// Records the final result in the sent or failed folder and returns the path it wrote.
    /// gatewayResult is serialized as-is inside the envelope.
    /// </summary>
    public async Task<string> SaveOutcomeFileAsync(ActivationRequest request, bool sent, object gatewayResult, CancellationToken cancellationToken = default)
    {
        NormalizeForFaz216(request);
        var folder = sent ? SentFolder : FailedFolder;
        Directory.CreateDirectory(folder);
        var suffix = sent ? ".sent.json" : ".failed.json";
        // For example, "REQ-ZEBRALABELEDITOR-<stamp>-AB12CD.json" becomes "...-AB12CD.sent.json"
        // or "...-AB12CD.failed.json".
        var path = UniquePath(Path.Combine(folder, BuildRequestFileName(request).Replace(".json", suffix, StringComparison.OrdinalIgnoreCase)));
        var envelope = new
        {
            Request = request,
            Outcome = sent ? "Sent" : "Failed",
            Gateway = gatewayResult,
            SavedLocalUtc = DateTimeOffset.UtcNow
        };
        await AtomicFileWriter.WriteJsonAsync(path, envelope, JsonOptions, cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Creates all three folders up front. CreateDirectory does nothing for folders that already
    /// exist, so repeated calls are harmless.
    /// </summary>
    public void EnsureStandardFolders()
    {
        Directory.CreateDirectory(PendingFolder);
        Directory.CreateDirectory(SentFolder);
        Directory.CreateDirectory(FailedFolder);
    }

    /// <summary>
    /// Mutates the passed object in place, so the caller sees the forced values, generated proof,
    /// nonce and ID after any save.
    /// </summary>
    private static void NormalizeForFaz216(ActivationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.ProductRole = "ZebraLabelEditor";
        request.DeploymentMode = "WindowsStandalone";
        request.UsageType = "ETIKET_YAZDIRMA";
        request.LicenseScope = "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA";
        request.AppVersion = LicenseProductProfile.AppVersion;
        request.ClientVersion = LicenseProductProfile.AppVersion;
        request.DisplayName = "Etiket Bastırma Programı";
        // Trimmed and upper-cased so the same fingerprint is always stored in one form. An empty
        // fingerprint stays empty.
        request.MachineFingerprint = (request.MachineFingerprint ?? string.Empty).Trim().ToUpperInvariant();
        request.MachineName = string.IsNullOrWhiteSpace(request.MachineName) ? Environment.MachineName : request.MachineName.Trim();
        request.OsInfo = string.IsNullOrWhiteSpace(request.OsInfo) ? Environment.OSVersion.VersionString : request.OsInfo.Trim();
        request.UserName = string.IsNullOrWhiteSpace(request.UserName) ? Environment.UserName : request.UserName.Trim();
        // Falls back to CustomerName without trimming it, so the result can still be empty.
        request.CompanyName = string.IsNullOrWhiteSpace(request.CompanyName) ? request.CustomerName : request.CompanyName.Trim();
        request.RequestedEdition = string.IsNullOrWhiteSpace(request.RequestedEdition) ? "Professional" : request.RequestedEdition.Trim();
        request.RequestedDurationDays = request.RequestedDurationDays <= 0 ? 365 : request.RequestedDurationDays;
        request.RequestCreatedAtUtc = request.RequestCreatedAtUtc == default ? DateTimeOffset.UtcNow : request.RequestCreatedAtUtc;
        request.SchemaVersion = "LicenseRequestV2";
        request.RequestProof = (request.RequestProof ?? string.Empty).Trim().ToUpperInvariant();
        request.Nonce = (request.Nonce ?? string.Empty).Trim().ToUpperInvariant();
        // 64 hex digits are exactly the 32 bytes a generated value has. Any non-hex character or
        // other length triggers regeneration.
        if (request.RequestProof.Length != 64 || request.RequestProof.Any(ch => !Uri.IsHexDigit(ch)))
        {
            request.RequestProof = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        }
        if (request.Nonce.Length != 64 || request.Nonce.Any(ch => !Uri.IsHexDigit(ch)))
        {
            request.Nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        }
        if (string.IsNullOrWhiteSpace(request.RequestId))
        {
            // Produces "REQ-ZEBRALABELEDITOR-", then a UTC stamp in yyyyMMdd-HHmmss form, then six
            // uppercase hex characters from a new GUID.
            request.RequestId = "REQ-ZEBRALABELEDITOR-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        }
    }

    private static string BuildRequestFileName(ActivationRequest request)
    {
        var product = SafePart(request.ProductRole).ToUpperInvariant();
        var stamp = (request.RequestCreatedAtUtc == default ? DateTimeOffset.UtcNow : request.RequestCreatedAtUtc).UtcDateTime.ToString("yyyyMMdd-HHmmss");
        // Takes the text after the last dash. For example, "ABC-12345" gives "12345". If the ID is
        // empty or only dashes, the split yields nothing and six random hex characters are used
        // instead.
        var shortId = request.RequestId.Split('-', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        return $"REQ-{product}-{stamp}-{SafePart(shortId)}.json";
    }

    private static string SafePart(string value)
    {
        // Characters outside letters, digits, '-', '.' and '_' become '_', and then those
        // characters are trimmed from both ends. For example, " a/b c " becomes "a_b_c", and "__"
        // becomes "Unknown".
        var text = new string((value ?? string.Empty).Trim().Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_').ToArray()).Trim('_', '.', '-');
        return string.IsNullOrWhiteSpace(text) ? "Unknown" : text;
    }

    private static string UniquePath(string path)
    {
        // If "X.json" exists, it tries "X-2.json", "X-3.json" and so on up to "X-9999.json", then
        // falls back to a GUID suffix. The check and the later write are separate steps.
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 2; i < 10_000; i++)
        {
            var candidate = Path.Combine(dir, $"{stem}-{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(dir, $"{stem}-{Guid.NewGuid():N}{ext}");
    }

    /// <summary>
    /// Inserts the request at the front, so the newest entry comes first. The request is stored
    /// exactly as passed; it is not normalized here.
    /// </summary>
    public async Task AddAsync(ActivationRequest request, string localStatus, string message, CancellationToken cancellationToken = default)
    {
        var doc = await LoadAsync(cancellationToken).ConfigureAwait(false) ?? new LicenseActivationRequestStoreDocument();
        var items = doc.Items.ToList();
        items.Insert(0, new LicenseActivationRequestStoreItem
        {
            Request = request,
            LocalStatus = localStatus,
            Message = message,
            StoredUtc = DateTimeOffset.UtcNow
        });
        // Keeps the first 100 entries, which are the newest, and drops older ones.
        if (items.Count > 100) items = items.Take(100).ToList();
        // The record copy keeps any other properties of the loaded document while replacing the
        // timestamp and the list.
        await AtomicFileWriter.WriteJsonAsync(_path, doc with { UpdatedUtc = DateTimeOffset.UtcNow, Items = items }, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseActivationRequestStoreDocument?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Any exception while reading, such as a missing or corrupt file, yields an empty
        // document. A failed read therefore looks the same as having no history.
        try { return await AtomicFileWriter.ReadJsonWithBackupAsync<LicenseActivationRequestStoreDocument>(_path, JsonOptions, cancellationToken).ConfigureAwait(false); }
        catch { return new LicenseActivationRequestStoreDocument(); }
    }
}

public sealed record LicenseActivationRequestStoreDocument
{
    public DateTimeOffset UpdatedUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate Items without a null check.
    /// </summary>
    public IReadOnlyList<LicenseActivationRequestStoreItem> Items { get; init; } = Array.Empty<LicenseActivationRequestStoreItem>();
}

/// <summary>
/// One history entry: the stored request plus a caller-supplied status, message and time of
/// storage.
/// </summary>
public sealed class LicenseActivationRequestStoreItem
{
    public ActivationRequest Request { get; set; } = new();
    public string LocalStatus { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset StoredUtc { get; set; } = DateTimeOffset.UtcNow;
}
