/*
 * Tests the Russian marking-code tools: Chestny code validation and its building-material rules,
 * GS1 GTIN/SSCC check digits, the regulated GS1 validator with its Chestny and Turkey ITS
 * profiles, DataMatrix symbol sizing and ASCII encoding, the CSV/XLSX/TXT code-mapping engine with
 * its column roles and box links, and the comparison of a scanner read with the printed source
 * code. The shared Codes class builds every sample from one GTIN and one serial, so each negative
 * case below changes just one part of a code that is otherwise valid.
 */
using ClosedXML.Excel;
using RalroRo.RusCodes;

namespace RalroRo.Tests;

/// <summary>Valid sample codes shared by the Chestny tests (GTIN and SSCC check digits hold).</summary>
internal static class Codes
{
    /// <summary>
    /// ASCII 29, the GS separator that ends a variable-length element before the next AI.
    /// </summary>
    public const char Gs = '\u001d';
    public const string Gtin = "04601234567893";
    public const string Serial = "5AbCdEf123456";
    public static readonly string Long = "01" + Gtin + "21" + Serial + Gs + "91EE10" + Gs + "92" + new string('s', 43) + "=";
    /// <summary>
    /// Short form: the AI 93 tail "AbC1" replaces the 91/92 pair.
    /// </summary>
    public static readonly string Short = "01" + Gtin + "21" + Serial + Gs + "93AbC1";
    /// <summary>
    /// Only AI 01 and AI 21, with no crypto part; it validates but is not printable as a marking
    /// code.
    /// </summary>
    public static readonly string Identification = "01" + Gtin + "21" + Serial;
    /// <summary>
    /// The first two digits are AI 00 and the 18 digits after them are the SSCC; weighted 3,1,…
    /// from the left, the first 17 sum to 43, so the check digit is 7.
    /// </summary>
    public const string Box = "00004601234000000017";
    /// <summary>
    /// Same layout as Long but with a 44-character 's' tail and a caller-chosen serial, used to
    /// vary the serial's length or its first character.
    /// </summary>
    public static string LongWithSerial(string serial) => "01" + Gtin + "21" + serial + Gs + "91EE10" + Gs + "92" + new string('s', 44);
}

public class RusCodesTests
{
    [Fact]
    public void ChestnyCodeFormat_ValidatesLongShortAndIdentificationCodes()
    {
        // The "]d2" symbology identifier in front of the data is accepted and stripped; GTIN and
        // serial are still split out.
        var standard = ChestnyCodeFormat.ValidateBuildingMaterial("]d2" + Codes.Long);
        Assert.True(standard.IsValid);
        Assert.Equal(ChestnyCodeKind.Standard, standard.Kind);
        Assert.Equal(Codes.Gtin, standard.Gtin);
        Assert.Equal(Codes.Serial, standard.Serial);
        Assert.True(standard.IsPrintableMarkingCode);

        Assert.Equal(ChestnyCodeKind.Short, ChestnyCodeFormat.Validate(Codes.Short).Kind);
        Assert.True(ChestnyCodeFormat.Validate(Codes.Short).IsPrintableMarkingCode);
        var identification = ChestnyCodeFormat.Validate(Codes.Identification);
        Assert.True(identification.IsValid);
        Assert.Equal(ChestnyCodeKind.Identification, identification.Kind);
        Assert.False(identification.IsPrintableMarkingCode);
    }

    [Fact]
    public void ChestnyCodeFormat_RejectsBrokenCodes()
    {
        // Text with no code shape is not a candidate at all and gets an empty Error, so callers
        // can ignore it rather than report it.
        var notCode = ChestnyCodeFormat.Validate("hello");
        Assert.False(notCode.IsCandidate);
        Assert.Equal(string.Empty, notCode.Error);

        // A GTIN ending in 0 where the check digit is 3 gives the check-digit ("kontrol basamağı")
        // error.
        Assert.Contains("kontrol basamağı", ChestnyCodeFormat.Validate(Codes.Long.Replace(Codes.Gtin, "04601234567890")).Error);
        // Parenthesised human-readable AIs are refused; the code must be raw element strings.
        Assert.Contains("Parantezli", ChestnyCodeFormat.Validate("(01)" + Codes.Gtin + "(21)" + Codes.Serial).Error);
        // Two leading GS characters give the "more than one" error.
        Assert.Contains("Birden fazla", ChestnyCodeFormat.Validate("" + Codes.Gs + Codes.Gs + Codes.Long).Error);
        // A zero-width space is refused as a forbidden character.
        Assert.Contains("yasak", ChestnyCodeFormat.Validate(Codes.Long + "\u200B").Error);
        // With every GS removed, the error says the ASCII 29 separator is missing.
        Assert.Contains("GS (ASCII 29) ayracı yok", ChestnyCodeFormat.Validate(Codes.Long.Replace(Codes.Gs.ToString(), "")).Error);
        Assert.Contains("AI 92", ChestnyCodeFormat.Validate(Codes.Long + "x").Error);
        Assert.Contains("AI 93", ChestnyCodeFormat.Validate(Codes.Short + "x").Error);

        // The building-material rules add the 13-character serial and the EAEU issuer character.
        Assert.True(ChestnyCodeFormat.Validate(Codes.LongWithSerial("5AbCdEf12345")).IsValid);
        Assert.Contains("13", ChestnyCodeFormat.ValidateBuildingMaterial(Codes.LongWithSerial("5AbCdEf12345")).Error);
        // A serial whose first character is '9' fails the EAEU issuer-character rule, while the
        // '5' of the other samples passes.
        Assert.Contains("EAEU", ChestnyCodeFormat.ValidateBuildingMaterial(Codes.LongWithSerial("9AbCdEf123456")).Error);
        // Textual GS escapes are turned into a real GS by Validate, but refused for output.
        var escaped = Codes.Long.Replace(Codes.Gs.ToString(), "<GS>");
        Assert.True(ChestnyCodeFormat.ValidateBuildingMaterial(escaped).IsValid);
        // The output check refuses the same "<GS>"-escaped input as textual ("metinsel"), so
        // printing needs a real GS character.
        Assert.Contains("metinsel", ChestnyCodeFormat.ValidateBuildingMaterialForOutput(escaped).Error);
    }

    [Fact]
    public void CheckDigits_GtinAndSscc()
    {
        Assert.True(ChestnyCodeFormat.HasValidGtinCheckDigit(Codes.Gtin));
        Assert.False(ChestnyCodeFormat.HasValidGtinCheckDigit("04601234567894"));
        Assert.False(ChestnyCodeFormat.HasValidGtinCheckDigit("0460123456789"));
        // [2..] drops the AI 00 prefix, leaving the 18-digit SSCC. Changing its last digit from 7
        // to 8 (next line) breaks it.
        Assert.True(ChestnyCodeFormat.HasValidSsccCheckDigit(Codes.Box[2..]));
        Assert.False(ChestnyCodeFormat.HasValidSsccCheckDigit("004601234000000018"));
        // LooksLikeBoxCode accepts the parenthesised "(00)" form, and the next line shows a wrong
        // check digit makes it reject the code.
        Assert.True(RusCodeMappingEngine.LooksLikeBoxCode("(00)" + Codes.Box[2..]));
        Assert.False(RusCodeMappingEngine.LooksLikeBoxCode("00004601234000000018"));
    }

    [Fact]
    public void RegulatedGs1_ValidatesChestnyAndTurkeyItsWithTheirProfiles()
    {
        var chestny = RegulatedGs1CodeFormat.Validate(Codes.Long);
        Assert.True(chestny.IsValid);
        Assert.Equal(RegulatedGs1CodeKind.RussiaChestnyStandard, chestny.Kind);
        Assert.True(chestny.IsPrintableMarkingCode);
        // A valid Chestny code is matched to the building-material profile, and its Kind is the
        // Russia-specific kind.
        Assert.Equal("RU-CHESTNY-BUILDING-MATERIAL", chestny.Profile!.ProfileId);
        Assert.True(RegulatedGs1CodeFormat.Validate(Codes.Short).IsPrintableMarkingCode);
        Assert.False(RegulatedGs1CodeFormat.Validate(Codes.Identification).IsPrintableMarkingCode);
        // An identification-only code is still recognised as Chestny even though it is not
        // printable.
        Assert.True(RegulatedGs1CodeFormat.Validate(Codes.Identification).IsChestny);

        // ITS layout: AI 01 GTIN, AI 21 serial "ABC123", GS, AI 17 expiry "271231", AI 10 lot
        // "LOT7".
        var its = "0108691234567890" + "21ABC123" + Codes.Gs + "17271231" + "10LOT7";
        var turkey = RegulatedGs1CodeFormat.Validate(its);
        Assert.True(turkey.IsValid);
        Assert.Equal(RegulatedGs1CodeKind.TurkeyIts, turkey.Kind);
        Assert.Equal("ABC123", turkey.Serial);
        Assert.Same(RegulatedGs1ProfileCatalog.TurkeyIts, turkey.Profile);
        Assert.Equal("2026-09-07", turkey.Profile!.ImplementationEffectiveFrom.ToString("yyyy-MM-dd", null));
        // A lowercase profile id finds nothing in the catalogue.
        Assert.Null(RegulatedGs1ProfileCatalog.Find("tr-its-gs1-01-21-17-10"));
    }

    [Fact]
    public void RegulatedGs1_TurkeyItsErrors()
    {
        // Without the GS the input is still an ITS candidate and does not fall back to Chestny.
        Assert.Contains("ayracı yok", RegulatedGs1CodeFormat.ValidateTurkeyIts("0108691234567890" + "21ABC123" + "17271231" + "10LOT7").Error);
        // AI 17 day 30 in month 02 fails the calendar ("takvimsel") check, while day 00 on the
        // next line passes, as GS1 allows day 00 in expiry dates.
        Assert.Contains("takvimsel", RegulatedGs1CodeFormat.ValidateTurkeyIts("0108691234567890" + "21ABC123" + Codes.Gs + "17270230" + "10LOT7").Error);
        Assert.True(RegulatedGs1CodeFormat.ValidateTurkeyIts("0108691234567890" + "21ABC123" + Codes.Gs + "17270200" + "10LOT7").IsValid);
        // AI 99 where AI 10 is expected gives an AI 10 error.
        Assert.Contains("AI 10", RegulatedGs1CodeFormat.ValidateTurkeyIts("0108691234567890" + "21ABC123" + Codes.Gs + "17271231" + "99LOT7").Error);
        Assert.Contains("kontrol basamağı", RegulatedGs1CodeFormat.ValidateTurkeyIts("0108691234567891" + "21ABC123" + Codes.Gs + "17271231" + "10LOT7").Error);
        // The output check still splits out the GTIN even though it refuses the "[GS]" escape.
        var output = RegulatedGs1CodeFormat.ValidateForOutput(Codes.Long.Replace(Codes.Gs.ToString(), "[GS]"));
        Assert.False(output.IsValid);
        Assert.Equal(Codes.Gtin, output.Gtin);
    }

    [Fact]
    public void DataMatrix_CapacityAndGs1Encoder()
    {
        // Digit pairs pack into one codeword each: 12, 34, 5 make 3, which is the data capacity of
        // a 10x10 ECC200 symbol.
        Assert.Equal(10, DataMatrixCapacity.SafeSquareModules("12345", gs1: false)); // 3 codewords
        // FNC1 plus the pairs 12, 34, 56 make 4 codewords, too many for 10x10, so the 5-codeword
        // 12x12 is chosen.
        Assert.Equal(12, DataMatrixCapacity.SafeSquareModules("123456", gs1: true)); // FNC1 + 3
        // Each byte above 127 needs an upper-shift codeword plus its value, so 2 bytes give 4
        // codewords and a 12x12 symbol.
        Assert.Equal(12, DataMatrixCapacity.SafeSquareModules("é", gs1: false)); // 2 UTF-8 bytes, 2 codewords each
        Assert.Throws<ArgumentException>(() => DataMatrixCapacity.SafeSquareModules("", gs1: true));
        // Each 'A' is one codeword, and the largest ECC200 square (144x144) holds 1558 data
        // codewords, so 1559 overflows.
        Assert.Throws<ArgumentException>(() => DataMatrixCapacity.SafeSquareModules(new string('A', 1559), gs1: false));

        var matrix = Gs1DataMatrixAsciiEncoder.Encode(Codes.Long);
        Assert.Equal(matrix.Width, matrix.Height);
        Assert.Equal(DataMatrixCapacity.SafeSquareModules(Codes.Long, gs1: true), matrix.Width);
        // The bottom-left module is set, as the solid L finder pattern requires.
        Assert.True(matrix[0, matrix.Height - 1]); // solid finder corner
        // A space after AI 01 is not valid GS1 data, so the encoder throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Gs1DataMatrixAsciiEncoder.Encode("01 space"));
    }

    [Fact]
    public void CodeMapping_CsvNeedsColumnRolesThenValidates()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        var product2 = Codes.LongWithSerial("5AbCdEf123457");
        // Its SSCC check digit is 4 (17-digit weighted sum 46), so this box code is valid too.
        const string box2 = "00004601234000000024";
        File.WriteAllLines(path, ["Urun kodu;Koli", Codes.Long + ";" + Codes.Box, product2 + ";" + box2]);
        try
        {
            var result = RusCodeMappingEngine.LoadFromPath(path);
            // The header row "Urun kodu;Koli" is detected, so data starts at row 2.
            Assert.Equal(2, result.DataStartRow);
            // A two-column CSV does not get roles by itself; until both columns have a role the
            // result carries the "rolü seçilmelidir" (role must be chosen) error and is invalid.
            Assert.True(result.RequiresColumnSelection);
            Assert.Contains(result.Errors, e => e.Contains("rolü seçilmelidir"));
            Assert.False(result.IsValid);

            // Column numbers are 1-based here: column 1 holds the product codes and column 2 the
            // box codes.
            result.AssignColumnRole(1, RusCodeRole.Product);
            result.AssignColumnRole(2, RusCodeRole.Box);
            Assert.True(result.IsValid);
            Assert.Equal(new[] { Codes.Long, product2 }, result.ProductCodes);
            Assert.Equal(new[] { Codes.Box, box2 }, result.BoxCodes);
            Assert.Equal("Birleşik Ürün + Koli", result.DetectedFormat);

            var productIds = result.Cells.Where(c => c.Role == RusCodeRole.Product).Select(c => c.Id).ToList();
            // Both products are put under the first box, so its group has 2 and the second box has
            // no product, hence the warning.
            result.AssignProductsToBox(productIds, Codes.Box);
            Assert.Equal(2, result.GroupSizes[Codes.Box]);
            Assert.Contains(result.Warnings, w => w.StartsWith("1 Koli/KİTU için bağlı ürün bulunamadı"));
            // The computed check digit of this box code is 1, so it is valid; it is refused with
            // "listede yok" (not in the list) because it is not among the loaded box codes.
            result.AssignProductsToBox(productIds, "00004601234000000031");
            Assert.Contains(result.Errors, e => e.Contains("listede yok"));
            // A blank box code throws instead of producing an error entry.
            Assert.Throws<InvalidOperationException>(() => result.AssignProductsToBox(productIds, " "));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task CodeMapping_XlsxSingleColumnTakesThePurposeRole()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Kodlar");
            sheet.Cell(1, 1).Value = Codes.Long;
            sheet.Cell(2, 1).Value = Codes.Short;
            sheet.Cell(3, 1).Value = Codes.Identification;
            sheet.Cell(4, 1).Value = Codes.Long;
            workbook.SaveAs(path);
        }
        try
        {
            using var stream = File.OpenRead(path);
            // With the ProductFile purpose, the single unlabelled column takes the product role by
            // itself; the stream length is passed alongside the stream.
            var result = await RusCodeMappingEngine.ReadAsync(stream, ".xlsx", "kodlar.xlsx", RusCodeMappingPurpose.ProductFile, stream.Length);
            Assert.Equal("xlsx", result.SourceMode);
            Assert.All(result.Cells, c => Assert.Equal(RusCodeRole.Product, c.Role));
            Assert.Equal("Ürün", result.Columns[0].RoleText);
            // The identification-only code has no crypto part, and a code may be chosen once only.
            Assert.Contains(result.Errors, e => e.Contains("satır 3"));
            // Rows 1 and 4 hold the same Long code, and a code may be used only once.
            Assert.Contains(result.Errors, e => e.StartsWith("Ürün kodu birden fazla satırda"));
            // Ignoring cells 2 and 3 (rows 3 and 4) removes both errors at once.
            result.AssignRole([result.Cells[2].Id, result.Cells[3].Id], RusCodeRole.Ignored);
            Assert.True(result.IsValid);
            Assert.Equal("Sadece Ürün", result.DetectedFormat);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void CodeMapping_AutoRawLinesAndUnsupportedFile()
    {
        var lines = string.Join("\n", Codes.Box, Codes.Long, Codes.LongWithSerial("5AbCdEf123457"));
        // A .txt file of bare codes, one per line, is read in raw-line mode; the box line comes
        // first.
        var result = RusCodeMappingEngine.Read(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(lines)), ".txt");
        Assert.Equal("txt-raw-code-lines", result.SourceMode);
        Assert.Equal(new[] { Codes.Box }, result.BoxCodes);
        // Both product lines count as linked to the one box code.
        Assert.Equal(2, result.LinkedProductCount);
        Assert.True(result.IsValid);
        // An unsupported extension throws before any content is read, even with an empty stream.
        Assert.Throws<InvalidOperationException>(() => RusCodeMappingEngine.Read(new MemoryStream(), ".pdf"));
        Assert.Throws<FileNotFoundException>(() => RusCodeMappingEngine.LoadFromPath("/nonexistent/kodlar.csv"));
    }

    [Fact]
    public void Inspection_ComparesScannerReadWithSource()
    {
        var source = new ChestnyInspectionSource("job-1", 7, "Çimento", Codes.Long);
        // The "]d2" identifier and the trailing CRLF from the scanner are tolerated, so every
        // check passes.
        var pass = ChestnyCodeInspection.Inspect(source, "]d2" + Codes.Long + "\r\n");
        Assert.True(pass.Passed);
        Assert.All(pass.Checks, c => Assert.Equal(ChestnyInspectionState.Pass, c.State));
        Assert.Equal(source.Fingerprint, pass.SourceFingerprint);
        // No registry query is made, and the result says so.
        Assert.Equal("NOT_QUERIED", pass.RegistryStatus);

        // Data equal but no ]d2 from the reader: the symbol check stays pending.
        var noAim = ChestnyCodeInspection.Inspect(source, Codes.Long);
        Assert.True(noAim.DataPassed);
        Assert.False(noAim.Passed);
        // Check 3 is the symbology-identifier check: without "]d2" it is Pending rather than Fail,
        // so DataPassed can be true while Passed is false.
        Assert.Equal(ChestnyInspectionState.Pending, noAim.Checks[3].State);

        var other = ChestnyCodeInspection.Inspect(source, Codes.LongWithSerial("5AbCdEf123457"));
        Assert.Equal(ChestnyInspectionState.Fail, other.Checks[2].State);
        // The serials differ only in their last character: 2 + 14 + 2 leading characters, then the
        // 13th serial character at 1-based position 31.
        Assert.Contains("İlk fark: 31", other.Checks[2].Detail);
        Assert.Contains("uzun/kısa", ChestnyCodeInspection.Inspect(source, Codes.Short).Checks[2].Detail);
        // Check 1 looks at the code kind: an identification-only read and a "]C1" prefix both fail
        // there, each with its own detail.
        Assert.Contains("KI", ChestnyCodeInspection.Inspect(source, Codes.Identification).Checks[1].Detail);
        Assert.Contains("dışı", ChestnyCodeInspection.Inspect(source, "]C1" + Codes.Long).Checks[1].Detail);

        var noSource = ChestnyCodeInspection.Inspect(new ChestnyInspectionSource("", 7, "", Codes.Long), Codes.Long);
        // An empty job id fails the source check (0), leaves check 1 Pending and gives no
        // fingerprint.
        Assert.Equal(ChestnyInspectionState.Fail, noSource.Checks[0].State);
        Assert.Equal(ChestnyInspectionState.Pending, noSource.Checks[1].State);
        Assert.Equal("", noSource.SourceFingerprint);
    }
}
