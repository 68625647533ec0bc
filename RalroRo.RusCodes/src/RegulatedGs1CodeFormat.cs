/*
 * Validates raw GS1 DataMatrix payloads against two regulated profiles and returns a single result
 * record. Validate tries the Turkish layout 01+GTIN+21+serial+GS+17+date+10+batch first. It falls
 * back to ChestnyCodeFormat.ValidateBuildingMaterial only when the Turkish checks report that the
 * input is not a candidate, and it copies that fallback's fields. ValidateForOutput wraps Validate
 * and also rejects input that contains a textual group-separator escape. The Turkish path strips a
 * scanner prefix and finds the first GS after the serial start. It then checks GTIN, serial,
 * expiry and batch in that order and stops at the first failure.
 */
using System.Globalization;

namespace RalroRo.RusCodes;

/// <summary>
/// Türkiye İlaç Takip Sistemi ve Rusya Chestny ZNAK GS1 DataMatrix
/// yapılarını doğrular.
/// </summary>
public static class RegulatedGs1CodeFormat
{
    /// <summary>
    /// Same literal as RegulatedGs1ProfileCatalog.ChestnyBuildingMaterialProfileId, but it is a
    /// separate constant, so changing one does not change the other.
    /// </summary>
    public const string ChestnyBuildingMaterialProfile = "RU-CHESTNY-BUILDING-MATERIAL";
    /// <summary>
    /// Same literal as RegulatedGs1ProfileCatalog.TurkeyItsProfileId; keep the two in step by hand.
    /// </summary>
    public const string TurkeyItsProfile = "TR-ITS-GS1-01-21-17-10";

    /// <summary>
    /// A Turkish result is returned whenever IsCandidate is true, even when it is invalid. For
    /// example, a 01/21 code with a bad GTIN check digit is reported as a Turkish error and is
    /// never handed to the Russian validator.
    /// </summary>
    public static RegulatedGs1CodeValidationResult Validate(string raw)
    {
        var turkish = ValidateTurkeyIts(raw);
        if (turkish.IsCandidate)
        {
            return turkish;
        }

        var chestny = ChestnyCodeFormat.ValidateBuildingMaterial(raw);
        // Any ChestnyCodeKind without an explicit arm maps to None, so a new Russian kind shows up
        // as None until an arm is added here.
        var kind = chestny.Kind switch
        {
            ChestnyCodeKind.Identification => RegulatedGs1CodeKind.ChestnyIdentification,
            ChestnyCodeKind.Standard => RegulatedGs1CodeKind.ChestnyStandard,
            ChestnyCodeKind.Short => RegulatedGs1CodeKind.ChestnyShort,
            _ => RegulatedGs1CodeKind.None
        };

        return new RegulatedGs1CodeValidationResult(
            chestny.IsCandidate,
            chestny.IsValid,
            kind,
            chestny.NormalizedCode,
            chestny.Gtin,
            chestny.Serial,
            chestny.Error);
    }

    /// <summary>
    /// Baskı/kamera çıktısı için doğrulama. Ham veride yalnızca gerçek
    /// GS/ASCII 29 kabul edilir; metinsel GS/FNC1 gösterimleri reddedilir.
    /// </summary>
    public static RegulatedGs1CodeValidationResult ValidateForOutput(string raw)
    {
        var validation = Validate(raw);
        // The escape check runs on the original raw text, not on the normalized code, so a textual
        // escape fails output validation even when Validate accepted the code.
        if (!ChestnyCodeFormat.ContainsTextualGroupSeparatorEscape(raw))
        {
            return validation;
        }

        // The result is forced to an invalid candidate with Kind None, but GTIN and serial are
        // kept from the normal validation for display.
        return new RegulatedGs1CodeValidationResult(
            IsCandidate: true,
            IsValid: false,
            Kind: RegulatedGs1CodeKind.None,
            NormalizedCode: ChestnyCodeFormat.NormalizeTransport(raw),
            Gtin: validation.Gtin,
            Serial: validation.Serial,
            Error: "Baskı/kamera ham verisinde metinsel GS/FNC1 gösterimi kullanılamaz; gerçek ASCII 29 gereklidir.");
    }

    /// <summary>
    /// Türkiye TİTCK İTS FNC1 sırası:
    /// AI 01 ürün tanımlayıcısı (sabit 16 hane),
    /// AI 21 İTS Ürün Seri Numarası, gerçek FNC1 seperatörü,
    /// AI 17 son kullanma tarihi, AI 10 parti/lot.
    /// </summary>
    public static RegulatedGs1CodeValidationResult ValidateTurkeyIts(string raw)
    {
        // Normalization happens first and the envelope is stripped afterwards, so every index
        // below counts from the AI 01 digits rather than from any "]d2" prefix or leading GS.
        var normalized = StripScannerEnvelope(ChestnyCodeFormat.NormalizeTransport(raw), out var envelopeError);
        var hasAi01And21Prefix = HasAi01And21Prefix(normalized);
        // The search starts at index 18, just after "01"+14 digits+"21", so only a GS that ends
        // the serial is found.
        var requiredGroupSeparator = hasAi01And21Prefix ? normalized.IndexOf((char)0x1D, 18) : -1;
        var hasValidAi17Prefix = requiredGroupSeparator >= 0
            && requiredGroupSeparator + 3 <= normalized.Length
            && normalized.AsSpan(requiredGroupSeparator + 1).StartsWith("17", StringComparison.Ordinal);
        // Covers codes that look Turkish but lack the GS, so they are reported as a Turkish error
        // instead of being passed to the other profile.
        var missingRequiredGroupSeparator = requiredGroupSeparator < 0
            && hasAi01And21Prefix
            && LooksLikeItsWithoutRequiredGs(normalized);

        // Example: a Russian code 01…21…GS91… has a GS, but "91" follows it rather than "17", so
        // Empty makes it a non-candidate and Validate falls through.
        if (!hasAi01And21Prefix || (!hasValidAi17Prefix && !missingRequiredGroupSeparator))
        {
            return Empty(normalized);
        }

        if (!string.IsNullOrEmpty(envelopeError))
        {
            return Invalid(normalized, envelopeError);
        }

        if (ChestnyCodeFormat.TryDescribeForbiddenInputCharacter(raw, out var forbiddenInput))
        {
            return Invalid(normalized, forbiddenInput);
        }

        // Indices 2 to 15 hold the 14 GTIN digits; HasAi01And21Prefix already proved they are
        // digits.
        var gtin = normalized[2..16];
        if (!ChestnyCodeFormat.HasValidGtinCheckDigit(gtin))
        {
            return Invalid(normalized, "Türkiye İTS AI 01 GTIN kontrol basamağı geçersiz.", gtin);
        }

        // Only reachable through missingRequiredGroupSeparator, because every other path to this
        // point found a GS.
        if (requiredGroupSeparator < 0)
        {
            return Invalid(normalized, "Türkiye İTS AI 21 seri alanından sonra gerçek GS (ASCII 29) ayracı yok.", gtin);
        }

        // A GS at index 18 yields an empty serial, which fails the minimum length of 1.
        var serial = normalized[18..requiredGroupSeparator];
        if (!IsPrintableGs1Value(serial, 1, 20))
        {
            return Invalid(normalized, "Türkiye İTS AI 21 seri alanı 1-20 GS1 CSET 82 karakteri olmalıdır.", gtin, serial);
        }

        var trailingIdentifiers = normalized[(requiredGroupSeparator + 1)..];
        // The minimum of 11 is "17" plus six date digits plus "10" plus at least one batch
        // character.
        if (trailingIdentifiers.Length < 11 || !trailingIdentifiers.StartsWith("17", StringComparison.Ordinal))
        {
            return Invalid(normalized, "Türkiye İTS kodunda AI 21 sonrasında AI 17 bulunmalıdır.", gtin, serial);
        }

        // Example: trailing text "17261231" + "10" + "LOT1" gives the date "261231" from indices 2
        // to 7, "10" at index 8 and the batch "LOT1" from index 10 to the end.
        if (!IsValidGs1Expiry(trailingIdentifiers[2..8]))
        {
            return Invalid(normalized, "Türkiye İTS AI 17 tarihi YYMMDD biçiminde ve takvimsel olarak geçerli olmalıdır.", gtin, serial);
        }

        if (!trailingIdentifiers.AsSpan(8).StartsWith("10", StringComparison.Ordinal))
        {
            return Invalid(normalized, "Türkiye İTS AI 17 sonrasında AI 10 parti/lot alanı bulunmalıdır.", gtin, serial);
        }

        var batch = trailingIdentifiers[10..];
        if (!IsPrintableGs1Value(batch, 1, 20))
        {
            return Invalid(normalized, "Türkiye İTS AI 10 parti/lot alanı 1-20 GS1 CSET 82 karakteri olmalı ve son alan olduğu için GS taşımamalıdır.", gtin, serial);
        }

        return new RegulatedGs1CodeValidationResult(
            true,
            true,
            RegulatedGs1CodeKind.TurkeyIts,
            normalized,
            gtin,
            serial,
            string.Empty);
    }

    /// <summary>
    /// Removes a "]d2" symbology prefix, matched case-insensitively, and then a single leading GS.
    /// When two leading GS characters appear, it sets error and returns the text with both still
    /// present.
    /// </summary>
    private static string StripScannerEnvelope(string normalized, out string error)
    {
        error = string.Empty;

        if (normalized.StartsWith("]d2", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[3..];
        }

        if (normalized.Length > 0 && normalized[0] == (char)0x1D)
        {
            if (normalized.Length > 1 && normalized[1] == (char)0x1D)
            {
                error = "Birden fazla başlangıç FNC1/GS işareti bulundu.";
                return normalized;
            }

            normalized = normalized[1..];
        }

        return normalized;
    }

    /// <summary>
    /// Requires at least 18 characters: "01", exactly 14 digits, then "21" at indices 16 and 17.
    /// </summary>
    private static bool HasAi01And21Prefix(string value)
        => value.Length >= 18
            && value.StartsWith("01", StringComparison.Ordinal)
            && value.AsSpan(2, 14).ToArray().All(char.IsDigit)
            && value.AsSpan(16, 2).SequenceEqual("21".AsSpan());

    /// <summary>
    /// Scans for "17", six digits and "10" starting from index 19, since the serial has at least 1
    /// character. The scan goes no later than index 38 (a 20-character serial) and keeps 10
    /// characters after the start. For example, with serial "ABC" the scan finds "17261231"
    /// followed by "10" at index 21 and returns true.
    /// </summary>
    private static bool LooksLikeItsWithoutRequiredGs(string value)
    {
        var latestPotentialAi17 = Math.Min(18 + 20, value.Length - 10);
        for (var index = 18 + 1; index <= latestPotentialAi17; index++)
        {
            if (!value.AsSpan(index).StartsWith("17", StringComparison.Ordinal) || index + 10 > value.Length)
            {
                continue;
            }

            if (value.AsSpan(index + 2, 6).ToArray().All(char.IsDigit)
                && value.AsSpan(index + 8).StartsWith("10", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsValidGs1Expiry(string value)
    {
        if (value.Length != 6 || !value.All(char.IsDigit))
        {
            return false;
        }

        // Two-digit years are read as 2000 to 2099. For example, "240230" gives February 2024,
        // which has 29 days, so the date is rejected, while "250200" passes because day 00 is
        // allowed.
        var year = 2000 + int.Parse(value.Substring(0, 2), NumberStyles.Integer, CultureInfo.InvariantCulture);
        var month = int.Parse(value.Substring(2, 2), NumberStyles.Integer, CultureInfo.InvariantCulture);
        var day = int.Parse(value.Substring(4, 2), NumberStyles.Integer, CultureInfo.InvariantCulture);
        if (month is < 1 or > 12)
        {
            return false;
        }

        // GS1 tarih alanında gün=00 "ay sonu" anlamına gelebilir. Yine de
        // artık/gerçek olmayan ay günleri reddedilir.
        return day == 0 || day <= DateTime.DaysInMonth(year, month);
    }

    /// <summary>
    /// Length bounds are inclusive, and every character must satisfy
    /// ChestnyCodeFormat.IsGs1XCharacter.
    /// </summary>
    private static bool IsPrintableGs1Value(string value, int minimumLength, int maximumLength)
        => value.Length >= minimumLength
            && value.Length <= maximumLength
            && value.All(ChestnyCodeFormat.IsGs1XCharacter);

    /// <summary>
    /// A non-candidate result lets Validate try the next profile.
    /// </summary>
    private static RegulatedGs1CodeValidationResult Empty(string normalized)
        => new(false, false, RegulatedGs1CodeKind.None, normalized, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// A candidate that failed: Kind stays None, and the GTIN and serial are filled in only once
    /// they have been extracted.
    /// </summary>
    private static RegulatedGs1CodeValidationResult Invalid(string normalized, string error, string gtin = "", string serial = "")
        => new(true, false, RegulatedGs1CodeKind.None, normalized, gtin, serial, error);
}
