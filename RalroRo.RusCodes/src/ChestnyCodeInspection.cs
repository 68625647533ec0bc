/*
 * Checks a scanned marking code against the expected code of a job row and returns a result record
 * that holds four ordered checks. The source is checked first. The raw read is then trimmed of its
 * terminator, its reader identifier and its leading GS, and checked on its own. Only when both
 * pass does an ordinal comparison run. Later checks stay Pending while an earlier gate fails. The
 * result also carries the source fingerprint, a SHA-256 hex of the trimmed read and the UTF-8 byte
 * counts of both.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalroRo.RusCodes
{
    public sealed record ChestnyInspectionResult(
        string SourceFingerprint,
        string ReadFingerprint,
        bool DataPassed,
        bool SymbolVerified,
        int SourceBytes,
        int ReadBytes,
        IReadOnlyList<ChestnyInspectionCheck> Checks)
    {
        /// <summary>
        /// A read that matches the source exactly but arrived without the ]d2 prefix still fails
        /// here, because SymbolVerified also requires hasAim.
        /// </summary>
        public bool Passed => DataPassed && SymbolVerified;
        public string RegistryStatus => "NOT_QUERIED";
    }

    public static class ChestnyCodeInspection
    {
        /// <summary>
        /// Inputs longer than this skip validation, get an empty hash and report zero bytes.
        /// </summary>
        public const int MaximumReadCharacters = 512;

        public static ChestnyInspectionResult Inspect(ChestnyInspectionSource source, string rawRead)
        {
            var checks = new List<ChestnyInspectionCheck>();
            // A null source becomes an empty string, which fails the length test, so
            // expectedValidation is null and the source check fails.
            string expected = source?.Code ?? string.Empty;
            var expectedValidation = expected.Length > 0 && expected.Length <= MaximumReadCharacters
                ? ChestnyCodeFormat.ValidateBuildingMaterialForOutput(expected)
                : null;
            // The normalized form must equal the stored code, so a code the validator would have
            // to rewrite is rejected rather than silently corrected.
            bool sourceProduction = source is not null
                                   && source.RowId > 0
                                   && !string.IsNullOrWhiteSpace(source.JobKey)
                                   && expectedValidation?.IsPrintableMarkingCode == true
                                   && expectedValidation.NormalizedCode == source.Code;
            checks.Add(new ChestnyInspectionCheck(
                "Gerçek iş kaynağı",
                sourceProduction ? ChestnyInspectionState.Pass : ChestnyInspectionState.Fail,
                sourceProduction
                    ? $"Ürün satırı {source.RowId}; tam işaretleme kodu yüklü."
                    : "Aktif işte geçerli, tam kodu olan bir ürün satırı gerekli."));

            string read = rawRead ?? string.Empty;
            // Only one terminator is removed: "X\r\n" becomes "X", while "X\n\n" becomes "X\n".
            if (read.EndsWith("\r\n", StringComparison.Ordinal)) read = read[..^2];
            else if (read.EndsWith('\r') || read.EndsWith('\n')) read = read[..^1];
            // "]d2" is the AIM symbology identifier for GS1 DataMatrix; any other "]" prefix marks
            // a different symbol type and blocks validation.
            bool hasAim = read.StartsWith("]d2", StringComparison.Ordinal);
            bool wrongSymbol = read.StartsWith(']') && !hasAim;
            if (hasAim) read = read[3..];
            if (read.StartsWith('\u001d')) read = read[1..]; // GS1 DataMatrix tanımlayıcı FNC1 ilk pozisyonu.
            var actualValidation = read.Length > 0 && read.Length <= MaximumReadCharacters && !wrongSymbol
                ? ChestnyCodeFormat.ValidateBuildingMaterialForOutput(read)
                : null;
            // The read must already be in normalized form, which mirrors the rule applied to the
            // source.
            bool actualPrintable = actualValidation?.IsPrintableMarkingCode == true && actualValidation.NormalizedCode == read;
            checks.Add(new ChestnyInspectionCheck(
                "Alanlar ve ayırıcılar",
                !sourceProduction ? ChestnyInspectionState.Pending : actualPrintable ? ChestnyInspectionState.Pass : ChestnyInspectionState.Fail,
                !sourceProduction ? "Önce gerçek kaynak gerekli."
                : actualPrintable ? actualValidation.Kind == ChestnyCodeKind.Standard ? "01 / 21 / 91 / 92; iki gerçek GS ayracı."
                                                                                       : "01 / 21 / 93; bir gerçek GS ayracı."
                : wrongSymbol ? "Okuyucu GS1 DataMatrix dışı bir sembol türü bildirdi."
                : actualValidation?.Kind == ChestnyCodeKind.Identification ? "Yalnız ürün kimliği (KI) alındı; kripto dahil tam kod gerekli."
                : !string.IsNullOrEmpty(read) ? actualValidation?.Error is { Length: > 0 } error ? error : "Okuma boş, çok uzun veya geçersiz."
                : "Okunan tam kodu girin."));

            bool exact = sourceProduction && actualPrintable && string.Equals(source.Code, read, StringComparison.Ordinal);
            bool byteComparisonCompleted = sourceProduction && actualPrintable;
            // This is a 0-based char index, and -1 means equal. For example, reads differing at
            // index 3 report "4. bayt".
            int firstDifference = byteComparisonCompleted ? FirstDifference(source.Code, read) : -1;
            checks.Add(new ChestnyInspectionCheck(
                "Kaynakla birebir eşlik",
                !byteComparisonCompleted ? ChestnyInspectionState.Pending : exact ? ChestnyInspectionState.Pass : ChestnyInspectionState.Fail,
                !byteComparisonCompleted ? "Alan kontrolü geçmeden karşılaştırma tamamlanmaz."
                : exact ? "Seri ve kripto dahil tüm baytlar aynı."
                : expectedValidation.Kind != actualValidation.Kind ? "Kaynak ile okumanın uzun/kısa kod türü farklı; kod değiştirilmiş veya eksik alınmış."
                : $"Kodlar farklı. İlk fark: {firstDifference + 1}. bayt; yanlış ürün veya değişmiş veri."));

            checks.Add(new ChestnyInspectionCheck(
                "GS1 / FNC1 işareti",
                !byteComparisonCompleted ? ChestnyInspectionState.Pending : hasAim ? ChestnyInspectionState.Pass : ChestnyInspectionState.Pending,
                hasAim && byteComparisonCompleted ? "Okuyucudan ]d2 GS1 DataMatrix tanımı alındı."
                : "Tam veri karşılaştırılabilir; sembol kanıtı için okuyucunun ]d2 bilgisini alın."));

            // An empty read still hashes, to the SHA-256 of no bytes.
            string readHash = read.Length <= MaximumReadCharacters
                ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(read)))
                : "";
            int sourceByteCount = expected.Length <= MaximumReadCharacters ? Encoding.UTF8.GetByteCount(expected) : 0;
            int readByteCount = read.Length <= MaximumReadCharacters ? Encoding.UTF8.GetByteCount(read) : 0;
            return new ChestnyInspectionResult(
                sourceProduction ? source.Fingerprint : "",
                readHash,
                exact,
                byteComparisonCompleted && hasAim,
                sourceByteCount,
                readByteCount,
                checks);
        }

        /// <summary>
        /// Returns the first mismatched index, or the shorter length when one string is a prefix of
        /// the other ("ABC" vs "AB" gives 2), or -1 when the strings are equal.
        /// </summary>
        private static int FirstDifference(string left, string right)
        {
            for (int i = 0; i < Math.Min(left.Length, right.Length); i++) if (left[i] != right[i]) return i;
            return left.Length == right.Length ? -1 : Math.Min(left.Length, right.Length);
        }
    }
}
