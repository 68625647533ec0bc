using RalroRo.Mes.Contracts;
using System.Security.Cryptography;
using System.Globalization;
using RalroRo.RusCodes;
using System.Text;
using System.Text.RegularExpressions;

namespace RalroRo.Chestny.Verification;

/// <summary>An exact bounded ID command or a complete Chestny verification code.</summary>
public sealed record ChestnyAssistantQuery(int? ProductId, string RawRead, bool NeedsProductId)
{
    /// <summary>
    /// Matches an ID command such as "12 id sorgula" or "ürün id: 12 kontrol et"; the number may
    /// stand before or after the keyword, and the 100 ms timeout bounds matching time on hostile
    /// input.
    /// </summary>
    private static readonly Regex Query = new(@"^(?:(?<before>[0-9]+)\s+)?(?:id|ürün\s+id|urun\s+id)(?:\s*[:#]?\s*(?<after>[0-9]+))?\s*(?:sorgula|sorgular\s+mısın|sorgular\s+misin|kontrol\s+et)[.!?]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>Accept text that starts like a code or the exact isolated ID command shown to the user.</summary>
    public static ChestnyAssistantQuery? Parse(string? message)
    {
        // Empty and over-long messages are not queries, so the caller falls back to ordinary chat.
        if (string.IsNullOrWhiteSpace(message) || message.Length > 4096) return null;
        // Trimming is used only for recognition; a code is passed on as the untrimmed message.
        var text = message.Trim();
        // A printed complete code is accepted unchanged; never trim its terminal bytes.
        if (text.StartsWith("01", StringComparison.Ordinal) || text.StartsWith("]d", StringComparison.Ordinal))
            return new ChestnyAssistantQuery(null, message, false);
        // Anything that is neither a code prefix nor the exact command returns null rather than
        // asking for an ID.
        var match = Query.Match(text); if (!match.Success) return null;
        var before = match.Groups["before"].Value; var after = match.Groups["after"].Value;
        // A number on both sides is ambiguous, so no ID is guessed and the ID is asked for again.
        if (before.Length > 0 && after.Length > 0) return new ChestnyAssistantQuery(null, "", true);
        // One positive number is required; otherwise the product ID is asked for again.
        if (!int.TryParse(before.Length > 0 ? before : after, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number <= 0) return new ChestnyAssistantQuery(null, "", true);
        // Reaching here means an ID query with no pasted read, so RawRead stays empty.
        return new(number, "", false);
    }
    /// <summary>Return the GS1 payload from copied terminal text without altering the code body.</summary>
    public static string ReadPayload(string raw) { if (raw.EndsWith("\r\n", StringComparison.Ordinal)) raw = raw[..^2]; else if (raw.EndsWith('\r') || raw.EndsWith('\n')) raw = raw[..^1]; if (raw.StartsWith("]d2", StringComparison.Ordinal)) raw = raw[3..]; return raw.StartsWith('\x1D') ? raw[1..] : raw; }
    /// <summary>Replace a pasted code with its SHA-256 hash for the history display text.</summary>
    public static string HistoryQuestion(string message) => Parse(message)?.RawRead is { Length: > 0 } ? "Chestny ZNAK tam kod sorgusu · SHA256 " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(message))) : message;
    /// <summary>Answer a public web question by checking only the format of a pasted code, without exposing production data.</summary>
    public ChestnyAssistantResult EvaluatePublic()
    {
        // An ID query on the public web gets no lookup; only pasted codes are format-checked here.
        if (RawRead.Length == 0) return new() { Summary = "Ürün ID sorgusu için Sunucu Panel, Mobil veya Parkur'daki yetkili oturumunuzu kullanın. Web sohbeti özel üretim kayıtlarını açmaz. Buraya tam kod yapıştırarak biçimini kontrol edebilirsiniz." };
        // Strips one trailing line ending, a "]d2" prefix and one leading GS; for example
        // "]d2\x1D01…\r\n" becomes "01…".
        var payload = ReadPayload(RawRead);
        // Payloads over 512 characters are not validated and count as invalid.
        var codeValidation = payload.Length <= 512 ? ChestnyCodeFormat.ValidateBuildingMaterialForOutput(payload) : null;
        // The normalized code must equal the payload exactly, so a code that validation had to
        // alter still fails.
        var valid = codeValidation?.IsPrintableMarkingCode == true && codeValidation.NormalizedCode == payload;
        return new() { Summary = valid ? "Yapıştırılan kodun biçimi uygun. Kaynak eşleşmesi, basılı sembol ve resmî kayıt henüz doğrulanmadı." : "FAIL · tam işaretleme kodunun biçimi geçersiz veya veri eksik.", Checks = [
            new() { Title = "Gerçek iş kaynağı", Detail = "Web sohbetinde özel üretim kaynağına erişilmez." },
            new() { Title = "Alanlar ve ayırıcılar", State = valid ? "PASS" : "FAIL", Detail = valid ? codeValidation!.Kind == ChestnyCodeKind.ShortCrypto ? "01 / 21 / 93 ve gerçek GS ayracı." : "01 / 21 / 91 / 92 ve iki gerçek GS ayracı." : "Ayraçları ve kripto dahil tam kodu kontrol edin." },
            new() { Title = "Kaynakla birebir eşlik", Detail = "Yetkili ürün oturumundaki gerçek kaynak gerekli." },
            new() { Title = "GS1 / FNC1 işareti", Detail = "Yapıştırılan metin sembol kanıtı değildir." }] };
    }
    /// <summary>Compare the selected production source with the pasted read, if any.</summary>
    public ChestnyAssistantResult Evaluate(ChestnyInspectionSource? source, string track = "", string idScope = "Parkur ürün ID")
    {
        // An ambiguous or invalid ID command produces only a prompt, with no source lookup.
        if (NeedsProductId) return new() { NeedsProductId = true, Summary = "Ürün ID'sini girin veya çıktıdan okunan tam kodu yapıştırın." };
        // With no pasted read only the source is inspected; otherwise the read is compared with
        // it.
        var result = RawRead.Length == 0 ? ChestnyVerification.InspectSource(source) : ChestnyVerification.InspectText(source, RawRead);
        return new() { ProductId = source?.RowId, IdScope = idScope, TrackId = track, JobKey = source?.JobKey ?? "", ProductName = source?.ProductName ?? "", SourceCode = source?.Code ?? "", SourceFingerprint = result.SourceFingerprint, DataPassed = result.DataPassed, SymbolVerified = false, Summary = source is null ? "Aktif işte bu ürün bulunamadı. Seçili Parkur, iş ve ürün ID'sini kontrol edin." : RawRead.Length == 0 ? "Gerçek kaynak bulundu. Çıktı karşılaştırması ve sembol doğrulaması henüz yapılmadı." : result.DataPassed ? "Tam veri kaynakla aynı. Sembol kanıtı ve resmî kayıt doğrulaması ayrıca gerekli." : "FAIL · okunan kod kaynakla eşleşmedi veya biçimi geçersiz.", Checks = [.. result.Checks.Select(c => new ChestnyAssistantCheck { Title = c.Title, State = c.State == ChestnyInspectionState.Pass ? "PASS" : c.State == ChestnyInspectionState.Fail ? "FAIL" : "NOT_VERIFIED", Detail = c.Detail })] };
    }
    /// <summary>Render an assistant answer as a summary and a Markdown table of checks.</summary>
    public static string Describe(ChestnyAssistantResult result) => result.Summary + (result.ProductId is null ? "" : $"\n{result.IdScope}: {result.ProductId} · {result.ProductName}") + (result.Checks.Length == 0 ? "" : "\n\n| Kontrol | Sonuç | Açıklama |\n|---|---|---|\n" + string.Join("\n", result.Checks.Select(c => "| " + EscapeCell(c.Title) + " | " + (c.State == "NOT_VERIFIED" ? "DOĞRULANMADI" : c.State) + " | " + EscapeCell(c.Detail) + " |")) + "\n\nResmî kayıt: sorgulanmadı.");
    /// <summary>
    /// Pipes and line breaks would split a Markdown table row, so they are replaced in every cell.
    /// </summary>
    internal static string EscapeCell(string text) => text.Replace("|", "¦").Replace("\r", " ").Replace("\n", " ");
}
