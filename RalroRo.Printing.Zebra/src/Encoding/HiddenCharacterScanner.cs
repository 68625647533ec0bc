/*
 * Scans ZPL field text for invisible or control characters and reports each one with its position,
 * code point and a short name, while keeping every character in the output. NormalizeForField
 * first runs the input through ZplFieldDataEncoder.NormalizeGsPlaceholders and then scans that
 * result, so the finding indexes and the returned text both refer to the placeholder-resolved
 * string. ToVisibleDebugString is the display counterpart: it turns the same characters into
 * bracketed tags so a person can read the value. HiddenCharacterFinding holds one reported
 * character.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RalroRo.Printing.Zebra.Encoding;

/// <summary>
/// ZPL alan değerlerindeki gizli karakterleri keşfetmek için okunabilirlik-öncelikli tarayıcı.
/// ZPL başlık/alan emitter'ı değiştirmez; inceleme için kullanılır.
/// </summary>
public static class HiddenCharacterScanner
{
    /// <summary>
    /// ASCII group separator (0x1D). It is checked before the switch below, so it gets its own "GS"
    /// finding and critical flag.
    /// </summary>
    public const char GroupSeparator = (char)0x1D;

    /// <summary>
    /// Alan değeri için hafif normalizasyon:
    /// zero-width sapma işaretleri korunur, literal &lt;GS&gt; gerçek karaktere çevrilir.
    /// </summary>
    public static HiddenCharacterScanResult NormalizeForField(string? value, bool preserveGroupSeparator = true)
    {
        value ??= string.Empty;
        // Findings are indexed against this converted value, not the caller's original string. A
        // placeholder that collapses to one character shifts every later index.
        value = ZplFieldDataEncoder.NormalizeGsPlaceholders(value);

        var normalized = new StringBuilder(value.Length);
        var findings = new List<HiddenCharacterFinding>();

        for (var index = 0; index < value.Length; index++)
        {
            var ch = value[index];
            // The code is formatted as four uppercase hex digits, e.g. a tab gives "U+0009" and a
            // BOM gives "U+FEFF".
            var code = $"U+{(int)ch:X4}";

            if (ch == GroupSeparator)
            {
                // GS is the only character that can be marked critical. With
                // preserveGroupSeparator false, the finding reads "PreservedByPolicy" with
                // IsCritical true, but the character is still kept in the output.
                findings.Add(new HiddenCharacterFinding(
                    index,
                    code,
                    "GS",
                    preserveGroupSeparator ? "Preserved" : "PreservedByPolicy",
                    !preserveGroupSeparator));
                normalized.Append(ch);
                continue;
            }

            // These named cases take precedence over the category fallback below. Tab, CR and LF
            // are Control characters, and BOM, ZWSP, ZWNJ, ZWJ and WJ are Format characters, so
            // without the continue they would be reported twice.
            switch (ch)
            {
                case '\uFEFF':
                    findings.Add(new HiddenCharacterFinding(index, code, "BOM", "Preserved", false));
                    normalized.Append(ch);
                    continue;
                case '\u00A0':
                    findings.Add(new HiddenCharacterFinding(index, code, "NBSP", "Preserved", false));
                    normalized.Append(ch);
                    continue;
                case '\u200B':
                    findings.Add(new HiddenCharacterFinding(index, code, "ZWSP", "Preserved", false));
                    normalized.Append(ch);
                    continue;
                // ZWNJ, ZWJ and word joiner share one name here, although ToVisibleDebugString
                // gives each its own tag.
                case '\u200C' or '\u200D' or '\u2060':
                    findings.Add(new HiddenCharacterFinding(index, code, "ZeroWidthFormat", "Preserved", false));
                    normalized.Append(ch);
                    continue;
                case '\t':
                    findings.Add(new HiddenCharacterFinding(index, code, "TAB", "Preserved", false));
                    normalized.Append(ch);
                    continue;
                case '\r':
                    findings.Add(new HiddenCharacterFinding(index, code, "CR", "Preserved", false));
                    normalized.Append(ch);
                    continue;
                case '\n':
                    findings.Add(new HiddenCharacterFinding(index, code, "LF", "Preserved", false));
                    normalized.Append(ch);
                    continue;
            }

            // This is the fallback for any other control or format character. The finding's name
            // is the enum name, e.g. U+0000 gives "Control". Surrogate halves of emoji fall in the
            // Surrogate category and produce no finding.
            var category = char.GetUnicodeCategory(ch);
            if (category is UnicodeCategory.Control or UnicodeCategory.Format)
            {
                findings.Add(new HiddenCharacterFinding(index, code, category.ToString(), "Preserved", false));
            }

            normalized.Append(ch);
        }

        return new HiddenCharacterScanResult(value, normalized.ToString(), findings);
    }

    public static string ToVisibleDebugString(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;

        // The extra 16 slots leave some room for the tags, which are longer than the single
        // characters they replace.
        var result = new StringBuilder(value.Length + 16);
        foreach (var ch in value)
        {
            result.Append(ch switch
            {
                '\u001D' => "<GS>",
                '\uFEFF' => "<BOM>",
                '\u00A0' => "<NBSP>",
                '\u200B' => "<ZWSP>",
                '\u200C' => "<ZWNJ>",
                '\u200D' => "<ZWJ>",
                '\u2060' => "<WJ>",
                '\t' => "<TAB>",
                '\r' => "<CR>",
                '\n' => "<LF>",
                _ => ch.ToString()
            });
        }

        return result.ToString();
    }
}

/// <summary>
/// Index is the position in the scanned string, and Code is the "U+XXXX" text. Action is
/// "Preserved" or "PreservedByPolicy". IsCritical is true only for a GS scanned with
/// preserveGroupSeparator false.
/// </summary>
public sealed record HiddenCharacterFinding(
    int Index,
    string Code,
    string Name,
    string Action,
    bool IsCritical);
