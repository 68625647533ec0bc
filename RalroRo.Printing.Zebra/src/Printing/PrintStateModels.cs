/*
 * Defines the saved per-label print state for a job and stores it as one indented JSON file per
 * job id, alongside the status rules that decide which label states may follow one another.
 * FromItem builds a Ready record from a sequence item. LoadAsync and SaveAsync read and write the
 * full record list for a job through AtomicFileWriter, keyed by LabelKey. PrintStatusRules holds
 * the gates that callers check before sending, reprinting or changing a record's status, plus the
 * display text for each status.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Storage;

namespace RalroRo.Printing.Zebra.Printing;

/// <summary>
/// Yazdırma durum kayıtları; ham barkod veya sipariş içeriği tutmaz.
/// </summary>
public sealed record PrintStateRecord
{
    public string JobId { get; init; } = string.Empty;
    public string LabelKey { get; init; } = string.Empty;
    public int PrintOrder { get; init; }
    public PrintSequenceItemKind Kind { get; init; }
    public string SourceNo { get; init; } = string.Empty;
    public int SourceRowIndex { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string RangeText { get; init; } = string.Empty;
    public string RawCodeHash { get; init; } = string.Empty;
    public string ZplHash { get; init; } = string.Empty;
    public PrintLabelStatus Status { get; init; } = PrintLabelStatus.Ready;
    public int ReprintCount { get; init; }
    public string LastReason { get; init; } = string.Empty;
    public string LastError { get; init; } = string.Empty;
    public string PrinterPurpose { get; init; } = string.Empty;
    public string PrinterSlot { get; init; } = string.Empty;
    public string PrinterName { get; init; } = string.Empty;
    public string PrinterIp { get; init; } = string.Empty;
    public int PrinterPort { get; init; }
    public DateTimeOffset? FirstSentAtUtc { get; init; }
    public DateTimeOffset? LastSentAtUtc { get; init; }
    /// <summary>
    /// The default is taken when the object is built; when a record is read from JSON, a stored
    /// value replaces it.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Printer identity, send timestamps, errors and ReprintCount are left at their defaults here.
    /// The row's raw code is kept only as the PrintHashHelper.Sha256Short value in RawCodeHash. A
    /// Box item is tagged BoxLabels, and every other kind is tagged ProductLabels.
    /// </summary>
    public static PrintStateRecord FromItem(string jobId, string labelKey, PrintSequenceItem item)
    {
        var raw = PrintHashHelper.GetRawCode(item.Row);
        return new PrintStateRecord
        {
            JobId = jobId,
            LabelKey = labelKey,
            PrintOrder = item.PrintOrder,
            Kind = item.Kind,
            SourceNo = item.Row.No,
            SourceRowIndex = item.Row.SourceRowIndex,
            DisplayName = item.DisplayName,
            RangeText = item.RangeText,
            RawCodeHash = PrintHashHelper.Sha256Short(raw),
            PrinterPurpose = item.Kind == PrintSequenceItemKind.Box ? PrinterDevicePurpose.BoxLabels.ToString() : PrinterDevicePurpose.ProductLabels.ToString(),
            Status = PrintLabelStatus.Ready,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
    }
}

public sealed class PrintStateStore
{
    /// <summary>
    /// The Web defaults write camelCase property names and read them case-insensitively, and the
    /// converter stores enums by name instead of by number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _root;
    public PrintStateStore(string root) => _root = root;
    public string Root => _root;

    /// <summary>
    /// A missing file gives an empty dictionary, and a null deserialization result is treated as an
    /// empty list. Records with a blank LabelKey are dropped. When a key repeats, the record later
    /// in the file wins, so [A(Ready), A(SentLocked)] loads as A → SentLocked.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, PrintStateRecord>> LoadAsync(string jobId, CancellationToken cancellationToken = default)
    {
        // The root is created even on a read, so a first load against a fresh folder does not
        // throw.
        Directory.CreateDirectory(_root);
        var file = BuildPath(jobId);
        if (!File.Exists(file)) return new Dictionary<string, PrintStateRecord>(StringComparer.Ordinal);
        var list = await AtomicFileWriter.ReadJsonWithBackupAsync<List<PrintStateRecord>>(file, JsonOptions, cancellationToken).ConfigureAwait(false) ?? new();
        return list.Where(x => !string.IsNullOrWhiteSpace(x.LabelKey)).GroupBy(x => x.LabelKey, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.Last(), StringComparer.Ordinal);
    }

    /// <summary>
    /// The whole file is rewritten with exactly the given records, so callers must pass every
    /// record of the job, not just the changed ones. No deduplication is done here; LoadAsync
    /// resolves repeated keys.
    /// </summary>
    public async Task SaveAsync(string jobId, IEnumerable<PrintStateRecord> records, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_root);
        var file = BuildPath(jobId);
        // Sorting by PrintOrder and then by ordinal LabelKey makes the file order stable no matter
        // what order the input arrives in.
        var ordered = records.OrderBy(x => x.PrintOrder).ThenBy(x => x.LabelKey, StringComparer.Ordinal).ToList();
        await AtomicFileWriter.WriteJsonAsync(file, ordered, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public string BuildPath(string jobId) => Path.Combine(_root, SanitizeFileName(jobId) + ".json");

    /// <summary>
    /// Each character that is invalid in a file name becomes '_', so "a/b" becomes "a_b.json". A
    /// null-or-whitespace result falls back to "unknown".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        foreach (var ch in Path.GetInvalidFileNameChars()) value = value.Replace(ch, '_');
        return string.IsNullOrWhiteSpace(value) ? "unknown" : value;
    }
}

public static class PrintStatusRules
{
    /// <summary>
    /// Only a Ready label may take a normal first print.
    /// </summary>
    public static bool CanNormalPrint(PrintLabelStatus status) => status == PrintLabelStatus.Ready;

    /// <summary>
    /// Reprint permission starts only from SentLocked, Suspect, FaultyPrint, Failed or SentTcpUnconfirmed;
    /// CanTransition has no SentLocked to ReprintAllowed step, so a SentLocked label reaches it
    /// through Suspect or FaultyPrint.
    /// </summary>
    public static bool CanAllowReprint(PrintLabelStatus status) =>
        status is PrintLabelStatus.SentLocked or PrintLabelStatus.Suspect or PrintLabelStatus.FaultyPrint or PrintLabelStatus.Failed or PrintLabelStatus.SentTcpUnconfirmed;

    /// <summary>
    /// A reprint is allowed only after an explicit move to ReprintAllowed. CanAllowReprint alone is
    /// not enough.
    /// </summary>
    public static bool CanReprint(PrintLabelStatus status) => status == PrintLabelStatus.ReprintAllowed;

    /// <summary>
    /// Suspect, FaultyPrint, Failed, Ready and Cancelled are not locked.
    /// </summary>
    public static bool IsLocked(PrintLabelStatus status) =>
        status is PrintLabelStatus.Sending or PrintLabelStatus.SentLocked or PrintLabelStatus.Reprinting or PrintLabelStatus.Reprinted or PrintLabelStatus.SentTcpUnconfirmed;

    /// <summary>
    /// These four actions change a label's print history, so they must carry a reason.
    /// </summary>
    public static bool RequiresReason(PrintAuditAction action) =>
        action is PrintAuditAction.MarkSuspect or PrintAuditAction.MarkFaulty or PrintAuditAction.AllowReprint or PrintAuditAction.Reprint;

    public static bool CanTransition(PrintLabelStatus from, PrintLabelStatus to)
    {
        // Same-state moves always pass, so writing back an unchanged status is allowed.
        if (from == to) return true;
        // The last arm before the default lets any state return to Ready. Cancelled therefore
        // cannot go straight to Sending (Cancelled → Sending is false), but it can go Cancelled →
        // Ready → Sending. Reprinted → SentLocked closes a reprint cycle, which is then locked
        // again.
        return (from, to) switch
        {
            (PrintLabelStatus.Ready, PrintLabelStatus.Sending) => true,
            (PrintLabelStatus.Sending, PrintLabelStatus.SentLocked) => true,
            (PrintLabelStatus.Sending, PrintLabelStatus.Suspect) => true,
            (PrintLabelStatus.Sending, PrintLabelStatus.Failed) => true,
            (PrintLabelStatus.Sending, PrintLabelStatus.Cancelled) => true,
            (PrintLabelStatus.Sending, PrintLabelStatus.Ready) => true,
            (PrintLabelStatus.SentLocked, PrintLabelStatus.Suspect) => true,
            (PrintLabelStatus.SentLocked, PrintLabelStatus.FaultyPrint) => true,
            (PrintLabelStatus.Suspect, PrintLabelStatus.ReprintAllowed) => true,
            (PrintLabelStatus.FaultyPrint, PrintLabelStatus.ReprintAllowed) => true,
            (PrintLabelStatus.Failed, PrintLabelStatus.ReprintAllowed) => true,
            (PrintLabelStatus.SentTcpUnconfirmed, PrintLabelStatus.Suspect or PrintLabelStatus.FaultyPrint or PrintLabelStatus.ReprintAllowed) => true,
            (PrintLabelStatus.ReprintAllowed, PrintLabelStatus.Reprinting) => true,
            (PrintLabelStatus.Reprinting, PrintLabelStatus.Reprinted) => true,
            (PrintLabelStatus.Reprinting, PrintLabelStatus.Suspect) => true,
            (PrintLabelStatus.Reprinted, PrintLabelStatus.SentLocked) => true,
            (_, PrintLabelStatus.Ready) => true,
            _ => false
        };
    }

    /// <summary>
    /// An unmapped value falls back to the enum name.
    /// </summary>
    public static string ToDisplayText(PrintLabelStatus status) => status switch
    {
        PrintLabelStatus.Ready => "Hazır",
        PrintLabelStatus.Sending => "Gönderiliyor",
        PrintLabelStatus.SentLocked => "Gönderildi / Kilitli",
        PrintLabelStatus.Suspect => "Şüpheli",
        PrintLabelStatus.Failed => "Hatalı",
        PrintLabelStatus.FaultyPrint => "Hatalı Baskı",
        PrintLabelStatus.ReprintAllowed => "Tekrar İzinli",
        PrintLabelStatus.Reprinting => "Tekrar Yazdırılıyor",
        PrintLabelStatus.Reprinted => "Tekrar Yazdırıldı",
        PrintLabelStatus.Cancelled => "İptal",
        PrintLabelStatus.SentTcpUnconfirmed => "Gönderildi / Teyitsiz",
        _ => status.ToString()
    };

    /// <summary>
    /// Only SentLocked and Reprinted count as printed. For example, Reprinted with count 2 gives
    /// "Evet / Tekrar 2", and SentLocked with count 0 gives "Evet". Every other status, including
    /// SentTcpUnconfirmed, gives "Hayır".
    /// </summary>
    public static string ToPrintedText(PrintLabelStatus status, int reprintCount) =>
        status is PrintLabelStatus.SentLocked or PrintLabelStatus.Reprinted
            ? reprintCount > 0 ? $"Evet / Tekrar {reprintCount}" : "Evet"
            : "Hayır";
}
