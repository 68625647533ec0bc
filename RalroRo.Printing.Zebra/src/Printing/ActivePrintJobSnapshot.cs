/*
 * Holds the saved state of one print job as an immutable record: where its data file lives (cached
 * copy, data path, original path), the file's hash, the product and box printer assignments,
 * per-status print counts and print-order markers. The store writes it to active-job.json and
 * reads it back after a restart. The two methods choose among the three path fields, always
 * checking the cached copy first, then the data file, then the original.
 */
namespace RalroRo.Printing.Zebra.Printing;

// Aktif/son print işi snapshot'ı. Restart sonrası yazıcı durumu otomatik okunamazsa yürüyen paket okunmuş sayılmaz;
// işi tekrar okutmadan kaldığı yerden devam edebilmek için job/adet/captured-print-order bilgilerini diske yazarız.
public sealed record ActivePrintJobSnapshot
{
    public string JobId { get; init; } = string.Empty;

    public string OriginalFilePath { get; init; } = string.Empty;

    public string DataFilePath { get; init; } = string.Empty;

    public string CachedDataFilePath { get; init; } = string.Empty;

    public string SourceFileName { get; init; } = string.Empty;

    public string SourceFileHash { get; init; } = string.Empty;

    public int KoliIcerigi { get; init; }

    /// <summary>
    /// Defaults to 1, unlike the other counts which default to 0. A snapshot read from JSON that
    /// lacks this property keeps 1.
    /// </summary>
    public int KoliKopyaAdedi { get; init; } = 1;

    public KoliPrintOrderMode KoliPrintOrderMode { get; init; }

    public string ProductPrinterSlot { get; init; } = string.Empty;

    public string ProductPrinterName { get; init; } = string.Empty;

    public string ProductPrinterEndpoint { get; init; } = string.Empty;

    public string BoxPrinterSlot { get; init; } = string.Empty;

    public string BoxPrinterName { get; init; } = string.Empty;

    public string BoxPrinterEndpoint { get; init; } = string.Empty;

    public int ProductCount { get; init; }

    public int BoxCount { get; init; }

    public int TotalPrintCount { get; init; }

    public int ReadyCount { get; init; }

    public int SendingCount { get; init; }

    public int SentLockedCount { get; init; }

    public int SuspectCount { get; init; }

    public int FaultyCount { get; init; }

    public int ReprintAllowedCount { get; init; }

    public int LastConfirmedPrintOrder { get; init; }

    public int NextReadyPrintOrder { get; init; }

    public int LastKnownPrintOrder { get; init; }

    public bool RecoveryPending { get; init; }

    /// <summary>
    /// Both timestamps default to the moment the record instance is created. If the saved JSON
    /// lacks them, they take the load time instead of a stored value.
    /// </summary>
    public DateTimeOffset LoadedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset LastUpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Nullable, so a missing recovery time stays distinct from any real timestamp.
    /// </summary>
    public DateTimeOffset? LastRecoveryAtUtc { get; init; }

    public string LastRecoveryNote { get; init; } = string.Empty;

    public bool HasUsableSourceFile()
    {
        // True if any of the three paths names an existing file. File.Exists returns false for
        // empty or null paths, so unset fields never count.
        return File.Exists(CachedDataFilePath) || File.Exists(DataFilePath) || File.Exists(OriginalFilePath);
    }

    public string ResolveBestSourceFile()
    {
        if (File.Exists(CachedDataFilePath))
        {
            return CachedDataFilePath;
        }

        if (File.Exists(DataFilePath))
        {
            return DataFilePath;
        }

        // When neither earlier file exists, the original path is returned without any check, and
        // it may be empty. HasUsableSourceFile tells whether any candidate exists.
        return OriginalFilePath;
    }
}
