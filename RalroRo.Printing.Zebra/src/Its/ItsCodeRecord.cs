namespace RalroRo.Printing.Zebra.Its;

/// <summary>
/// Henüz ITS'ye edinilmemiş lokal test/üretim kaydı.
/// </summary>
public sealed record ItsCodeRecord(
    string Id,
    string Gtin,
    string BatchNumber,
    DateOnly ExpirationDate,
    string SerialNumber,
    string Gs1Payload,
    string Gs1PayloadVisible,
    string HumanReadable,
    string SourceName,
    DateTimeOffset CreatedAt,
    string UniqueKeyHash);
