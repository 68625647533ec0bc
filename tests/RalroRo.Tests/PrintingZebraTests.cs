/*
 * Exercises the Zebra printing library end to end without a printer. It imports CSV and XLSX code
 * lists into rows and a box and product print plan, renders ZPL and encodes field data. It also
 * sends raw ZPL over TCP to a local listener, and persists print state, audit, active jobs,
 * hardware settings, templates and the boot journal. Accounts, credential checks, calibration, ITS
 * code generation and the scenario probes follow. Each test instance creates its own temp root,
 * stores write under it, and Dispose removes it. DataPaths uses reflection so stores that need
 * ApplicationDataPaths also stay inside that root.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ClosedXML.Excel;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.Calibration;
using RalroRo.Printing.Zebra.Encoding;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Its;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Repositories;
using RalroRo.Printing.Zebra.Scenarios;
using RalroRo.Printing.Zebra.Startup;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Tests;

/// <summary>
/// 005 RalroRo.Printing.Zebra jobs outside the licence: import, print order, ZPL, raw TCP send
/// (to a listener of the test on 127.0.0.1), stores, accounts, calibration, ITS and the scenario
/// reports. Every test works in its own temporary folder.
/// </summary>
public sealed class PrintingZebraTests : IDisposable
{
    // Valid Chestny product codes (AI 01 + AI 21 + GS + AI 93) and an AI 00 SSCC box code.
    private const string ProductCode1 = "01046602569019622152pc>HABCDEF1\u001D93lMeR";
    /// <summary>
    /// Same as the first code but for the last serial character, so the two products count as
    /// distinct.
    /// </summary>
    private const string ProductCode2 = "01046602569019622152pc>HABCDEF2\u001D93lMeR";
    /// <summary>
    /// The box code shared by the product rows and the box-only row.
    /// </summary>
    private const string BoxCode = "00346602569098154770";
    /// <summary>
    /// Differs from BoxCode only in its final digit, which is the GS1 check digit of an SSCC, so
    /// the import rejects it.
    /// </summary>
    private const string BadBoxCode = "00346602569098154771";

    /// <summary>
    /// A fresh folder per test class instance, so tests never share files.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zebra-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        // Cleanup is best effort: an IOException, for example from a file still open, is swallowed
        // so it cannot fail the test run.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    // Rows in the default column order: No, product raw, raw without crypto, crypto, box raw, status, expiry, production, product code.
    private static readonly string[][] SourceRows =
    {
        new[] { "1", ProductCode1, "", "", BoxCode, "", "19.05.2028", "20.05.2026", "LIC200" },
        new[] { "2", ProductCode2, "", "", BoxCode, "", "19.05.2028", "20.05.2026", "LIC200" },
        new[] { "3", "", "", "", BoxCode, "", "", "", "" },
        new[] { "4", "", "", "", BadBoxCode, "", "", "", "" },
    };

    /// <summary>
    /// Rows 1 and 2 are products in box BoxCode, row 3 is that box alone and row 4 carries the bad
    /// SSCC.
    /// </summary>
    [Fact]
    public async Task ImportWizardLoadsCsvAndXlsxIntoRowsAndPlanAndReportsTheBadRow()
    {
        var csv = Path.Combine(_root, "codes.csv");
        // Semicolon-separated rows with no header, in the default column order.
        File.WriteAllLines(csv, SourceRows.Select(x => string.Join(";", x)));
        var xlsx = Path.Combine(_root, "codes.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Kodlar");
            for (var r = 0; r < SourceRows.Length; r++)
                for (var c = 0; c < SourceRows[r].Length; c++)
                    sheet.Cell(r + 1, c + 1).SetValue(SourceRows[r][c]);
            workbook.SaveAs(xlsx);
        }

        // Both formats must give identical results.
        foreach (var file in new[] { csv, xlsx })
        {
            // KoliIcerigi 2 groups the two products under the one box, which row 3 repeats, so the
            // box is counted once.
            var result = await new ImportWizardService().LoadAsync(file, new ImportWizardOptions(KoliIcerigi: 2));
            Assert.Equal(2, result.ProductCount);
            Assert.Equal(1, result.BoxCount);
            // The default order puts the box label before its products.
            Assert.Equal(new[] { PrintSequenceItemKind.Box, PrintSequenceItemKind.Product, PrintSequenceItemKind.Product }, result.SequencePlan.Items.Select(x => x.Kind).ToArray());
            var issue = Assert.Single(result.ImportedRows.RejectedRows);
            // SourceRowIndex counts from 1, so the fourth source row reports 4.
            Assert.Equal(4, issue.SourceRowIndex);
            Assert.Contains("SSCC", issue.Message);
        }

        var service = new CsvXlsxImportService();
        Assert.Equal("Kodlar", Assert.Single(await service.GetWorksheetNamesAsync(xlsx)).Name);
        var columns = await service.PreviewColumnsAsync(xlsx);
        // Column indexes are zero-based, so index 4 is spreadsheet column E.
        Assert.Equal("E", columns.Single(x => x.ColumnIndex == 4).ColumnLetter);
        var preview = await service.PreviewAsync(csv, CsvXlsxColumnMap.Default, maxRows: 10);
        // The preview counts the same 2 products, 1 box and 1 rejected row as the full load.
        Assert.Equal((2, 1, 1), (preview.ProductRowCount, preview.BoxRowCount, preview.RejectedRowCount));

        await Assert.ThrowsAsync<FileNotFoundException>(() => new ImportWizardService().LoadAsync(Path.Combine(_root, "none.csv"), new ImportWizardOptions()));
        File.WriteAllText(Path.Combine(_root, "codes.pdf"), "x");
        // The file exists but its extension is neither CSV nor XLSX, so the column preview refuses
        // it.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.PreviewColumnsAsync(Path.Combine(_root, "codes.pdf")));
    }

    [Fact]
    public void PrintSequenceBuilderPlacesTheBoxFirstOrAfterItsProductsAndResolvesTheGroup()
    {
        // Four sample product rows, grouped four to a box by KoliIcerigi 4.
        var imported = DualPrinterKoliScenarioProbe.CreateSampleImportedRows(4);
        var builder = new PrintSequenceBuilder();

        // The last two arguments ask for two copies of each box label, so both box copies precede
        // the four products.
        var boxFirst = builder.Build(imported, new PrintSequenceBuildOptions(4, KoliPrintOrderMode.BoxFirst, true, 2));
        Assert.Equal("BBPPPP", string.Concat(boxFirst.Items.Select(x => x.Kind == PrintSequenceItemKind.Box ? "B" : "P")));
        // The second item is the second copy of box 1.
        Assert.Equal("Koli 1 Kopya 2/2", boxFirst.Items[1].DisplayName);

        var boxAfter = builder.Build(imported, new PrintSequenceBuildOptions(4, KoliPrintOrderMode.AfterProducts));
        Assert.Equal("PPPPB", string.Concat(boxAfter.Items.Select(x => x.Kind == PrintSequenceItemKind.Box ? "B" : "P")));
        // PrintOrder numbers the items from 1 to 5 without gaps.
        Assert.Equal(Enumerable.Range(1, 5), boxAfter.Items.Select(x => x.PrintOrder));

        // Index 3 is the fourth product, which belongs to the only group, and that group covers
        // print orders 1 to 5: four products then the box.
        Assert.Equal((1, 5), PrintSequenceGroupResolver.ResolveCurrentBoxGroupRange(boxAfter.Items, 3, boxAfter.KoliPrintOrderMode));
        // An empty plan still yields the range (1, 1) instead of throwing.
        Assert.Equal((1, 1), PrintSequenceGroupResolver.ResolveCurrentBoxGroupRange(Array.Empty<PrintSequenceItem>(), 0, KoliPrintOrderMode.BoxFirst));
        Assert.Throws<ArgumentOutOfRangeException>(() => builder.Build(imported, new PrintSequenceBuildOptions(KoliIcerigi: 0)));
        // A mode value outside the defined members is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => builder.Build(imported, new PrintSequenceBuildOptions(KoliPrintOrderMode: (KoliPrintOrderMode)7)));
    }

    /// <summary>
    /// A 60 x 40 mm, 203 dpi product template with a text, a DataMatrix bound to the product raw
    /// data and a Code 128 barcode; extra elements are appended for bounds and overlap cases.
    /// </summary>
    private static LabelTemplate ProductTemplate(params LabelElement[] extra) => new()
    {
        TemplateName = "TEST_PRODUCT",
        LabelType = LabelType.Product,
        LabelWidthMm = 60m,
        LabelHeightMm = 40m,
        Dpi = 203,
        Elements = new List<LabelElement>
        {
            new() { Id = "title", Type = LabelElementType.Text, LiteralText = "Ürün", XMm = 2m, YMm = 2m, WidthMm = 30m, HeightMm = 5m },
            new() { Id = "dm", Type = LabelElementType.DataMatrix, Binding = LabelDataField.ProductRawData, XMm = 2m, YMm = 10m, WidthMm = 22m, HeightMm = 22m, DataMatrixModuleSizeDot = 5 },
            new() { Id = "code", Type = LabelElementType.Barcode, BarcodeType = BarcodeType.Code128, LiteralText = "12345678", XMm = 27m, YMm = 10m, WidthMm = 31m, HeightMm = 10m },
        }.Concat(extra).ToList()
    };

    /// <summary>
    /// A product row built from the first sample code, passed through NormalizeRawData before
    /// rendering.
    /// </summary>
    private static ProductLabelRow ProductRow() => new ProductLabelRow("1", ProductCode1, "LIC200", "20.05.2026", "19.05.2028", 1).NormalizeRawData();

    [Fact]
    public void ZplBuilderWritesTextDataMatrixAndBarcodeAndRefusesOutOfBoundsOrOverlappingCodes()
    {
        var zpl = new ZplBuilder().Build(ProductTemplate(), ProductRow());
        // The output must open with ^XA and close with ^XZ, the ZPL label start and end commands.
        Assert.StartsWith("^XA", zpl.TrimStart());
        Assert.EndsWith("^XZ", zpl.TrimEnd());
        Assert.Contains("^BX", zpl);
        Assert.Contains("^BC", zpl);
        Assert.Contains("12345678", zpl);

        // GS1-128 places FNC1 after the start code: subset C for an even digit count, subset B otherwise.
        var code = ProductTemplate().Elements.Single(x => x.Id == "code").Clone(barcodeType: BarcodeType.Gs1_128, literalText: "1012");
        // Even digit count: start code C (>;) then FNC1 (>8), then the data.
        Assert.Contains("^FD>;>81012^FS", new ZplBuilder().Build(ProductTemplate().ReplaceElement(code), ProductRow()));
        // An odd length or a letter forces start code B (>:) before FNC1.
        Assert.Contains("^FD>:>810A7^FS", new ZplBuilder().Build(ProductTemplate().ReplaceElement(code.Clone(literalText: "10A7")), ProductRow()));

        // Ends at X 70 mm and Y 50 mm on a 60 x 40 mm label, so the build is refused.
        var outside = new LabelElement { Id = "dm2", Type = LabelElementType.DataMatrix, Binding = LabelDataField.ProductRawData, XMm = 50m, YMm = 30m, WidthMm = 20m, HeightMm = 20m };
        Assert.Throws<ZplBuildException>(() => new ZplBuilder().Build(ProductTemplate(outside), ProductRow()));
        // Lies inside the DataMatrix area, and a higher ZIndex does not make the overlap
        // acceptable.
        var overText = new LabelElement { Id = "over", Type = LabelElementType.Text, LiteralText = "X", XMm = 5m, YMm = 15m, WidthMm = 10m, HeightMm = 5m, ZIndex = 9 };
        Assert.Throws<ZplBuildException>(() => new ZplBuilder().Build(ProductTemplate(overText), ProductRow()));
    }

    [Fact]
    public void FieldEncoderAndHiddenCharacterScannerKeepGroupSeparatorsAndEscapeZplCommands()
    {
        // The <GS> placeholder text becomes the real group separator character.
        Assert.Equal("01\u001D17", ZplFieldDataEncoder.NormalizeGsPlaceholders("01<GS>17"));
        // Caret, GS and tilde are written as backslash hex escapes so they cannot be read as ZPL
        // commands.
        Assert.Equal(@"A\5EB\1DC\7E", ZplFieldDataEncoder.EncodeForFieldHex("A^B\u001DC~"));
        // A GS1 DataMatrix payload is expected to begin with the _1 marker.
        Assert.StartsWith("_1", ZplFieldDataEncoder.EncodeGs1DataMatrixPayload(ProductCode1));

        // Hidden characters are reported, never dropped; a group separator is critical only where it must not be.
        var scan = HiddenCharacterScanner.NormalizeForField("A[GS]B\u200BC");
        // The [GS] placeholder becomes a real separator, while the zero-width space is kept in
        // place.
        Assert.Equal("A\u001DB\u200BC", scan.Normalized);
        Assert.Equal(new[] { "GS", "ZWSP" }, scan.Findings.Select(x => x.Name).ToArray());
        // Separators are allowed here, so neither finding is critical.
        Assert.False(scan.HasCriticalFindings);
        // When a field must not carry a group separator, the same character becomes a critical
        // finding.
        Assert.True(HiddenCharacterScanner.NormalizeForField("A\u001DB", preserveGroupSeparator: false).HasCriticalFindings);
    }

    [Fact]
    public async Task ZebraTcpPrinterSendsZplToTheListenerAndRefusesWhenNothingListens()
    {
        // Port 0 lets the OS choose a free loopback port, read back on the next line.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // ReadToEndAsync completes only when the sender closes the connection, so the comparison
        // also proves SendZplAsync closes it.
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var reader = new StreamReader(client.GetStream());
            return await reader.ReadToEndAsync();
        });

        var printer = new ZebraTcpPrinter();
        const string zpl = "^XA\n^CI28\n^FO10,10^FH\\^FDTEST^FS\n^XZ";
        await printer.SendZplAsync("127.0.0.1", port, zpl);
        Assert.Equal(zpl, await received);
        // The listener is still running, so a second connect succeeds even though no further
        // accept is made.
        var test = await printer.TestConnectionAsync("127.0.0.1", port);
        Assert.True(test.IsSuccess);
        listener.Stop();

        // After Stop nothing listens, so the connection test fails instead of throwing.
        var closed = await printer.TestConnectionAsync("127.0.0.1", port);
        Assert.False(closed.IsSuccess);
        // Sending to the closed port surfaces as ZebraPrinterException, not as a raw socket error.
        await Assert.ThrowsAsync<ZebraPrinterException>(() => printer.SendZplAsync("127.0.0.1", port, zpl));
        // Port 0 is rejected before any connection attempt.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => printer.SendZplAsync("127.0.0.1", 0, zpl));
    }

    private ApplicationDataPaths DataPaths()
    {
        // ApplicationDataPaths only offers the machine data folder; the test points its private root constructor at the temp folder.
        var ctor = typeof(ApplicationDataPaths).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null)!;
        return (ApplicationDataPaths)ctor.Invoke(new object[] { Path.Combine(_root, "data-root") });
    }

    [Fact]
    public async Task PrintStateAuditAndActiveJobStoresSaveThenLoad()
    {
        // Two sample rows with KoliIcerigi 2, whose first item supplies the label key.
        var plan = new PrintSequenceBuilder().Build(DualPrinterKoliScenarioProbe.CreateSampleImportedRows(2), new PrintSequenceBuildOptions(2));
        var item = plan.Items[0];
        // The job id contains a slash, so the stores must turn it into a usable file name.
        var key = PrintHashHelper.BuildLabelKey("job/1", item);
        var states = new PrintStateStore(Path.Combine(_root, "state"));
        await states.SaveAsync("job/1", new[] { PrintStateRecord.FromItem("job/1", key, item) with { Status = PrintLabelStatus.Printed } });
        var loaded = await states.LoadAsync("job/1");
        // A label saved as Printed is read back as SentLocked.
        Assert.Equal(PrintLabelStatus.SentLocked, loaded[key].Status);
        // An unknown job loads as an empty map, not null.
        Assert.Empty(await states.LoadAsync("other"));

        var audit = new PrintAuditStore(Path.Combine(_root, "audit"));
        await audit.AppendAsync(new PrintAuditEntry { JobId = "job/1", LabelKey = key, Action = PrintAuditAction.SentLocked, ToStatus = PrintLabelStatus.SentLocked });
        await audit.AppendAsync(new PrintAuditEntry { JobId = "job/1", LabelKey = key, Action = PrintAuditAction.MarkSuspect, ToStatus = PrintLabelStatus.Suspect });
        Assert.Equal(new[] { PrintAuditAction.SentLocked, PrintAuditAction.MarkSuspect }, (await audit.LoadAsync("job/1")).Select(x => x.Action).ToArray());

        var jobs = new ActivePrintJobStore(Path.Combine(_root, "runtime"), Path.Combine(_root, "jobs"));
        Assert.Null(await jobs.LoadActiveAsync());
        var source = Path.Combine(_root, "source.csv");
        File.WriteAllText(source, "1;" + BoxCode);
        // The source file is copied into the job folder and the copy's path is kept in the
        // snapshot.
        var cached = await jobs.CopySourceToJobFolderAsync("job/1", source);
        await jobs.SaveActiveAsync(new ActivePrintJobSnapshot { JobId = "job/1", DataFilePath = source, CachedDataFilePath = cached, KoliPrintOrderMode = KoliPrintOrderMode.AfterQuota });
        var snapshot = await jobs.LoadActiveAsync();
        // AfterQuota is saved but read back as BoxAfterProducts.
        Assert.Equal(KoliPrintOrderMode.BoxAfterProducts, snapshot!.KoliPrintOrderMode);
        // The cached copy is preferred over the original source path.
        Assert.Equal(cached, snapshot.ResolveBestSourceFile());
        await jobs.ClearActiveAsync();
        Assert.Null(await jobs.LoadActiveAsync());
        // Copying a source that does not exist throws instead of writing an empty cache.
        await Assert.ThrowsAsync<FileNotFoundException>(() => jobs.CopySourceToJobFolderAsync("job/1", Path.Combine(_root, "missing.csv")));
    }

    [Fact]
    public async Task HardwareKoliOrderTemplateAndBootJournalStoresSaveThenLoad()
    {
        var paths = DataPaths();
        var hardware = new HardwareDeviceStore(paths);
        var document = await hardware.LoadAsync();
        document.GetOrCreateDevice(PrinterDeviceSlot.Printer1).IpAddress = "127.0.0.1";
        document.GetOrCreateDevice(PrinterDeviceSlot.Printer1).IsEnabled = true;
        var boxPrinter = document.GetOrCreateDevice(PrinterDeviceSlot.Printer2);
        (boxPrinter.IpAddress, boxPrinter.Port, boxPrinter.IsEnabled) = ("127.0.0.2", 9101, true);
        // Box label printing is routed to Printer2, while product labels stay on Printer1.
        document.Routing.SetSlotForPurpose(PrinterDevicePurpose.Box, PrinterDeviceSlot.Printer2);
        await hardware.SaveAsync(document);
        Assert.Equal(PrinterDeviceSlot.Printer1, (await hardware.GetUsableDeviceForPurposeAsync(PrinterDevicePurpose.ProductLabels))!.Slot);
        // The Box routing set above is found when asking for BoxLabel, with host and port joined
        // as host:port.
        Assert.Equal("127.0.0.2:9101", (await hardware.GetUsableDeviceForPurposeAsync(PrinterDevicePurpose.BoxLabel))!.EndpointText);
        // Corrupts the saved JSON and deletes the backup, so no good copy is left to restore from.
        File.WriteAllText(hardware.FilePath, "{ broken");
        File.Delete(hardware.FilePath + ".bak");
        // A damaged file without a backup is set aside and replaced by the safe defaults.
        Assert.False((await hardware.LoadAsync()).FindDeviceForPurpose(PrinterDevicePurpose.Box)!.IsDefined);
        // Exactly one corrupt copy is moved into BackupRoot under a timestamp-style name.
        Assert.Single(Directory.GetFiles(paths.BackupRoot, "hardware-devices.corrupt.*.json"));

        var koli = new KoliPrintOrderSettingsStore(paths);
        // With nothing saved, KoliIcerigi defaults to 12.
        Assert.Equal(12, (await koli.LoadAsync()).KoliIcerigi);
        await koli.SaveAsync(KoliPrintOrderMode.ProductsThenBox, 6, 2, "test");
        // Two saves: the first leaves its content as the backup for the second.
        await koli.SaveAsync(KoliPrintOrderMode.FirstOfContainer, 1500, 2, "test");
        var settings = await koli.LoadAsync();
        // FirstOfContainer is stored as BoxFirst and 1500 is capped to 999.
        Assert.Equal((KoliPrintOrderMode.BoxFirst, 999, 2), (settings.KoliPrintOrderMode, settings.KoliIcerigi, settings.KoliKopyaAdedi));
        // A broken main file falls back to the backup the last save left behind.
        File.WriteAllText(koli.FilePath, "{");
        var restored = await koli.LoadAsync();
        // The backup holds the first save, with ProductsThenBox stored as BoxAfterProducts.
        Assert.Equal((KoliPrintOrderMode.BoxAfterProducts, 6), (restored.KoliPrintOrderMode, restored.KoliIcerigi));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => koli.SaveAsync((KoliPrintOrderMode)9, 1, 1, null));

        var templates = new JsonLabelTemplateRepository();
        var templatePath = Path.Combine(_root, "templates", "PRODUCT.json");
        await templates.SaveAsync(templatePath, ProductTemplate());
        var template = await templates.LoadAsync(templatePath);
        Assert.Equal(new[] { "title", "dm", "code" }, template.Elements.Select(x => x.Id));
        File.WriteAllText(templatePath, "[1,");
        File.Delete(templatePath + ".bak");
        // Broken JSON with no backup surfaces as TemplateValidationException, not a JSON parse
        // error.
        await Assert.ThrowsAsync<TemplateValidationException>(() => templates.LoadAsync(templatePath));

        var journal = new StartupBootJournal(Path.Combine(_root, "runtime"));
        await journal.AppendAsync(StartupBootStage.ProgramStarted, "start");
        await journal.AppendAsync(StartupBootStage.CheckingActiveJobSnapshot, "job", "Admin");
        var entries = (await journal.LoadAsync()).Entries;
        // Entries load newest first, and the second stage is read back as ActiveJobRecoveryPrompt.
        Assert.Equal(new[] { StartupBootStage.ActiveJobRecoveryPrompt, StartupBootStage.ProgramStarted }, entries.Select(x => x.Stage).ToArray());
    }

    [Fact]
    public async Task UserAccountStoreNeedsAFirstAdminThenSignsInChangesPasswordsAndIssuesResetRequests()
    {
        var store = new UserAccountStore(Path.Combine(_root, "users"));
        Assert.False(await store.HasConfiguredAccountAsync());
        // Sign-in is refused outright until a first administrator exists.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.AuthenticateAsync("Admin", "whatever1"));
        // A too-short initial password is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => store.CreateInitialAdminAsync("short"));
        await store.CreateInitialAdminAsync("Baslangic123");
        // A first administrator can be created only once.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.CreateInitialAdminAsync("Baslangic456"));

        // The user name is trimmed and matched ignoring case.
        var ok = await store.AuthenticateAsync(" admin ", "Baslangic123");
        Assert.True(ok.Success);
        Assert.Equal(ApplicationRole.Administrator, ok.Session!.Role);
        ok.Session.Validate();
        var wrong = await store.AuthenticateAsync("Admin", "Yanlis123");
        Assert.False(wrong.Success);
        Assert.Null(wrong.Session);
        // An unknown user gets the same message as a wrong password, so the reply does not reveal
        // which accounts exist.
        Assert.Equal(wrong.Message, (await store.AuthenticateAsync("nobody", "Baslangic123")).Message);

        Assert.False((await store.ChangePasswordAsync("Admin", "Yanlis123", "Yeni12345")).Success);
        // Even with the right old password, a too-short new one is refused through the result, not
        // an exception.
        Assert.False((await store.ChangePasswordAsync("Admin", "Baslangic123", "abc")).Success);
        Assert.True((await store.ChangePasswordAsync("Admin", "Baslangic123", "Yeni12345")).Success);
        Assert.True((await store.AuthenticateAsync("Admin", "Yeni12345")).Success);

        var reset = await store.CreatePasswordResetRequestAsync("Admin");
        Assert.True(reset.Success);
        Assert.False(string.IsNullOrWhiteSpace(reset.RequestCode));
        // A reset request for an unknown user fails through the result.
        Assert.False((await store.CreatePasswordResetRequestAsync("nobody")).Success);
        var audit = await store.LoadAuditAsync();
        // The failed sign-in above and the reset request are both recorded in the audit log.
        Assert.Contains(audit, x => x.Action == UserProfileAuditAction.LoginFailed && !x.Success);
        Assert.Contains(audit, x => x.Action == UserProfileAuditAction.PasswordResetRequestCreated && x.Success);
    }

    [Fact]
    public void SpecialWindowCredentialVerifierChecksAConfiguredHashAndRefusesPartialSettings()
    {
        // Hash, salt and iteration count come from PasswordHasher, and the verifier takes them as
        // strings, as if read from settings.
        var hash = PasswordHasher.Hash("OzelSifre!42");
        var iterations = hash.Iterations.ToString();
        Assert.True(SpecialWindowCredentialVerifier.Verify("OzelSifre!42", hash.HashBase64, hash.SaltBase64, iterations));
        Assert.False(SpecialWindowCredentialVerifier.Verify("OzelSifre!43", hash.HashBase64, hash.SaltBase64, iterations));
        // A missing salt is refused instead of verifying with a partial setting.
        Assert.False(SpecialWindowCredentialVerifier.Verify("OzelSifre!42", hash.HashBase64, null, iterations));
        // Zero iterations are refused.
        Assert.False(SpecialWindowCredentialVerifier.Verify("OzelSifre!42", hash.HashBase64, hash.SaltBase64, "0"));
        // The one-argument form refuses an empty password.
        Assert.False(SpecialWindowCredentialVerifier.Verify(""));
    }

    [Fact]
    public void CalibrationLabelsBuildForEveryKindAndDecorateCopiesOrRefuse()
    {
        // A ZT411 profile for a 60 x 40 mm label at 300 dpi.
        var profile = PrinterCalibrationProfile.CreateZt411("127.0.0.1", 60m, 40m, dpi: 300);
        foreach (var kind in new[] { CalibrationTestPrintKind.Frame, CalibrationTestPrintKind.Grid, CalibrationTestPrintKind.LoadedProduct, CalibrationTestPrintKind.LoadedBox, CalibrationTestPrintKind.OriginBoundaryGrid })
        {
            // Each kind's template has the calibration profile applied before rendering.
            var template = CalibrationTemplateApplier.Apply(CalibrationTestLabelFactory.CreateTemplate(kind, profile), profile);
            var row = CalibrationTestLabelFactory.CreateRow(kind);
            Assert.Equal(template.LabelType, row.LabelType);
            // The decorator adds the profile's darkness as a ~SD command to the rendered ZPL.
            var zpl = CalibrationZplDecorator.Apply(new ZplBuilder().Build(template, row), profile);
            Assert.Contains("~SD" + profile.Darkness, zpl);
            // Three copies become a ^PQ3,0,1,N quantity command.
            Assert.Contains("^PQ3,0,1,N", CalibrationZplCopies.Apply(zpl, 3));
        }

        Assert.Throws<ArgumentOutOfRangeException>(() => CalibrationTestLabelFactory.CreateTemplate((CalibrationTestPrintKind)42, profile));
        // Zero copies is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => CalibrationZplCopies.Apply("^XA^XZ", 0));
        // ZPL without a closing ^XZ has nowhere to insert the copies command.
        Assert.Throws<InvalidOperationException>(() => CalibrationZplCopies.Apply("^XA", 1));
        // 250 dpi is not a supported printer resolution, so no template is built.
        Assert.Throws<ArgumentOutOfRangeException>(() => CalibrationTestLabelFactory.CreateTemplate(CalibrationTestPrintKind.Frame, profile with { Dpi = 250 }));
    }

    [Fact]
    public void PrinterOriginCalibrationLocksOnlyTestedValuesUnlocksWithReasonAndIsAppliedToTheTemplate()
    {
        var device = PrinterDeviceDefinition.CreateDefault(PrinterDeviceSlot.Printer1);
        device.IpAddress = "127.0.0.1";
        var calibration = device.OriginCalibration;
        var now = DateTimeOffset.UtcNow;
        // Locking before any physical test print is refused.
        Assert.Throws<InvalidOperationException>(() => calibration.VerifyAndLock(1.5m, -0.5m, 203, "Gap/Web", 60m, 40m, "Admin", now));
        var template = ProductTemplate();
        var unverified = PrinterOriginCalibrationApplicator.Apply(template, device);
        // Without a verified calibration the same template instance comes back unchanged.
        Assert.Same(template, unverified.Template);
        Assert.False(unverified.DeviceCalibrationApplied);

        // Records a test print of these offsets. The argument 2 is accepted here, while 21 is out
        // of range below.
        calibration.RecordPhysicalTest(1.5m, -0.5m, 203, "Gap/Web", 60m, 40m, 2, "Admin", now);
        Assert.Equal(PrinterOriginCalibrationState.TestPrinted, calibration.State);
        // Lock values must match the test print: X 1.6 against the tested 1.5 is refused.
        Assert.Throws<InvalidOperationException>(() => calibration.VerifyAndLock(1.6m, -0.5m, 203, "Gap/Web", 60m, 40m, "Admin", now));
        // The media type compares ignoring case.
        calibration.VerifyAndLock(1.5m, -0.5m, 203, "gap/web", 60m, 40m, "Admin", now);
        Assert.True(calibration.IsVerifiedAndLocked);
        Assert.Equal(PrinterOriginCalibrationState.Verified, calibration.State);

        var applied = PrinterOriginCalibrationApplicator.Apply(ProductTemplate(), device);
        Assert.True(applied.DeviceCalibrationApplied);
        // The locked offsets become the template's physical print offsets.
        Assert.Equal((1.5m, -0.5m), (applied.Template.PhysicalPrintOffsetXMm, applied.Template.PhysicalPrintOffsetYMm));
        // The calibration was tested at 203 dpi, so a 300 dpi template is refused instead of
        // getting wrong offsets.
        Assert.Throws<InvalidOperationException>(() => PrinterOriginCalibrationApplicator.Apply(ProductTemplate().WithDpi(300), device));

        // Unlocking needs an actor and a reason and forces a new test before locking again.
        calibration.Unlock("Admin", "Kafa değişti", now);
        Assert.Equal(PrinterOriginCalibrationState.NeedsReverification, calibration.State);
        // A calibration that is not locked cannot be unlocked again.
        Assert.Throws<InvalidOperationException>(() => calibration.Unlock("Admin", "tekrar", now));
        Assert.Throws<ArgumentOutOfRangeException>(() => calibration.RecordPhysicalTest(0m, 0m, 203, "Gap/Web", 60m, 40m, 21, "Admin", now));
    }

    [Fact]
    public void ItsCodesAreGeneratedRegisteredOnceAndClassified()
    {
        // The expiry defaults to one year from today.
        var request = new ItsCodeRequest { Gtin = "4006381333931", BatchNumber = "L1", SerialPrefix = "S", Quantity = 2 };
        // Quantity 2 gives two records sharing GTIN, batch and prefix.
        var records = new ItsCodeGenerator().Generate(new[] { request });
        Assert.Equal(2, records.Count);
        // AI 01 with the 13-digit GTIN padded to 14 digits, followed by AI 21 for the serial.
        Assert.StartsWith("0104006381333931" + "21", records[0].Gs1Payload);
        // The variable-length serial ends with a group separator, then AI 17 expiry as yyMMdd and
        // AI 10 batch.
        Assert.EndsWith("\u001D17" + DateTime.Today.AddYears(1).ToString("yyMMdd") + "10L1", records[0].Gs1Payload);
        // The same GTIN with a different last digit fails the check digit and is rejected.
        Assert.Throws<InvalidDataException>(() => new ItsCodeGenerator().Generate(new[] { new ItsCodeRequest { Gtin = "4006381333932", BatchNumber = "L1" } }));

        var registry = new ItsCodeRegistry(Path.Combine(_root, "its"));
        var first = registry.AppendAndExport(records);
        Assert.Equal((2, 0), (first.Accepted.Count, first.Duplicates.Count));
        // The CSV has a header and one line per record, and the JSONL file one line per record.
        Assert.Equal(3, File.ReadAllLines(first.CsvPath).Length);
        Assert.Equal(2, File.ReadAllLines(first.JsonlPath).Length);
        var again = registry.AppendAndExport(records);
        // Registering the same records again accepts none and reports both as duplicates.
        Assert.Equal((0, 2), (again.Accepted.Count, again.Duplicates.Count));
        // Both duplicates are reported in a single message.
        Assert.Single(again.Messages);

        Assert.Equal(ItsDataKind.Gs1DataMatrix, ItsDataClassifier.Classify(records[0].Gs1Payload).DataKind);
        Assert.Equal(ItsDataKind.Text, ItsDataClassifier.Classify("Şişe etiketi").DataKind);
        // Whitespace alone is not recognised as any data kind.
        Assert.False(ItsDataClassifier.Classify("  ").IsRecognized);
    }

    [Fact]
    public void ScenarioProbesReportBoxOrderRoutingAndReprintRules()
    {
        var imported = DualPrinterKoliScenarioProbe.CreateSampleImportedRows(4);
        var hardware = HardwareDevicesDocument.CreateDefault();
        foreach (var (slot, ip) in new[] { (PrinterDeviceSlot.Printer1, "127.0.0.1"), (PrinterDeviceSlot.Printer2, "127.0.0.2") })
        {
            var device = hardware.GetOrCreateDevice(slot);
            (device.IpAddress, device.IsEnabled) = (ip, true);
        }
        // Box labels go to Printer2, so the dual-printer probe sees separate product and box
        // endpoints.
        hardware.Routing.SetSlotForPurpose(PrinterDevicePurpose.BoxLabels, PrinterDeviceSlot.Printer2);

        var dual = DualPrinterKoliScenarioProbe.Run(imported, 4, hardware, "job", "test");
        // The report text is the assert message, so a failing probe shows its full report.
        Assert.True(dual.Passed, dual.ToReportText());
        Assert.Contains("Genel Sonuç     : PASS", dual.ToReportText());

        var order = KoliOrderBehaviorProbe.Run(imported, 4, "job", "test");
        Assert.True(order.Passed, order.ToReportText());
        // The box order probe report includes the 39B-TABLE-BOX-FIRST-FIRST-ROW case.
        Assert.Contains("39B-TABLE-BOX-FIRST-FIRST-ROW", order.ToReportText());
    }
}
