/*
 * Works out whether a sample value, with an optional column hint, should print as a GS1
 * DataMatrix, a plain DataMatrix, a QR code, a symbol, a linear barcode or text. Classify
 * normalizes the value and the hint, then runs the LooksLike checks in a fixed order, and the
 * first one that matches picks the result, so moving a check changes how inputs are classified.
 * The hint has its Turkish letters swapped for ASCII and is upper-cased, so the checks can use
 * ordinal Contains on upper-case keywords. NormalizeGs1Payload and ToVisiblePayload turn separator
 * tokens into the GS character and back into printable text.
 */
using System.Text.RegularExpressions;
using RalroRo.Printing.Zebra.Encoding;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.Its;

/// <summary>
/// Veri ayıklama ekranındaki kolon/veri örneğinden DataMatrix, QR, barkod veya metin sınıfını tahmin eder.
/// </summary>
public static partial class ItsDataClassifier
{
    /// <summary>
    /// Every GS or FNC1 token is collapsed into this one character, which the GS1 checks then test
    /// for.
    /// </summary>
    private const char GroupSeparator = '\u001D';

    /// <summary>
    /// Trace of a value with no hint: "0108691234567890172512311012345" has no GS and no
    /// parentheses, but it starts with "01", is 31 characters long and contains "17", so it is
    /// classed as GS1 DataMatrix. "Lot 123" contains "LOT" once upper-cased, so it is classed as
    /// Symbol before the text check runs. "12345" ends as Unknown.
    /// </summary>
    public static ItsDetectionResult Classify(string? rawValue, string? hint = null)
    {
        // A null value becomes empty, and trimming lets whitespace-only input stop at the Unknown
        // return below.
        var value = ZplFieldDataEncoder.NormalizeGsPlaceholders(rawValue ?? "").Trim();
        // For example, a hint of "karekod" becomes "KAREKOD", so the keyword checks ignore case
        // and Turkish letters.
        var upperHint = NormalizeSearchText(hint ?? "");

        if (string.IsNullOrWhiteSpace(value))
        {
            return ItsDetectionResult.Unknown("Bos veri");
        }

        if (LooksLikeGs1DataMatrix(value, upperHint))
        {
            return new ItsDetectionResult(
                ItsDataKind.Gs1DataMatrix,
                OutputFieldKind.DataMatrix,
                BarcodeType.Gs1_128,
                "Algilandi: GS1 DataMatrix",
                "AI 01/17/10/21 veya FNC1/GS ayraci bulundu.");
        }

        // The DataMatrix and QR checks look only at the hint and ignore the value.
        if (LooksLikeDataMatrix(value, upperHint))
        {
            return new ItsDetectionResult(
                ItsDataKind.DataMatrix,
                OutputFieldKind.DataMatrix,
                BarcodeType.Code128,
                "Algilandi: DataMatrix",
                "Sutun ipucu DataMatrix/Karekod olarak geldi.");
        }

        if (LooksLikeQrCode(value, upperHint))
        {
            return new ItsDetectionResult(
                ItsDataKind.QrCode,
                OutputFieldKind.QrCode,
                BarcodeType.Code128,
                "Algilandi: QR",
                "Sutun ipucu QR olarak geldi.");
        }

        // Symbol is tested before Barcode, so "LOT12345", which would also pass the barcode length
        // and character rules, is classed as Symbol.
        if (LooksLikeSymbol(value, upperHint))
        {
            return new ItsDetectionResult(
                ItsDataKind.Symbol,
                OutputFieldKind.Icon,
                BarcodeType.Code128,
                "Algilandi: Sembol",
                "UDI/LOT/MFG/EXP veya ozel sembol ipucu bulundu.");
        }

        if (LooksLikeBarcode(value, upperHint))
        {
            return new ItsDetectionResult(
                ItsDataKind.Barcode,
                OutputFieldKind.Barcode,
                PickBarcodeType(value, upperHint),
                "Algilandi: Barkod",
                "Lineer barkod uzunluk/karakter yapisi uygun.");
        }

        if (LooksLikePlainText(value))
        {
            return new ItsDetectionResult(
                ItsDataKind.Text,
                OutputFieldKind.Text,
                BarcodeType.Code128,
                "Algilandi: Metin",
                "Kod yapisi degil; metin olarak kullanilabilir.");
        }

        // Reached, for example, by "12345": it is too short for a barcode, longer than three
        // digits and has no letter or whitespace.
        return ItsDetectionResult.Unknown("Kod, barkod, DataMatrix veya metin sinifi kesinlesmedi.");
    }

    /// <summary>
    /// The encoder's own placeholder normalization runs first, then six bracketed tokens are
    /// matched without regard to case, so "&lt;gs&gt;" and "{Fnc1}" both become the GS character.
    /// </summary>
    public static string NormalizeGs1Payload(string? rawValue)
    {
        return ZplFieldDataEncoder.NormalizeGsPlaceholders(rawValue ?? "")
            .Replace("<GS>", GroupSeparator.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("[GS]", GroupSeparator.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{GS}", GroupSeparator.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("<FNC1>", GroupSeparator.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("[FNC1]", GroupSeparator.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{FNC1}", GroupSeparator.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any GS character, whether real or produced from a token, becomes the literal text "_x001D_",
    /// so the two can no longer be told apart afterwards.
    /// </summary>
    public static string ToVisiblePayload(string? rawValue)
    {
        return NormalizeGs1Payload(rawValue)
            .Replace(GroupSeparator.ToString(), "_x001D_", StringComparison.Ordinal);
    }

    /// <summary>
    /// With a GS1-style hint, an AI sequence is enough. Without one, a GS character settles the
    /// answer on its own. Otherwise a bracketed AI is enough, and last comes the compact-prefix
    /// test.
    /// </summary>
    private static bool LooksLikeGs1DataMatrix(string value, string upperHint)
    {
        var normalized = NormalizeGs1Payload(value);

        if (upperHint.Contains("GS1", StringComparison.Ordinal)
            || upperHint.Contains("GS2", StringComparison.Ordinal)
            || upperHint.Contains("ITS", StringComparison.Ordinal)
            || upperHint.Contains("KAREKOD", StringComparison.Ordinal)
            || upperHint.Contains("DATAMATRIX", StringComparison.Ordinal))
        {
            if (ContainsGs1AiSequence(normalized))
            {
                return true;
            }
        }

        // When a GS is present, this result is final, and the bracket and prefix tests below are
        // skipped.
        if (normalized.Contains(GroupSeparator))
        {
            return ContainsGs1AiSequence(normalized);
        }

        // One bracketed AI is enough, for example "(10)ABC".
        if (normalized.Contains("(01)", StringComparison.Ordinal)
            || normalized.Contains("(17)", StringComparison.Ordinal)
            || normalized.Contains("(10)", StringComparison.Ordinal)
            || normalized.Contains("(21)", StringComparison.Ordinal))
        {
            return true;
        }

        var compact = CompactAlphaNumeric(normalized);
        return compact.StartsWith("01", StringComparison.Ordinal)
               && compact.Length >= 24
               && (compact.Contains("17", StringComparison.Ordinal)
                   || compact.Contains("10", StringComparison.Ordinal)
                   || compact.Contains("21", StringComparison.Ordinal));
    }

    /// <summary>
    /// Only presence is checked, not position: "(01)123(21)X" compacts to "0112321X", which
    /// contains both "01" and "21".
    /// </summary>
    private static bool ContainsGs1AiSequence(string normalized)
    {
        var compact = CompactAlphaNumeric(normalized.Replace("(", "").Replace(")", ""));
        return compact.Contains("01", StringComparison.Ordinal)
               && (compact.Contains("17", StringComparison.Ordinal)
                   || compact.Contains("10", StringComparison.Ordinal)
                   || compact.Contains("21", StringComparison.Ordinal));
    }

    private static bool LooksLikeDataMatrix(string value, string upperHint)
    {
        return upperHint.Contains("DATAMATRIX", StringComparison.Ordinal)
               || upperHint.Contains("DATA MATRIX", StringComparison.Ordinal)
               || upperHint.Contains("KAREKOD", StringComparison.Ordinal)
               || upperHint.Contains("DM", StringComparison.Ordinal);
    }

    private static bool LooksLikeQrCode(string value, string upperHint)
    {
        return upperHint.Contains("QRCODE", StringComparison.Ordinal)
               || upperHint.Contains("QR CODE", StringComparison.Ordinal)
               || upperHint.Contains(" QR", StringComparison.Ordinal);
    }

    /// <summary>
    /// A barcode keyword in the hint accepts any value. Otherwise the value must be 8 to 32
    /// characters with no whitespace, and either all digits or letters and digits with at most two
    /// of '-', '.' or '_'.
    /// </summary>
    private static bool LooksLikeBarcode(string value, string upperHint)
    {
        if (upperHint.Contains("BARKOD", StringComparison.Ordinal)
            || upperHint.Contains("BARCODE", StringComparison.Ordinal)
            || upperHint.Contains("EAN", StringComparison.Ordinal)
            || upperHint.Contains("GTIN", StringComparison.Ordinal)
            || upperHint.Contains("SSCC", StringComparison.Ordinal))
        {
            return true;
        }

        var text = value.Trim();
        if (text.Length is < 8 or > 32 || text.Any(char.IsWhiteSpace))
        {
            return false;
        }

        if (text.All(char.IsDigit))
        {
            return true;
        }

        if (text.All(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_'))
        {
            // For example, "AB-12.34_5" has 10 characters but only 7 letters or digits, which is
            // fewer than 8, so it is rejected.
            return text.Count(char.IsLetterOrDigit) >= text.Length - 2;
        }

        return false;
    }

    /// <summary>
    /// The hint wins first. After that, 13 digits gives Ean13, 14 to 18 digits gives Gs1_128, and
    /// anything else, such as "12345678", gives Code128.
    /// </summary>
    private static BarcodeType PickBarcodeType(string value, string upperHint)
    {
        var text = value.Trim();

        if (upperHint.Contains("GS1-128", StringComparison.Ordinal)
            || upperHint.Contains("GS1_128", StringComparison.Ordinal))
        {
            return BarcodeType.Gs1_128;
        }

        if (text.Length == 13 && text.All(char.IsDigit))
        {
            return BarcodeType.Ean13;
        }

        if (text.All(char.IsDigit) && text.Length is >= 14 and <= 18)
        {
            return BarcodeType.Gs1_128;
        }

        return BarcodeType.Code128;
    }

    private static bool LooksLikeSymbol(string value, string upperHint)
    {
        // The value and the hint are searched together after upper-casing, so a keyword in either
        // one, in any case, counts.
        var text = NormalizeSearchText(value + " " + upperHint);

        return text.Contains("UDI", StringComparison.Ordinal)
               || text.Contains("LOT", StringComparison.Ordinal)
               || text.Contains("MFG", StringComparison.Ordinal)
               || text.Contains("EXP", StringComparison.Ordinal)
               || text.Contains("FNC1", StringComparison.Ordinal)
               || text.Contains("GS ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Empty input never gets here, because Classify returns Unknown first.
    /// </summary>
    private static bool LooksLikePlainText(string value)
    {
        // One to three digits, such as "42", count as text rather than as a code.
        if (value.Length <= 3 && value.All(char.IsDigit))
        {
            return true;
        }

        return value.Any(char.IsWhiteSpace)
               || value.Any(ch => char.IsLetter(ch) && !char.IsDigit(ch));
    }

    /// <summary>
    /// Keeps only letters and digits and upper-cases them, so brackets, dashes and GS characters
    /// are dropped before the AI digit tests.
    /// </summary>
    private static string CompactAlphaNumeric(string value)
    {
        return new string((value ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// The twelve Turkish letters are mapped to ASCII first, because invariant upper-casing alone
    /// would leave "İ", "Ş" and the others as non-ASCII. For example, "Barkod Türü" becomes "BARKOD
    /// TURU".
    /// </summary>
    private static string NormalizeSearchText(string value)
    {
        return TurkishLetterRegex().Replace(value ?? "", m => m.Value switch
        {
            "ı" => "I",
            "İ" => "I",
            "ş" => "S",
            "Ş" => "S",
            "ğ" => "G",
            "Ğ" => "G",
            "ü" => "U",
            "Ü" => "U",
            "ö" => "O",
            "Ö" => "O",
            "ç" => "C",
            "Ç" => "C",
            _ => m.Value
        }).ToUpperInvariant();
    }

    private static readonly Regex TurkishLetterRegexInstance = new(@"[ıİşŞğĞüÜöÖçÇ]", RegexOptions.CultureInvariant);
    private static partial Regex TurkishLetterRegex();
    /// <summary>
    /// The partial method returns one shared static Regex, so calls do not build a new pattern each
    /// time.
    /// </summary>
    private static partial Regex TurkishLetterRegex() => TurkishLetterRegexInstance;
}

/// <summary>
/// Result of classification: the data kind, the field kind to render, the barcode type to use for
/// barcode output, a display label and the reason for the choice.
/// </summary>
public sealed record ItsDetectionResult(
    ItsDataKind DataKind,
    OutputFieldKind OutputKind,
    BarcodeType BarcodeType,
    string DisplayText,
    string Reason)
{
    /// <summary>
    /// False only for the Unknown kind.
    /// </summary>
    public bool IsRecognized => DataKind != ItsDataKind.Unknown;

    /// <summary>
    /// Falls back to text output with Code128 and a fixed label, keeping the caller's reason.
    /// </summary>
    public static ItsDetectionResult Unknown(string reason)
    {
        return new ItsDetectionResult(
            ItsDataKind.Unknown,
            OutputFieldKind.Text,
            BarcodeType.Code128,
            "Algilanamadi",
            reason);
    }
}
