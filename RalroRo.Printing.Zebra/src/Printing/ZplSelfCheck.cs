/*
 * Checks generated ZPL text with plain substring scans. It collects every problem as a message
 * instead of stopping at the first one. CheckEnvelopeAndFields is the shared base: it checks the
 * ^XA/^XZ envelope, ^CI28, raw GS characters and each ^FD...^FS field. CheckProductZpl and
 * CheckBoxZpl add the reset, size, origin and geometry commands each label kind must contain.
 * Product labels also need ^BX, ^FH\ and a valid GS1 DataMatrix field. EnsureSafeZpl runs only the
 * base check and throws a ZplBuildException listing all messages.
 */
namespace RalroRo.Printing.Zebra.Printing;

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch failed ZPL checks.
/// </summary>
public sealed class ZplBuildException : InvalidOperationException
{
    public ZplBuildException(string message) : base(message) { }
    public ZplBuildException(string message, Exception innerException) : base(message, innerException) { }
}

public static class ZplSelfCheck
{
    private const char GroupSeparator = '\u001D';

    public static IReadOnlyList<string> CheckProductZpl(string zpl)
    {
        ArgumentNullException.ThrowIfNull(zpl);
        var errors = new List<string>();
        errors.AddRange(CheckEnvelopeAndFields(zpl));
        RequireContains(zpl, "^PON", "Normal print orientation reseti ^PON yok.", errors);
        RequireContains(zpl, "^FWN", "Normal field orientation reseti ^FWN yok.", errors);
        RequireContains(zpl, "^LS0", "Label shift reseti ^LS0 yok.", errors);
        RequireContains(zpl, "^PW", "Etiket genişliği ^PW yok.", errors);
        RequireContains(zpl, "^LL", "Etiket yüksekliği ^LL yok.", errors);
        RequireContains(zpl, "^LT", "Label top reset/ayar komutu ^LT yok.", errors);
        RequireContains(zpl, "^LH", "Gerçek baskı başlangıcı ^LH yok.", errors);
        RequireContains(zpl, "JT-ZEBRA-GEOMETRY", "ZPL geometri teşhis satırı yok.", errors);
        RequireContains(zpl, "^BX", "Ürün DataMatrix komutu ^BX yok.", errors);
        RequireContains(zpl, "^FH\\", "Hex field indicator ^FH\\ yok.", errors);
        CheckGs1DataMatrixField(zpl, errors);
        return errors;
    }

    public static IReadOnlyList<string> CheckBoxZpl(string zpl)
    {
        ArgumentNullException.ThrowIfNull(zpl);
        var errors = new List<string>();
        errors.AddRange(CheckEnvelopeAndFields(zpl));
        RequireContains(zpl, "^PON", "Normal print orientation reseti ^PON yok.", errors);
        RequireContains(zpl, "^FWN", "Normal field orientation reseti ^FWN yok.", errors);
        RequireContains(zpl, "^LS0", "Label shift reseti ^LS0 yok.", errors);
        RequireContains(zpl, "^PW", "Etiket genişliği ^PW yok.", errors);
        RequireContains(zpl, "^LL", "Etiket yüksekliği ^LL yok.", errors);
        RequireContains(zpl, "^LT", "Label top reset/ayar komutu ^LT yok.", errors);
        RequireContains(zpl, "^LH", "Gerçek baskı başlangıcı ^LH yok.", errors);
        RequireContains(zpl, "JT-ZEBRA-GEOMETRY", "ZPL geometri teşhis satırı yok.", errors);
        RequireContains(zpl, "^BY", "Barkod modül ayarı ^BY yok.", errors);
        return errors;
    }

    public static IReadOnlyList<string> CheckEnvelopeAndFields(string zpl)
    {
        ArgumentNullException.ThrowIfNull(zpl);
        var errors = new List<string>();
        // Leading and trailing whitespace is ignored for the envelope checks, but the text between
        // them is not.
        if (!zpl.TrimStart().StartsWith("^XA", StringComparison.Ordinal)) errors.Add("ZPL başlangıcı ^XA değil.");
        if (!zpl.TrimEnd().EndsWith("^XZ", StringComparison.Ordinal)) errors.Add("ZPL bitişi ^XZ değil.");
        RequireContains(zpl, "^CI28", "UTF-8/Unicode kod sayfası ^CI28 yok.", errors);
        // The counts must match, but their order is not checked. A count mismatch is reported
        // alongside any start or end error.
        if (CountOccurrences(zpl, "^XA") != CountOccurrences(zpl, "^XZ")) errors.Add("ZPL ^XA/^XZ çift sayısı eşit değil.");
        // Any raw GS anywhere in the text is reported. The message expects group separators to
        // appear only as ^FH hex escapes.
        if (zpl.IndexOf(GroupSeparator) >= 0) errors.Add("ZPL içinde ham ASCII GS 0x1D kaldı; ^FH hex kaçışı uygulanmamış.");

        var index = 0;
        while (true)
        {
            var fd = zpl.IndexOf("^FD", index, StringComparison.Ordinal);
            if (fd < 0) break;
            // Each ^FD is paired with the next ^FS, and scanning resumes after that ^FS. A ^FD
            // with no closing ^FS ends the loop after one error.
            var fs = zpl.IndexOf("^FS", fd + 3, StringComparison.Ordinal);
            if (fs < 0) { errors.Add("ZPL ^FD alanı ^FS ile kapanmıyor."); break; }

            // fieldStart is the previous ^FS, so an ^FH counts only if it lies between that ^FS
            // and this ^FD, inside the same field. For the first field, any earlier ^FH counts.
            var fieldStart = zpl.LastIndexOf("^FS", fd, StringComparison.Ordinal);
            var fh = zpl.LastIndexOf("^FH", fd, StringComparison.Ordinal);
            if (fh < 0 || fh < fieldStart) errors.Add("^FD alanı ^FH hex kaçış koruması olmadan basılıyor.");
            var data = zpl.Substring(fd + 3, fs - (fd + 3));
            // In ZPL, ^ and ~ start commands, so field data must not contain them raw.
            if (data.IndexOf('^') >= 0 || data.IndexOf('~') >= 0) errors.Add("^FD alan verisi içinde ham ^ veya ~ kaldı; yazıcı komutu kaçışı riski var.");
            for (var charIndex = 0; charIndex < data.Length; charIndex++)
            {
                var ch = data[charIndex];
                // Only the first control character in a field is reported. A field with several
                // tabs yields one U+0009 error.
                if (ch < 0x20 || ch == 0x7F)
                {
                    errors.Add($"^FD alan verisi içinde kaçırılmamış kontrol karakteri var. U+{(int)ch:X4}.");
                    break;
                }
            }
            index = fs + 3;
        }
        return errors;
    }

    public static void EnsureSafeZpl(string zpl, string context)
    {
        var errors = CheckEnvelopeAndFields(zpl);
        if (errors.Count > 0) throw new ZplBuildException(context + " ZPL güvenlik kontrolü başarısız: " + string.Join(" | ", errors));
    }

    private static void CheckGs1DataMatrixField(string zpl, List<string> errors)
    {
        // Only the first ^BX in the text is inspected.
        var bx = zpl.IndexOf("^BX", StringComparison.Ordinal);
        if (bx < 0)
        {
            return;
        }

        var lineEnd = zpl.IndexOfAny(new[] { '\r', '\n' }, bx);
        var bxLine = lineEnd < 0 ? zpl[bx..] : zpl[bx..lineEnd];
        // Parameters are split from the text after "^BX" up to the end of the line.
        // "^BXN,4,200,,,,_" gives seven parts: the third must be 200 (ECC 200) and the seventh
        // must be the '_' escape character.
        var bxParts = bxLine[3..].Split(',');
        if (bxParts.Length < 7 || bxParts[2] != "200" || bxParts[6] != "_")
        {
            errors.Add("GS1 DataMatrix ^BX komutunda '_' FNC escape karakteri seçilmemiş.");
        }

        // The first ^FD after ^BX is taken as the symbol's data. It must start with "_1", the
        // escaped FNC1.
        var fd = zpl.IndexOf("^FD", bx, StringComparison.Ordinal);
        var fs = fd < 0 ? -1 : zpl.IndexOf("^FS", fd + 3, StringComparison.Ordinal);
        if (fd < 0 || fs < 0)
        {
            errors.Add("GS1 DataMatrix field data alanı bulunamadı.");
            return;
        }
        if (!zpl.Substring(fd + 3, fs - (fd + 3)).StartsWith("_1", StringComparison.Ordinal))
        {
            errors.Add("Ürün sembolü zorunlu ilk FNC1 ile başlamıyor; çıktı GS1 DataMatrix değildir.");
        }
    }

    private static void RequireContains(string zpl, string needle, string error, List<string> errors)
    {
        if (!zpl.Contains(needle, StringComparison.Ordinal)) errors.Add(error);
    }

    private static int CountOccurrences(string value, string needle)
    {
        // Matches are counted without overlap, because the search resumes after each match.
        var count = 0;
        var index = 0;
        while (true)
        {
            index = value.IndexOf(needle, index, StringComparison.Ordinal);
            if (index < 0) return count;
            count++;
            index += needle.Length;
        }
    }
}
