/*
 * Prepares raw field values for ZPL output. It turns textual group-separator placeholders into the
 * real GS character and checks barcode payloads for hidden or control characters. DataMatrix data
 * goes through regulated-code and SSCC checks, and results are escaped for ^FH hex fields or ^BX
 * GS1 data. NormalizeBarcodePayloadForPrint starts with NormalizeGsPlaceholders, and both
 * NormalizeDataMatrixPayloadForPrint and EncodeGs1DataMatrixPayload start with
 * NormalizeBarcodePayloadForPrint. Rejections are InvalidOperationException messages prefixed with
 * the caller's context.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RalroRo.RusCodes;

namespace RalroRo.Printing.Zebra.Encoding;

public static class ZplFieldDataEncoder
{
    /// <summary>
    /// ASCII 29 (0x1D), the GS1 group separator. Every placeholder form is rewritten to it, and the
    /// encoders treat it as FNC1.
    /// </summary>
    private const char GroupSeparator = '\u001D';

    /// <summary>
    /// Null becomes an empty string, and empty input is returned without any replacement.
    /// </summary>
    public static string NormalizeGsPlaceholders(string? raw)
    {
        string text = raw ?? string.Empty;

        if (text.Length == 0)
        {
            return text;
        }

        // Matches underscore-escaped forms such as _x1d_ or _x001D_, with any number of leading
        // zeros and any letter case.
        text = Regex.Replace(
            text,
            "_x0*1d_",
            GroupSeparator.ToString(),
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // Placeholder spellings are replaced one after another. Because the comparison ignores
        // case, upper and lower case entries match the same text, e.g. "a<gs>b" becomes a, GS, b.
        foreach (string token in new[]
        {
            @"\u001d",
            @"\u001D",
            @"\x1d",
            @"\x1D",
            @"\035",
            "<GS>",
            "<gs>",
            "[GS]",
            "[gs]",
            "{GS}",
            "{gs}",
            "<FNC1>",
            "<fnc1>",
            "[FNC1]",
            "[fnc1]",
            "^]",
            "␝",
            "&#29;",
            "&#x1D;",
            "&#x1d;"
        })
        {
            text = text.Replace(token, GroupSeparator.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        return text;
    }

    /// <summary>
    /// Returns only the normalized text from the scanner's field normalization, passing
    /// preserveGroupSeparator through to it.
    /// </summary>
    public static string NormalizeImportedCell(string? raw, bool preserveGroupSeparator = true)
    {
        return HiddenCharacterScanner
            .NormalizeForField(raw, preserveGroupSeparator)
            .Normalized;
    }

    /// <summary>
    /// Dataset/PDF/job kökenli barkod-DataMatrix payload'larını ZPL ilk hücresine
    /// gömmeden önce yalnızca gerçekten yasak denetim/format karakterlerini reddeder.
    /// GS1 ayırıcı ve ^ sonraki kodlama adımında güvenli kaçışlanabilir; diğer çubuk
    /// kodlar içinde ham caret etkisi yaratabileceği için hiçbir zaman sessizce kabul edilmez.
    /// </summary>
    public static string NormalizeBarcodePayloadForPrint(string? raw, string context)
    {
        // Placeholders are expanded first, so a typed "<GS>" reaches the character checks as a
        // real separator instead of literal text.
        string text = NormalizeGsPlaceholders(raw ?? string.Empty);

        if (text.Length == 0)
        {
            return text;
        }

        // The scan keeps GS, and the loop below checks the normalized text rather than the input.
        HiddenCharacterScanResult scan = HiddenCharacterScanner.NormalizeForField(text, true);

        for (int i = 0; i < scan.Normalized.Length; i++)
        {
            char ch = scan.Normalized[i];

            // GS is the one control character allowed through, since it is the GS1 field
            // separator.
            if (ch == GroupSeparator)
            {
                continue;
            }

            if (ch == '\u00A0')
            {
                throw new InvalidOperationException(
                    $"{context}: barkod/DataMatrix alanında NBSP gizli boşluk var. Index={i}, U+00A0.");
            }

            // Either half of a surrogate pair is rejected, so any character outside the Basic
            // Multilingual Plane, such as an emoji, fails here.
            if (char.IsSurrogate(ch))
            {
                throw new InvalidOperationException(
                    $"{context}: barkod/DataMatrix alanında desteklenmeyen surrogate karakter var. Index={i}, U+{(int)ch:X4}.");
            }

            UnicodeCategory category = char.GetUnicodeCategory(ch);

            // Every other Control or Format character fails. For example, a TAB is reported as
            // U+0009 with category Control.
            if (category is UnicodeCategory.Control or UnicodeCategory.Format)
            {
                throw new InvalidOperationException(
                    $"{context}: barkod/DataMatrix alanında GS/FNC1 dışında gizli/kontrol karakteri var. Index={i}, U+{(int)ch:X4}, Kategori={category}.");
            }
        }

        return scan.Normalized;
    }

    /// <summary>
    /// GS1 modunda düzenlemeye tabi kod adayları yalnızca RusCodes tarafından
    /// doğrulanmış canonical forma dönüştürülür; ağ, depolama ve veritabanı
    /// doğrulaması burada yapılmaz.
    /// Plain modda düzenlemeye tabi aday veya GS ayırıcı içeren payload reddedilir;
    /// böylece eski yardımcı çağrıları üzerinden gerçek Plain DataMatrix'e bir GS yayımlanamaz.
    /// </summary>
    public static string NormalizeDataMatrixPayloadForPrint(
        string? raw,
        bool gs1Mode,
        string context)
    {
        // For non-regulated codes the returned text comes from this normalized payload, while the
        // regulated-code check below is given the raw input.
        string text = NormalizeBarcodePayloadForPrint(raw, context);
        RegulatedGs1CodeValidationResult validation =
            RegulatedGs1CodeFormat.ValidateForOutput(raw);

        if (!gs1Mode)
        {
            // Plain mode refuses both regulated candidates and any GS, so a separator never
            // reaches a non-GS1 symbol.
            if (validation.IsCandidate || text.Contains(GroupSeparator))
            {
                throw new InvalidOperationException(
                    context + ": düzenlemeye tabi veya GS ayırıcılı kod Plain DataMatrix modunda basılamaz; GS1 modu zorunludur.");
            }

            return text;
        }

        if (validation.IsCandidate)
        {
            // A candidate must pass the RusCodes check, and its canonical NormalizedCode is
            // returned in place of the text.
            if (!validation.IsPrintableMarkingCode)
            {
                throw new InvalidOperationException(
                    context + ": düzenlemeye tabi GS1 kodu geçersiz: " + validation.Error);
            }

            return validation.NormalizedCode;
        }

        // GS1 SSCC etiketleri AI00 ile üretilir.
        // Kontrol basamağı eşleşmeyen veri reddedilir.
        if (text.Length == 18 && text.All(char.IsDigit))
        {
            if (!ChestnyCodeFormat.HasValidSsccCheckDigit(text))
            {
                throw new InvalidOperationException(context + ": SSCC kontrol basamağı geçersiz.");
            }

            return "00" + text;
        }

        // A 20-character value starting with 00 is taken as AI 00 plus an SSCC. It is returned
        // unchanged only if it is all digits and its last 18 digits pass the check digit test.
        if (text.Length == 20 &&
            text.StartsWith("00", StringComparison.Ordinal))
        {
            if (!text.All(char.IsDigit) ||
                !ChestnyCodeFormat.HasValidSsccCheckDigit(text[2..]))
            {
                throw new InvalidOperationException(context + ": AI 00 SSCC kontrol basamağı geçersiz.");
            }

            return text;
        }

        // Any other payload in GS1 mode is rejected rather than printed without a matching
        // profile.
        throw new InvalidOperationException(
            context + ": GS1 DataMatrix için desteklenen ve doğrulanmış bir profil bulunamadı.");
    }

    /// <summary>
    /// Metin/QR payload'larını basıldıktan sonra veri doğrulamasını bozabilecek
    /// gizli karakterlerden ayıkla; Türkçe/UTF-8 ve normal ASCII etkilenmez.
    /// </summary>
    public static string NormalizeTextPayloadForPrint(string? raw)
    {
        string text = raw ?? string.Empty;

        if (text.Length == 0)
        {
            return text;
        }

        var sb = new StringBuilder(text.Length);

        foreach (char ch in text)
        {
            // Zero-width space, non-joiner, joiner, word joiner and byte-order mark are removed
            // outright, leaving no space behind.
            if (ch is '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF')
            {
                continue;
            }

            // Tabs, line breaks and NBSP become ordinary spaces, so "A\r\nB" turns into "A  B"
            // with two spaces.
            if (ch is '\t' or '\n' or '\r' or '\u00A0')
            {
                sb.Append(' ');
                continue;
            }

            UnicodeCategory category = char.GetUnicodeCategory(ch);

            // Other control or format characters are dropped, while letters such as Turkish ğ or ş
            // fall through to Append.
            if (category is UnicodeCategory.Control or UnicodeCategory.Format)
            {
                continue;
            }

            sb.Append(ch);
        }

        return sb.ToString();
    }

    /// <summary>
    /// GS ayırıcı korunur; kırpma yapılmaz. ^, ~, \, TAB/CR/LF ve diğer
    /// kontrol karakterleri ^FH için HEX escape ile yazılır.
    /// </summary>
    public static string EncodeForFieldHex(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        // GS is kept by the scan so it can be written as \1D below.
        string text = HiddenCharacterScanner.NormalizeForField(raw, true).Normalized;

        var sb = new StringBuilder(text.Length + 16);

        foreach (char ch in text)
        {
            // Explicit cases come before the general test, so the printable ^, ~ and backslash are
            // still escaped. For example, "a^b" becomes a\5Eb.
            sb.Append(ch switch
            {
                GroupSeparator => @"\1D",
                '^' => @"\5E",
                '~' => @"\7E",
                '\\' => @"\5C",
                '\r' => @"\0D",
                '\n' => @"\0A",
                '\t' => @"\09",
                _ when MustHexEscape(ch) => ToHexEscape(ch),
                _ => ch.ToString()
            });
        }

        return sb.ToString();
    }

    /// <summary>
    /// Zebra ^BX için GS1 payload yazımı: başa _1 (FNC1) eklenir, GS ayırıcılar _1,
    /// alt çizgi __ olarak yazılır; ^, ~, \ ve yazdırılamayan baytlar HEX escape ile yazılır.
    /// </summary>
    public static string EncodeGs1DataMatrixPayload(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        // The payload is checked first. The optional leading GS is handled next, because the
        // output always begins with the _1 FNC1 written below.
        string text = NormalizeBarcodePayloadForPrint(raw, "GS1 DataMatrix");
        int offset = 0;
        // One leading GS is taken as the start marker and dropped, and two in a row are rejected.
        if (text.Length > 0 && text[0] == GroupSeparator)
        {
            if (text.Length > 1 && text[1] == GroupSeparator)
                throw new InvalidOperationException("GS1 DataMatrix payload'u birden fazla başlangıç FNC1/GS işareti içeremez.");
            offset = 1;
        }

        // Bytes are encoded rather than chars, so a non-ASCII character becomes several escapes,
        // e.g. ü gives \C3\BC.
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text[offset..]);
        var sb = new StringBuilder(bytes.Length * 3 + 2);
        sb.Append("_1");

        foreach (byte b in bytes)
        {
            // An inner GS becomes _1 and a literal underscore is doubled. So "A_B", then GS, then
            // "C" is written as A__B_1C after the leading _1.
            if (b == 0x1D) sb.Append("_1");
            else if (b == (byte)'_') sb.Append("__");
            else if (b >= 32 && b <= 126 && b is not ((byte)'^') and not ((byte)'~') and not ((byte)'\\'))
                sb.Append((char)b);
            else
                sb.Append('\\').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Placeholders are expanded before the debug rendering, so "&lt;GS&gt;" is shown the same way
    /// as a real separator.
    /// </summary>
    public static string ToVisibleDebugString(string? raw)
    {
        return HiddenCharacterScanner.ToVisibleDebugString(NormalizeGsPlaceholders(raw));
    }

    /// <summary>
    /// Returns true for C0 controls and DEL, and for Control or Format characters up to 255, such
    /// as U+0080 to U+009F or the soft hyphen U+00AD. Anything above 255 is never escaped.
    /// </summary>
    private static bool MustHexEscape(char ch)
    {
        if (ch <= 31 || ch == 127)
        {
            return true;
        }

        UnicodeCategory category = char.GetUnicodeCategory(ch);

        return ch <= 255 &&
            category is UnicodeCategory.Control or UnicodeCategory.Format;
    }

    /// <summary>
    /// Writes a backslash and two uppercase hex digits, e.g. U+0007 gives \07. Characters above 255
    /// come back unchanged.
    /// </summary>
    private static string ToHexEscape(char ch)
    {
        if (ch <= 255)
        {
            return @"\" + ((int)ch).ToString("X2");
        }

        return ch.ToString();
    }
}
