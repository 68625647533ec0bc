/*
 * Checks a production source's marking code against nothing, pasted text, or a decoded camera
 * frame. All three paths run ChestnyCodeInspection.Inspect and then rewrite its checks by
 * position, where index 3 is the GS1 / FNC1 symbol check. Only InspectImage can set SymbolVerified
 * or pass that check, and only for a decoded GS1 DataMatrix whose data matches.
 */
using System.Security.Cryptography;
using RalroRo.RusCodes;
using ZXing;
using ZXing.Common;

namespace RalroRo.Chestny.Verification;

/// <summary>Compare a production source with raw text and optionally a decoded symbol.</summary>
public static class ChestnyVerification
{
    /// <summary>Return blocking checks until the operator compares a read or decoded symbol.</summary>
    public static ChestnyInspectionResult InspectSource(ChestnyInspectionSource? source)
    {
        var result = ChestnyCodeInspection.Inspect(source, source?.Code);
        // With no read yet, the read fields are cleared and DataPassed is forced false, even
        // though the source was compared with itself; check 2 becomes NotVerified and check 3 is
        // replaced by MissingSymbol.
        return result with { DataPassed = false, SymbolVerified = false, ReadBytes = 0, ReadFingerprint = "", Checks = [.. result.Checks.Select((check, index) => index switch { 1 => check with { Detail = "Kaynak kodu: " + check.Detail }, 2 => check with { State = ChestnyInspectionState.NotVerified, Detail = "Kaynak yüklendi. Birebir karşılaştırma için çıktıyı okutun veya okunan tam kodu yapıştırın." }, 3 => MissingSymbol(), _ => check })] };
    }
    /// <summary>Compare the exact pasted and visible operator-read text.</summary>
    public static ChestnyInspectionResult InspectText(ChestnyInspectionSource? source, string read)
    {
        var result = ChestnyCodeInspection.Inspect(source, read);
        // DataPassed is kept from the text comparison, but typed text can include "]d2", so the
        // symbol check stays not verified.
        return result with { SymbolVerified = false, Checks = [.. result.Checks.Select((check, index) => index == 3 ? MissingSymbol() : check)] };
    }
    /// <summary>
    /// Decode a packed 32-bit device-camera frame and compare its single symbol with the source.
    /// </summary>
    public static ChestnyDecodedInspection InspectImage(ChestnyInspectionSource? source, byte[] pixels, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        // Each pixel is four BGRA bytes, and the long products avoid int overflow. For example,
        // 4000×4000 is exactly 16,000,000 and is accepted, while 8192×8192 passes the side limits
        // but fails the pixel cap.
        if (width < 1 || height < 1 || width > 8192 || height > 8192 || (long)width * height > 16_000_000L || pixels.Length != (long)width * height * 4L) throw new ArgumentException("Görüntü boyutu geçersiz; en fazla 16 milyon piksel kullanın.");
        var reader = new BarcodeReaderGeneric { AutoRotate = true };
        // ISO-8859-1 maps each decoded byte to one char, so GS separators reach the comparison
        // unchanged.
        reader.Options = new DecodingOptions { TryHarder = true, CharacterSet = "ISO-8859-1" };
        var luminance = new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
        var symbols = reader.DecodeMultiple(luminance);
        if (symbols is null || symbols.Length == 0) throw new InvalidOperationException("Görüntüde okunabilir kod bulunamadı.");
        // Exactly one symbol is required so the result refers to a single label.
        if (symbols.Length != 1) throw new InvalidOperationException("Birden fazla kod var. Yalnız kontrol edilecek etiketin görüntüsünü seçin.");
        var symbol = symbols[0];
        var identifier = symbol.ResultMetadata?.TryGetValue(ResultMetadataType.SYMBOLOGY_IDENTIFIER, out var value) == true ? value?.ToString() ?? "" : "";
        // Only a DataMatrix reporting "]d2" counts as GS1, and the prefix is re-added only then,
        // so a non-GS1 symbol is compared without it.
        var isGs1 = symbol.BarcodeFormat == BarcodeFormat.DATA_MATRIX && identifier == "]d2"; var raw = symbol.Text ?? "";
        var compared = ChestnyCodeInspection.Inspect(source, (isGs1 ? "]d2" : "") + raw);
        // Check 3 is Pass or Fail here, never NotVerified.
        return new(raw, identifier, compared with { SymbolVerified = isGs1 && compared.DataPassed, Checks = [.. compared.Checks.Select((check, index) => index != 3 ? check : new ChestnyInspectionCheck(check.Title, isGs1 && compared.DataPassed ? ChestnyInspectionState.Pass : ChestnyInspectionState.Fail, isGs1 ? compared.DataPassed ? "Seçilen görüntü bağımsız çözüldü: GS1 DataMatrix (]d2); veri kaynakla aynı." : "Görüntü GS1 DataMatrix; veri seçili ürünle eşleşmiyor." : "Görüntü GS1 DataMatrix olarak çözülemedi. Tür: " + symbol.BarcodeFormat + " / " + identifier))] });
    }
    /// <summary>Render each group separator as a visible marker for read-back.</summary>
    public static string VisibleCode(string raw) => (raw ?? "").Replace("\x1D", "⟨GS⟩", StringComparison.Ordinal);
    private static ChestnyInspectionCheck MissingSymbol() => new("GS1 / FNC1 işareti", ChestnyInspectionState.NotVerified, "Sembol kanıtı yok. Çıktı görüntüsünü okutun. Metne ]d2 yazmak veya kaynaktan kopyalamak sembolü doğrulamaz.");
}

/// <summary>Result of decoding and comparing one operator-supplied symbol image.</summary>
public sealed record ChestnyDecodedInspection(string Read, string SymbologyIdentifier, ChestnyInspectionResult Result);
