/*
 * Checks whether a raw scanned or typed string is a GS1 DataMatrix marking code and classifies it.
 * NormalizeTransport first turns textual GS/FNC1 escapes into real ASCII 29. Validate then strips
 * a scanner prefix and one leading separator, requires AI 01 with a check-digit-valid GTIN
 * followed by AI 21, and accepts a 13-character identification-only code, an AI 93 short code or
 * an AI 91 + AI 92 long code. The building-material validators add serial rules on top of
 * Validate's result, and the output variant also refuses textual escapes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalroRo.RusCodes;

/// <summary>
/// IsCandidate is false only when the input lacks the AI 01 + 14 digits + AI 21 shape; in that case
/// IsValid is false and Error is empty.
/// </summary>
public sealed record ChestnyCodeValidationResult(
    bool IsCandidate,
    bool IsValid,
    ChestnyCodeKind Kind,
    string NormalizedCode,
    string Gtin,
    string Serial,
    string Error)
{
    /// <summary>
    /// Full marking codes carry a crypto part: Standard (AI 91/92) or Short (AI 93). An
    /// identification-only code (KI) is valid but never printable.
    /// </summary>
    public bool IsPrintableMarkingCode => IsValid && Kind is ChestnyCodeKind.Standard or ChestnyCodeKind.Short;
}

public static class ChestnyCodeFormat
{
    /// <summary>
    /// ASCII 29, the real group separator that ends a variable-length GS1 field such as the AI 21
    /// serial.
    /// </summary>
    public const char GroupSeparator = (char)29;
    public const int GtinLength = 14;
    public const int BuildingMaterialSerialLength = 13;
    public const int CryptoKeyLength = 4;
    public const int CryptoSignatureLength = 44;
    public const int ShortVerificationLength = 4;

    /// <summary>
    /// Matches the textual spellings of GS or FNC1 that copy/paste or export tools produce, so they
    /// can be replaced by a real ASCII 29.
    /// </summary>
    private static readonly Regex GsEscapeRegex = new(
        "_x0*1d_|\\\\u001d|\\\\x1d|\\\\035|&#29;|&#x1d;|<gs>|\\[gs\\]|\\{gs\\}|<fnc1>|\\[fnc1\\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches the human-readable form, for example "(01)04006381333931(21)", which is rejected
    /// rather than parsed.
    /// </summary>
    private static readonly Regex ParenthesizedHriRegex = new(
        @"^\(01\)\d{14}\(21\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Order matters: the candidate test runs before the forbidden-character test, so non-code
    /// input returns IsCandidate=false with no error. The forbidden-character test reads raw, so
    /// zero-width characters that NormalizeTransport strips still cause rejection.
    /// </summary>
    public static ChestnyCodeValidationResult Validate(string? raw)
    {
        string value = NormalizeTransport(raw);
        // "]d2" is the GS1 DataMatrix symbology identifier that scanners may prepend.
        if (value.StartsWith("]d2", StringComparison.OrdinalIgnoreCase))
            value = value[3..];

        // One leading FNC1/GS is allowed and dropped; two in a row are rejected.
        if (value.Length > 0 && value[0] == GroupSeparator)
        {
            if (value.Length > 1 && value[1] == GroupSeparator)
                return Invalid(true, value, "Birden fazla başlangıç FNC1/GS işareti bulundu.");
            value = value[1..];
        }

        bool parenthesizedGs1 = ParenthesizedHriRegex.IsMatch(value);
        bool ai01And21 = HasAi01And21Prefix(value);
        if (!parenthesizedGs1 && !ai01And21)
            return new ChestnyCodeValidationResult(false, false, ChestnyCodeKind.None, value, string.Empty, string.Empty, string.Empty);

        if (TryDescribeForbiddenInputCharacter(raw, out string forbiddenCharError))
            return Invalid(true, value, forbiddenCharError);

        if (parenthesizedGs1 || value.StartsWith("(01)", StringComparison.Ordinal))
            return Invalid(true, value, "Parantezli AI gösterimi HRI metnidir; ham DataMatrix verisi olarak kullanılamaz.");
        if (!ai01And21)
            return Invalid(true, value, "Kod AI 01 + 14 haneli GTIN + AI 21 sırasıyla başlamıyor.");

        // Offsets follow the fixed prefix: "01" at 0-1, GTIN at 2-15, "21" at 16-17, serial from
        // 18.
        string gtin = value.Substring(2, GtinLength);
        if (!HasValidGtinCheckDigit(gtin))
            return Invalid(true, value, "AI 01 GTIN kontrol basamağı geçersiz.", gtin: gtin);

        int gs21 = value.IndexOf(GroupSeparator, 18);
        if (gs21 < 0)
        {
            // 31 = 18 prefix characters + 13 serial characters, the only length accepted without a
            // separator.
            if (value.Length == 31)
            {
                string identificationSerial = value[18..];
                if (!IsPrintableGs1Value(identificationSerial))
                    return Invalid(true, value, "AI 21 seri alanı desteklenmeyen karakter içeriyor.", gtin: gtin, serial: identificationSerial);

                // Real Chestny identification ("make a waybill") DataMatrix codes can be exactly:
                // AI 01 + GTIN + AI 21 + 13 printable chars, without AI 91/92/93 cryptography data.
                return new ChestnyCodeValidationResult(true, true, ChestnyCodeKind.Identification, value, gtin, identificationSerial, string.Empty);
            }

            // The two messages differ only in whether the tail looks like AI 93 or AI 91/92 data
            // joined to the serial without a separator.
            return Invalid(true, value,
                LooksLikeUnseparatedCrypto(value)
                    ? "AI 21 seri alanından sonra gerçek GS (ASCII 29) ayracı yok."
                    : "Tam Chestny ZNAK kodunda AI 21 sonrasında gerçek GS (ASCII 29) ayracı bulunamadı.",
                gtin: gtin);
        }

        string serial = value[18..gs21];
        // The serial must have 1 to 20 characters from the GS1 character set.
        if (serial.Length == 0 || serial.Length > 20 || !IsPrintableGs1Value(serial))
            return Invalid(true, value, "AI 21 seri alanı boş, çok uzun veya desteklenmeyen karakter içeriyor.", gtin: gtin, serial: serial);

        string crypto = value[(gs21 + 1)..];
        if (crypto.StartsWith("93", StringComparison.Ordinal))
        {
            // "93" plus 4 characters gives a total length of 6, and nothing may follow.
            if (crypto.Length != ShortVerificationLength + 2 || crypto.Contains(GroupSeparator))
                return Invalid(true, value, "ShortCode AI 93 alanı tam olarak 4 veri karakteri içermelidir ve ek alan taşıyamaz.", gtin: gtin, serial: serial);

            if (!IsPrintableGs1Value(crypto[2..]))
                return Invalid(true, value, "ShortCode AI 93 doğrulama değeri desteklenmeyen karakter içeriyor.", gtin: gtin, serial: serial);

            return Valid(ChestnyCodeKind.Short, value, gtin, serial);
        }

        if (!crypto.StartsWith("91", StringComparison.Ordinal))
            return Invalid(true, value, "AI 21 sonrasındaki alan AI 91 veya AI 93 olmalıdır.", gtin: gtin, serial: serial);

        // The long code needs exactly one separator inside the crypto part, between the AI 91 and
        // AI 92 fields.
        int gs92 = crypto.IndexOf(GroupSeparator);
        if (gs92 < 0)
            return Invalid(true, value, "LongCode AI 91 alanından sonra gerçek GS (ASCII 29) ayracı yok.", gtin: gtin, serial: serial);

        string ai91 = crypto[..gs92];
        // "91" plus 4 characters gives a length of 6.
        if (ai91.Length != CryptoKeyLength + 2 || !IsPrintableGs1Value(ai91[2..]))
            return Invalid(true, value, "LongCode AI 91 değeri tam olarak 4 veri karakteri içermelidir.", gtin: gtin, serial: serial);

        string ai92 = crypto[(gs92 + 1)..];
        if (!ai92.StartsWith("92", StringComparison.Ordinal))
            return Invalid(true, value, "LongCode ikinci kripto alanı AI 92 ile başlamalıdır.", gtin: gtin, serial: serial);

        // For LongCode the final signature is the final variable-length field. GS may exist only between
        // AI 91 and AI 92, never after the final signature.
        if (ai92.Length != CryptoSignatureLength + 2 || ai92.Contains(GroupSeparator) || !IsPrintableGs1Value(ai92[2..]))
            return Invalid(true, value, "LongCode AI 92 değeri tam olarak 44 veri karakteri içermelidir ve ek alan taşıyamaz.", gtin: gtin, serial: serial);

        return Valid(ChestnyCodeKind.Standard, value, gtin, serial);
    }

    /// <summary>
    /// Runs the full Validate first, so any general error is returned unchanged before the
    /// building-material rules apply.
    /// </summary>
    public static ChestnyCodeValidationResult ValidateBuildingMaterial(string? raw)
    {
        ChestnyCodeValidationResult codeResult = Validate(raw);
        if (!codeResult.IsCandidate || !codeResult.IsValid)
            return codeResult;

        // Requirement: AI 21 serial is 13 chars and its first character indicates the code-issuing country.
        if (codeResult.Serial.Length != BuildingMaterialSerialLength)
            return Invalid(true, codeResult.NormalizedCode, $"Yapı malzemesi AI 21 seri alanı tam olarak {BuildingMaterialSerialLength} karakter olmalıdır.", codeResult.Gtin, codeResult.Serial);

        // For example, a serial starting with '3' or 'c' passes, while '6' or 'F' fails.
        if (!IsBuildingMaterialIssuerCharacter(codeResult.Serial[0]))
            return Invalid(true, codeResult.NormalizedCode, "Yapı malzemesi AI 21 seri alanının ilk karakteri geçerli bir EAEU kod düzenleyici ülke işareti olmalıdır (1-5, A-E veya a-e).", codeResult.Gtin, codeResult.Serial);

        return codeResult;
    }

    public static bool IsBuildingMaterialIssuerCharacter(char value) =>
        value is >= '1' and <= '5' or >= 'A' and <= 'E' or >= 'a' and <= 'e';

    /// <summary>
    /// NormalizeTransport would otherwise turn escapes such as "&lt;GS&gt;" into a real separator
    /// and accept them; for output, only a real ASCII 29 counts.
    /// </summary>
    public static ChestnyCodeValidationResult ValidateBuildingMaterialForOutput(string? raw)
    {
        if (ContainsTextualGroupSeparatorEscape(raw))
            return Invalid(true, NormalizeTransport(raw), "Baskı/kamera ham verisinde metinsel GS/FNC1 gösterimi kullanılamaz; gerçek ASCII 29 gereklidir.");

        return ValidateBuildingMaterial(raw);
    }

    /// <summary>
    /// Escapes are replaced only when raw has no real GS and does not look like a 31-character
    /// separator-free identification code. This keeps a serial such as "...&lt;gs&gt;..." made of
    /// GS1 characters from being split. Returns an empty string for null.
    /// </summary>
    public static string NormalizeTransport(string? raw)
    {
        if (raw is null) return string.Empty;
        bool looksLikePaperGs1 = raw.Length == 31 && HasAi01And21Prefix(raw) && raw[18..].ToCharArray().All(IsGs1XCharacter);
        string value = raw.Contains(GroupSeparator) || looksLikePaperGs1
            ? raw
            : GsEscapeRegex.Replace(raw, GroupSeparator.ToString());

        // Zero-width/BOM characters must never become the method marker for 2D marking.
        return value
            .Replace("\uFEFF", string.Empty, StringComparison.Ordinal)
            .Replace("\u200B", string.Empty, StringComparison.Ordinal)
            .Replace("\u200C", string.Empty, StringComparison.Ordinal)
            .Replace("\u200D", string.Empty, StringComparison.Ordinal)
            .Replace("\u2060", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// True only when no real GS is present and an escape spelling matches.
    /// </summary>
    public static bool ContainsTextualGroupSeparatorEscape(string? raw) =>
        !string.IsNullOrEmpty(raw) && !raw.Contains(GroupSeparator) && GsEscapeRegex.IsMatch(raw);

    /// <summary>
    /// Requires exactly 14 ASCII digits; any other input returns false rather than throwing.
    /// </summary>
    public static bool HasValidGtinCheckDigit(string? gtin)
    {
        if (gtin is null || gtin.Length != GtinLength || !gtin.All(static ch => ch is >= '0' and <= '9'))
            return false;

        return HasValidGs1Mod10CheckDigit(gtin);
    }

    /// <summary>
    /// Same check applied to an 18-digit SSCC.
    /// </summary>
    public static bool HasValidSsccCheckDigit(string? sscc)
    {
        if (sscc is null || sscc.Length != 18 || !sscc.All(static ch => ch is >= '0' and <= '9'))
            return false;
        return HasValidGs1Mod10CheckDigit(sscc);
    }

    /// <summary>
    /// Reports only the first offending character: zero-width or BOM characters, non-breaking
    /// space, any control character other than GS (including CR, LF and tab) and any surrogate, so
    /// every character outside the BMP is rejected.
    /// </summary>
    internal static bool TryDescribeForbiddenInputCharacter(string? raw, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrEmpty(raw))
            return false;

        for (int i = 0; i < raw.Length; i++)
        {
            char ch = raw[i];
            if (ch == GroupSeparator)
                continue;

            bool zeroWidthFormat = ch is '\uFEFF' or '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\u00A0';
            if (!zeroWidthFormat && !char.IsControl(ch) && !char.IsSurrogate(ch))
                continue;

            error = $"Ham kod GS dışında yasak gizli/kontrol karakteri içeriyor. Index={i}, U+{(int)ch:X4}.";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Weights alternate 3,1 starting with weight 3 on the digit just left of the check digit.
    /// Example "04006381333931": the weighted sum of the first 13 digits is 89, so check = (10 - 9)
    /// % 10 = 1, which matches the final 1.
    /// </summary>
    private static bool HasValidGs1Mod10CheckDigit(string value)
    {
        int length = value.Length - 1;
        int sum = 0;
        for (int i = 0; i < length; i++)
        {
            int digit = value[i] - '0';
            int posFromRight = length - i;
            sum += digit * (posFromRight % 2 == 1 ? 3 : 1);
        }

        // The outer % 10 maps a sum ending in 0 to a check digit of 0 instead of 10.
        int check = (10 - (sum % 10)) % 10;
        int actual = value[^1] - '0';
        return actual == check;
    }

    /// <summary>
    /// char.IsDigit also accepts non-ASCII decimal digits, so such input counts as a candidate and
    /// is then rejected by the GTIN check.
    /// </summary>
    private static bool HasAi01And21Prefix(string value) =>
        value.Length >= 18 &&
        value.StartsWith("01", StringComparison.Ordinal) &&
        value.AsSpan(2, GtinLength).ToArray().All(char.IsDigit) &&
        value.AsSpan(16, 2).SequenceEqual("21");

    /// <summary>
    /// Used only to choose an error message. It looks for "93" six characters from the end, or for
    /// "92" 46 characters from the end preceded by "91" at or after the serial start.
    /// </summary>
    private static bool LooksLikeUnseparatedCrypto(string value)
    {
        if (value.Length < 24)
            return false;
        if (value.Length >= ShortVerificationLength + 2 && value.AsSpan(value.Length - (ShortVerificationLength + 2), 2).SequenceEqual("93"))
            return true;
        if (value.Length >= CryptoSignatureLength + 2 && value.AsSpan(value.Length - (CryptoSignatureLength + 2), 2).SequenceEqual("92"))
        {
            int ai91Start = value.Length - (CryptoSignatureLength + 2) - (CryptoKeyLength + 2);
            return ai91Start >= 18 && value.AsSpan(ai91Start, 2).SequenceEqual("91");
        }
        return false;
    }

    /// <summary>
    /// The GS1 printable character set; it excludes space and GS, so neither can appear inside a
    /// field value.
    /// </summary>
    public static bool IsGs1XCharacter(char ch) =>
        ch is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '!' or '"' or '%' or '&' or '\'' or '(' or ')' or '*' or '+' or ',' or '-' or '.' or '/' or ':' or ';' or '<' or '=' or '>' or '?';

    /// <summary>
    /// Empty values fail, so every field checked with this must carry at least one character.
    /// </summary>
    private static bool IsPrintableGs1Value(string value) => value.Length > 0 && value.All(IsGs1XCharacter);

    private static ChestnyCodeValidationResult Valid(ChestnyCodeKind kind, string normalized, string gtin, string serial) =>
        new(true, true, kind, normalized, gtin, serial, string.Empty);

    /// <summary>
    /// Kind is always None for failures, so IsPrintableMarkingCode is false.
    /// </summary>
    private static ChestnyCodeValidationResult Invalid(bool isCandidate, string normalized, string error, string gtin = "", string serial = "") =>
        new(isCandidate, false, ChestnyCodeKind.None, normalized, gtin, serial, error);
}
