/*
 * Records the outcome of each license validation as JSON on disk. A report type holds the result,
 * the license fields, the hashes and the online status, and a history document wraps a capped list
 * of those reports. The store derives two file paths under one license root. SaveAsync writes the
 * report to the latest-result file, then loads the history, puts the report first, trims the list
 * to 250 entries and rewrites the history file. All reads and writes go through AtomicFileWriter,
 * and any read failure becomes null or an empty history rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalroRo.Printing.Zebra.Storage;

namespace RalroRo.Printing.Zebra.Licensing;

/// <summary>
/// Mutable DTO that the store serializes. Its string fields start as empty strings, so display and
/// serialization meet no null unless a caller assigns one.
/// </summary>
public sealed class LicenseValidationReport
{
    /// <summary>
    /// Defaults to the construction time. SaveAsync replaces it only when it holds the default
    /// value.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public string Operation { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public string FailureReason { get; set; } = string.Empty;

    public string LicenseId { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;

    public string ProductEdition { get; set; } = string.Empty;

    public string ProductRole { get; set; } = string.Empty;

    public string DeploymentMode { get; set; } = string.Empty;

    public string UsageType { get; set; } = string.Empty;

    public string LicenseScope { get; set; } = string.Empty;

    /// <summary>
    /// Matches the scope constant that LicenseVerifier demands, so a report built without
    /// BuildReport still shows the expected scope.
    /// </summary>
    public string ExpectedLicenseScope { get; set; } = "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA";

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ExpectedMachineFingerprint { get; set; } = string.Empty;

    public string LicenseServerUrl { get; set; } = "https://licensing.example";

    public DateTimeOffset? ExpiresUtc { get; set; }

    public DateTimeOffset? IssuedUtc { get; set; }

    public bool IsLifetimeLicense { get; set; }

    public bool RequireOnlineValidation { get; set; } = false;

    public bool OnlineKnown { get; set; }

    public bool OnlineActive { get; set; }

    public bool OnlineRevoked { get; set; }

    public string CanonicalSha256 { get; set; } = string.Empty;

    public string SignatureSha256 { get; set; } = string.Empty;

    public string SourcePath { get; set; } = string.Empty;

    public string GatewayEndpoint { get; set; } = string.Empty;

    public string OnlineStatus { get; set; } = string.Empty;

    /// <summary>
    /// SaveAsync forces this to true before writing, whatever the caller set.
    /// </summary>
    public bool PreservedOperationalData { get; set; } = true;

    /// <summary>
    /// Holds "key=value" entries as produced by LicenseVerifier.BuildChecks.
    /// </summary>
    public IReadOnlyList<string> Checks { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Builds one field per line under Turkish labels. Optional fields that are blank print "-",
    /// while Operation, Message, FailureReason, ExpectedLicenseScope and ExpectedMachineFingerprint
    /// print as they are. Each check gets a "- " prefix, and with no checks the text ends on the
    /// "Kontroller:" line.
    /// </summary>
    public string ToDisplayText()
        => $"İşlem: {Operation}{Environment.NewLine}" +
           $"Sonuç: {(Success ? "OK" : "FAIL")}{Environment.NewLine}" +
           $"Mesaj: {Message}{Environment.NewLine}" +
           $"Sebep: {FailureReason}{Environment.NewLine}" +
           $"Lisans ID: {(string.IsNullOrWhiteSpace(LicenseId) ? "-" : LicenseId)}{Environment.NewLine}" +
           $"Müşteri: {(string.IsNullOrWhiteSpace(CustomerName) ? "-" : CustomerName)}{Environment.NewLine}" +
           $"Kapsam: {(string.IsNullOrWhiteSpace(LicenseScope) ? "-" : LicenseScope)}{Environment.NewLine}" +
           $"Beklenen Kapsam: {ExpectedLicenseScope}{Environment.NewLine}" +
           $"Makine: {(string.IsNullOrWhiteSpace(MachineFingerprint) ? "-" : MachineFingerprint)}{Environment.NewLine}" +
           $"Beklenen Makine: {ExpectedMachineFingerprint}{Environment.NewLine}" +
           $"Online Durum: {(string.IsNullOrWhiteSpace(OnlineStatus) ? "-" : OnlineStatus)}{Environment.NewLine}" +
           $"Endpoint: {(string.IsNullOrWhiteSpace(GatewayEndpoint) ? "-" : GatewayEndpoint)}{Environment.NewLine}" +
           $"Canonical SHA256: {(string.IsNullOrWhiteSpace(CanonicalSha256) ? "-" : CanonicalSha256)}{Environment.NewLine}" +
           $"Signature SHA256: {(string.IsNullOrWhiteSpace(SignatureSha256) ? "-" : SignatureSha256)}{Environment.NewLine}" +
           $"Operasyonel veri korundu: {(PreservedOperationalData ? "Evet" : "Hayır")}{Environment.NewLine}" +
           "Kontroller:" + Environment.NewLine +
           string.Join(Environment.NewLine, Checks.Select(x => $"- {x}"));
}

/// <summary>
/// Items are stored newest first, because SaveAsync inserts at index 0.
/// </summary>
public sealed class LicenseValidationHistoryDocument
{
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<LicenseValidationReport> Items { get; set; } = Array.Empty<LicenseValidationReport>();
}

public sealed class LicenseValidationReportStore
{
    /// <summary>
    /// Web defaults write camelCase names. Case-insensitive matching lets files with differently
    /// cased property names still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _root;
    private readonly string _latestPath;
    private readonly string _historyPath;

    /// <summary>
    /// Throws on a null or whitespace root. The directory is created up front so later writes have
    /// a target, and CreateDirectory does nothing if it already exists.
    /// </summary>
    public LicenseValidationReportStore(string licenseRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseRoot);
        _root = licenseRoot;
        _latestPath = Path.Combine(_root, "last-license-validation.json");
        _historyPath = Path.Combine(_root, "license-validation-history.json");
        Directory.CreateDirectory(_root);
    }

    public string Root => _root;

    public string LatestPath => _latestPath;

    public string HistoryPath => _historyPath;

    public async Task SaveAsync(LicenseValidationReport report, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        report.CreatedUtc = report.CreatedUtc == default ? DateTimeOffset.UtcNow : report.CreatedUtc;
        report.PreservedOperationalData = true;
        // The latest file is written before the history. If loading or writing the history then
        // fails, the latest file already holds the new report.
        await AtomicFileWriter.WriteJsonAsync(_latestPath, report, JsonOptions, cancellationToken).ConfigureAwait(false);

        // Example: with 250 stored items, inserting gives 251, and Take(250) keeps the 250 newest,
        // dropping the oldest.
        var history = (await LoadHistoryAsync(cancellationToken).ConfigureAwait(false)).Items.ToList();
        history.Insert(0, report);
        if (history.Count > 250)
        {
            history = history.Take(250).ToList();
        }

        var doc = new LicenseValidationHistoryDocument
        {
            UpdatedUtc = DateTimeOffset.UtcNow,
            Items = history
        };
        await AtomicFileWriter.WriteJsonAsync(_historyPath, doc, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Any exception from the read yields null, including a parse failure or cancellation, so
    /// callers see "no report" instead of an error.
    /// </summary>
    public async Task<LicenseValidationReport?> LoadLatestAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await AtomicFileWriter.ReadJsonWithBackupAsync<LicenseValidationReport>(_latestPath, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null result or any exception gives an empty document. SaveAsync then starts a fresh list,
    /// and that list replaces an unreadable history file on the next write.
    /// </summary>
    private async Task<LicenseValidationHistoryDocument> LoadHistoryAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await AtomicFileWriter.ReadJsonWithBackupAsync<LicenseValidationHistoryDocument>(_historyPath, JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? new LicenseValidationHistoryDocument();
        }
        catch
        {
            return new LicenseValidationHistoryDocument();
        }
    }
}
