/*
 * Tests for assistant queries about marking codes and for code verification. They cover parsing
 * free text into a product ID or a raw scanned code, checking the format alone, evaluating against
 * a job's source, and describing the result as a Markdown table. They also cover inspecting a code
 * from source, text or an image. Render turns an encoded BitMatrix into a BGRA pixel frame, so
 * InspectImage decodes real pixels.
 */
using RalroRo.Chestny.Verification;
using RalroRo.Mes.Contracts;
using RalroRo.RusCodes;
using ZXing.Common;

namespace RalroRo.Tests;

public class ChestnyVerificationTests
{
    /// <summary>
    /// Shared source: product 12 in job "job-1", expecting Codes.Long. Its Fingerprint is compared
    /// with evaluation results.
    /// </summary>
    private static readonly ChestnyInspectionSource Source = new("job-1", 12, "Çimento", Codes.Long);

    [Fact]
    public void AssistantQuery_ParsesCodesAndIdCommands()
    {
        Assert.Equal(12, ChestnyAssistantQuery.Parse("12 id sorgula")!.ProductId);
        // The ID is found with text around it and punctuation after it.
        Assert.Equal(12, ChestnyAssistantQuery.Parse("Ürün ID: 12 kontrol et!")!.ProductId);
        var code = ChestnyAssistantQuery.Parse(Codes.Long + "\n")!;
        // RawRead keeps the input exactly, trailing newline included, and a code read carries no
        // product ID.
        Assert.Equal(Codes.Long + "\n", code.RawRead);
        Assert.Null(code.ProductId);
        // Two numbers, or an ID of 0, leave the ID undecided and ask for one.
        Assert.True(ChestnyAssistantQuery.Parse("1 id 2 sorgula")!.NeedsProductId);
        Assert.True(ChestnyAssistantQuery.Parse("0 id sorgula")!.NeedsProductId);
        Assert.Null(ChestnyAssistantQuery.Parse("merhaba"));
        Assert.Null(ChestnyAssistantQuery.Parse(" "));
        // ReadPayload strips the "]d2" symbology identifier, the GS that follows it and the
        // trailing CR/LF.
        Assert.Equal(Codes.Long, ChestnyAssistantQuery.ReadPayload("]d2" + Codes.Gs + Codes.Long + "\r\n"));
        // A full code is written to history only as a SHA-256 label, while an ID command is stored
        // as typed.
        Assert.StartsWith("Chestny ZNAK tam kod sorgusu · SHA256 ", ChestnyAssistantQuery.HistoryQuestion(Codes.Long));
        Assert.Equal("12 id sorgula", ChestnyAssistantQuery.HistoryQuestion("12 id sorgula"));
    }

    [Fact]
    public void AssistantQuery_EvaluatePublicChecksOnlyTheFormat()
    {
        var shortCode = new ChestnyAssistantQuery(null, "]d2" + Codes.Short, false).EvaluatePublic();
        Assert.Equal("PASS", shortCode.Checks[1].State);
        Assert.Equal("01 / 21 / 93 ve gerçek GS ayracı.", shortCode.Checks[1].Detail);
        // The format check passes, but without a source nothing is compared, so the data never
        // counts as passed.
        Assert.False(shortCode.DataPassed);

        Assert.Equal("FAIL", new ChestnyAssistantQuery(null, Codes.Identification, false).EvaluatePublic().Checks[1].State);
        // An ID with an empty read produces no checks at all.
        Assert.Empty(new ChestnyAssistantQuery(5, "", false).EvaluatePublic().Checks);
    }

    [Fact]
    public void AssistantQuery_EvaluateAndDescribe()
    {
        var matched = new ChestnyAssistantQuery(null, "]d2" + Codes.Long, false).Evaluate(Source, "P1");
        Assert.True(matched.DataPassed);
        Assert.False(matched.SymbolVerified);
        // The fourth check stays NOT_VERIFIED because text alone cannot vouch for the printed
        // symbol.
        Assert.Equal(new[] { "PASS", "PASS", "PASS", "NOT_VERIFIED" }, matched.Checks.Select(c => c.State));
        Assert.Equal(Source.Fingerprint, matched.SourceFingerprint);

        var sourceOnly = new ChestnyAssistantQuery(12, "", false).Evaluate(Source);
        // With an ID but no code, the code comparison cannot be made.
        Assert.Equal("NOT_VERIFIED", sourceOnly.Checks[2].State);
        Assert.StartsWith("Gerçek kaynak bulundu", sourceOnly.Summary);
        Assert.True(new ChestnyAssistantQuery(null, "", true).Evaluate(Source).NeedsProductId);
        // A null source means the product was not found in the active job.
        Assert.StartsWith("Aktif işte bu ürün bulunamadı", new ChestnyAssistantQuery(12, "", false).Evaluate(null).Summary);

        var text = ChestnyAssistantQuery.Describe(new ChestnyAssistantResult
        {
            Summary = "Özet", ProductId = 12, IdScope = "Parkur ürün ID", ProductName = "Çimento",
            Checks = [new() { Title = "A|B", State = "NOT_VERIFIED", Detail = "x\ny" }]
        });
        // In the table a "|" in a title becomes "¦", a newline becomes a space, and the state is
        // shown in Turkish. The text ends with a line saying no official record was queried.
        Assert.Equal("Özet\nParkur ürün ID: 12 · Çimento\n\n| Kontrol | Sonuç | Açıklama |\n|---|---|---|\n| A¦B | DOĞRULANMADI | x y |\n\nResmî kayıt: sorgulanmadı.", text);
    }

    [Fact]
    public void Verification_SourceAndTextNeverVerifyTheSymbol()
    {
        var source = ChestnyVerification.InspectSource(Source);
        // Inspecting the source alone reads nothing, so the data cannot pass.
        Assert.False(source.DataPassed);
        Assert.Equal(ChestnyInspectionState.Pass, source.Checks[0].State);
        Assert.StartsWith("Kaynak kodu: ", source.Checks[1].Detail);
        Assert.Equal(ChestnyInspectionState.NotVerified, source.Checks[2].State);
        Assert.Equal(ChestnyInspectionState.NotVerified, source.Checks[3].State);

        var text = ChestnyVerification.InspectText(Source, "]d2" + Codes.Long);
        Assert.True(text.DataPassed);
        Assert.False(text.SymbolVerified);
        Assert.Equal(ChestnyInspectionState.NotVerified, text.Checks[3].State);
        // GS characters are shown as ⟨GS⟩ so the separator stays visible.
        Assert.Equal("01…⟨GS⟩…", ChestnyVerification.VisibleCode("01…" + Codes.Gs + "…"));
    }

    [Fact]
    public void Verification_InspectImageDecodesARenderedGs1DataMatrix()
    {
        // The same encoder that builds printed codes draws the matrix here.
        var (pixels, size) = Render(Gs1DataMatrixAsciiEncoder.Encode(Codes.Long));
        var decoded = ChestnyVerification.InspectImage(Source, pixels, size, size);
        // "]d2" is the symbology identifier for a GS1 DataMatrix.
        Assert.Equal("]d2", decoded.SymbologyIdentifier);
        // ZXing hands the leading FNC1 over as a GS; Inspect drops it after the ]d2.
        Assert.Equal(Codes.Gs + Codes.Long, decoded.Read);
        Assert.True(decoded.Result.Passed);
        Assert.Equal(ChestnyInspectionState.Pass, decoded.Result.Checks[3].State);

        // Same job and product name but a different serial, so the decoded code cannot match.
        var other = new ChestnyInspectionSource("job-1", 13, "Çimento", Codes.LongWithSerial("5AbCdEf123457"));
        var mismatch = ChestnyVerification.InspectImage(other, pixels, size, size);
        Assert.False(mismatch.Result.Passed);
        Assert.Equal(ChestnyInspectionState.Fail, mismatch.Result.Checks[3].State);

        // The buffer holds size × size pixels, so a height of size + 1 does not fit and is
        // refused.
        Assert.Throws<ArgumentException>(() => ChestnyVerification.InspectImage(Source, pixels, size, size + 1));
        var blank = Enumerable.Repeat((byte)255, 40 * 40 * 4).ToArray();
        // An all-white 40 × 40 frame holds nothing to decode.
        Assert.Throws<InvalidOperationException>(() => ChestnyVerification.InspectImage(Source, blank, 40, 40));
    }

    /// <summary>Draws the matrix as a BGRA32 frame, 6 pixels per module with a 2-module quiet zone.</summary>
    private static (byte[] Pixels, int Size) Render(BitMatrix matrix)
    {
        // Each module is 6 × 6 pixels, with a 2-module white border on every side.
        const int scale = 6, quiet = 2;
        // For an 18-module matrix this gives (18 + 4) × 6 = 132 pixels per side.
        var size = (matrix.Width + 2 * quiet) * scale;
        var pixels = new byte[size * size * 4];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // Pixel x = 20 gives 20 / 6 − 2 = 1, module column 1. Negative values and values
                // past the matrix fall in the quiet zone.
                int mx = x / scale - quiet, my = y / scale - quiet;
                var dark = mx >= 0 && my >= 0 && mx < matrix.Width && my < matrix.Height && matrix[mx, my];
                var offset = (y * size + x) * 4;
                // Blue, green and red get the same value, so each pixel is pure black or pure
                // white.
                pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = dark ? (byte)0 : (byte)255;
                // Alpha is always 255.
                pixels[offset + 3] = 255;
            }
        return (pixels, size);
    }
}
