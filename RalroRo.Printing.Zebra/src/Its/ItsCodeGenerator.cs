/*
 * Turns ITS code requests into records, each carrying a GS1 element string with AIs 01 (GTIN), 21
 * (serial), 17 (expiry) and 10 (batch), a bracketed human-readable form and a SHA-256 key over
 * those four values. Each request is validated before its serials are resolved, so a bad request
 * throws out of Generate and no records are returned, including those already built for earlier
 * requests. Each serial of a request yields one record with a new GUID id and the local creation
 * time.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RalroRo.Printing.Zebra.Its;

/// <summary>
/// Farmasötik/kozmetik ITS öncesi seri ve barkod üretimi.
/// Sunucu bağlantısı olmadan offline GS1 alt kümesi üretir.
/// </summary>
public sealed class ItsCodeGenerator
{
    private const char GroupSeparator = '\u001D';

    public IReadOnlyList<ItsCodeRecord> Generate(IEnumerable<ItsCodeRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);
        var records = new List<ItsCodeRecord>();

        foreach (var request in requests)
        {
            ValidateRequest(request);
            // ResolveSerials is a lazy iterator, and ToArray runs it in full before any record is
            // built.
            foreach (var serial in ResolveSerials(request).ToArray())
            {
                var gtin = NormalizeGtin(request.Gtin);
                var batch = NormalizeAiValue(request.BatchNumber, 20, "BatchNumber");
                var normalizedSerial = NormalizeAiValue(serial, 20, "serial");
                // The expiry becomes six digits as two-digit year, month and day, which AI 17
                // requires.
                var expiry = request.ExpirationDate.ToString("yyMMdd", CultureInfo.InvariantCulture);
                // AI 21 is variable length and another AI follows it, so a GS separator ends the
                // serial. AI 17 is fixed at six digits and needs none. The batch comes last, so it
                // has no terminator.
                var machinePayload = "01" + gtin + "21" + normalizedSerial + GroupSeparator + "17" + expiry + "10" + batch;
                var visiblePayload = ItsDataClassifier.ToVisiblePayload(machinePayload);
                var human = $"(01){gtin}(21){normalizedSerial}(17){expiry}(10){batch}";
                // The key is built from the normalized values, so inputs that differ only in case
                // or surrounding spaces give the same hash.
                var hash = CreateUniqueKeyHash(gtin, batch, expiry, normalizedSerial);
                // A blank SourceName is stored as "Manual", and any other value is trimmed.
                records.Add(new ItsCodeRecord(
                    Guid.NewGuid().ToString("N"),
                    gtin,
                    batch,
                    request.ExpirationDate,
                    normalizedSerial,
                    machinePayload,
                    visiblePayload,
                    human,
                    string.IsNullOrWhiteSpace(request.SourceName) ? "Manual" : request.SourceName.Trim(),
                    DateTimeOffset.Now,
                    hash));
            }
        }

        return records;
    }

    public static string NormalizeGtin(string value)
    {
        // Non-digits are stripped first, so separators such as spaces or dashes in the input are
        // ignored.
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        // A 13-digit EAN-13 is left-padded to 14 digits. Any other length except 14, such as 12,
        // is rejected.
        if (digits.Length == 13) digits = "0" + digits;
        if (digits.Length != 14) throw new InvalidDataException("GTIN, AI 01 icin 14 haneli olmalidir. EAN-13 girilirse basina otomatik 0 eklenir.");
        if (!IsValidGtinCheckDigit(digits)) throw new InvalidDataException("GTIN check digit hatali.");
        return digits;
    }

    public static string CreateUniqueKeyHash(string gtin14, string batch, string expiryYyMmDd, string serial)
    {
        // Within Generate, the fields hold only A-Z and 0-9, so the "|" delimiter cannot merge two
        // different tuples. The result is 64 uppercase hex characters.
        var input = string.Join("|", gtin14, batch, expiryYyMmDd, serial).ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input)));
    }

    private static void ValidateRequest(ItsCodeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // This call only validates, and its result is discarded. It throws on a bad GTIN before
        // any serial is produced.
        NormalizeGtin(request.Gtin);
        NormalizeAiValue(request.BatchNumber, 20, "BatchNumber");
        // An explicit list whose entries are all blank passes this check, but ResolveSerials then
        // yields nothing, so the request adds no records.
        if (request.Quantity <= 0 && request.ExplicitSerials.Count == 0)
            throw new InvalidDataException("Uretilecek adet veya seri listesi dolu olmalidir.");
    }

    private static IEnumerable<string> ResolveSerials(ItsCodeRequest request)
    {
        // A non-empty explicit list overrides Quantity, SerialPrefix and SerialStartNumber.
        if (request.ExplicitSerials.Count > 0)
        {
            // Blank entries are dropped and case-insensitive duplicates collapse to the first
            // occurrence.
            foreach (var serial in request.ExplicitSerials.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                yield return serial.Trim();
            yield break;
        }
        for (var i = 0; i < request.Quantity; i++)
            yield return request.SerialPrefix + (request.SerialStartNumber + i).ToString(CultureInfo.InvariantCulture);
    }

    private static string NormalizeAiValue(string value, int maxLength, string fieldName)
    {
        // Checks run in order: empty, GS separator, length, then character set. Lowercase input is
        // accepted and returned uppercased.
        var normalized = ItsDataClassifier.NormalizeGs1Payload(value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized)) throw new InvalidDataException(fieldName + " bos olamaz.");
        if (normalized.Contains(GroupSeparator)) throw new InvalidDataException(fieldName + " icinde GS/FNC1 ayraci olmamalidir.");
        if (normalized.Length > maxLength) throw new InvalidDataException($"{fieldName} en fazla {maxLength} karakter olabilir.");
        var upper = normalized.ToUpperInvariant();
        if (!upper.All(ch => ch is >= 'A' and <= 'Z' or >= '0' and <= '9')) throw new InvalidDataException(fieldName + " yalnizca A-Z ve 0-9 karakterlerini icerebilir.");
        return upper;
    }

    /// <summary>
    /// This is the GS1 mod-10 check. Digits at even indexes from the left are weighted 3, which is
    /// correct for a 14-digit GTIN. For 00000000000017, index 12 holds 1, giving a sum of 3 and a
    /// check digit of 7.
    /// </summary>
    private static bool IsValidGtinCheckDigit(string gtin)
    {
        var sum = 0;
        for (var i = 0; i < gtin.Length - 1; i++)
        {
            var digit = gtin[i] - '0';
            sum += i % 2 == 0 ? digit * 3 : digit;
        }
        // The outer % 10 maps a sum that is already a multiple of 10 to check digit 0 rather than
        // 10.
        var check = (10 - (sum % 10)) % 10;
        return check == gtin[^1] - '0';
    }
}
