/*
 * Runs a self-contained scenario check of two-printer box ("koli") label printing and turns the
 * findings into a text report. `Run` builds two print plans from the same imported rows, one with
 * box labels first and one with box labels after the products. It then adds pass/warning checks in
 * a fixed order: sequence and label-key checks, then printer routing checks, then reflection
 * checks on the state, audit and snapshot types. `DualPrinterKoliScenarioReport` collects the
 * results and renders them with `ToReportText`. `CreateSampleImportedRows` supplies generated
 * input when no real import is available.
 */
namespace RalroRo.Printing.Zebra.Scenarios;

using System;
using System.Collections.Generic;
using System.Linq;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Printing;

/// <summary>
/// Outcome of one scenario check: a code, a pass flag, a title and a detail text that explains the
/// result.
/// </summary>
public sealed record DualPrinterKoliScenarioCheck(
    string Code,
    bool Passed,
    string Title,
    string Detail)
{
    /// <summary>
    /// Any failed check is reported as a warning rather than an error, so the report still lists
    /// every check.
    /// </summary>
    public string StatusText => Passed ? "PASS" : "UYARI";
}

public static class DualPrinterKoliScenarioProbe
{
    /// <summary>
    /// Builds one box row and `productCount` product rows, all linked to that box's raw data. The
    /// count is clamped to at least 1, so 0 still yields one product. Product numbers start at 2
    /// because the box takes "1".
    /// </summary>
    public static ImportedLabelRows CreateSampleImportedRows(int productCount = 12)
    {
        var boxRaw = "00346602569098154770";
        var box = new BoxLabelRow("1", boxRaw, 1, string.Empty).NormalizeRawData();

        // For i = 7 the raw data contains "P000000000007" (twelve-digit padding) and "J007" (i mod
        // 1000, three digits). Both counters are therefore distinct for up to 999 products.
        var products = Enumerable.Range(1, Math.Max(1, productCount))
            .Select(i => new ProductLabelRow(
                (i + 1).ToString(),
                $"010466025690196221P{i:000000000000}_x001D_93J{i % 1000:000}",
                "LIC200",
                "20.05.2026",
                "19.05.2028",
                i + 1,
                string.Empty)
            {
                LinkedBoxRawData = boxRaw
            }.NormalizeRawData())
            .ToList();

        return new ImportedLabelRows(products, new[] { box }, Array.Empty<string>());
    }

    /// <summary>
    /// Mutates the caller's hardware document through `NormalizeForSave` before anything reads its
    /// routing. A non-positive `koliIcerigi` is raised to 1, and a blank `jobId` is replaced so the
    /// label keys always have a job part.
    /// </summary>
    public static DualPrinterKoliScenarioReport Run(
        ImportedLabelRows imported,
        int koliIcerigi,
        HardwareDevicesDocument hardwareDocument,
        string? jobId,
        string sourceText)
    {
        ArgumentNullException.ThrowIfNull(imported);
        ArgumentNullException.ThrowIfNull(hardwareDocument);

        hardwareDocument.NormalizeForSave();
        koliIcerigi = Math.Max(1, koliIcerigi);
        jobId = string.IsNullOrWhiteSpace(jobId) ? "scenario-job" : jobId;

        var builder = new PrintSequenceBuilder();
        // Both plans use the same rows, box size and copy count and differ only in the order mode.
        // The sequence checks compare them on that basis.
        var boxFirstPlan = builder.Build(imported, new PrintSequenceBuildOptions(
            KoliIcerigi: koliIcerigi,
            KoliPrintOrderMode: KoliPrintOrderMode.BoxFirst,
            UseExplicitBoxRows: true,
            KoliKopyaAdedi: 1));

        var boxAfterPlan = builder.Build(imported, new PrintSequenceBuildOptions(
            KoliIcerigi: koliIcerigi,
            KoliPrintOrderMode: KoliPrintOrderMode.BoxAfterProducts,
            UseExplicitBoxRows: true,
            KoliKopyaAdedi: 1));

        var checks = new List<DualPrinterKoliScenarioCheck>();
        AddSequenceChecks(checks, boxFirstPlan, boxAfterPlan, jobId);
        AddHardwareChecks(checks, hardwareDocument);
        AddStateAuditRecoveryChecks(checks);

        return new DualPrinterKoliScenarioReport
        {
            SourceText = sourceText,
            KoliIcerigi = koliIcerigi,
            ProductCount = imported.ProductRows.Count,
            BoxCount = imported.BoxRows.Count,
            ProductPrinterRoute = DualPrinterKoliScenarioReport.DescribeRoute(hardwareDocument, PrinterDevicePurpose.ProductLabels),
            BoxPrinterRoute = DualPrinterKoliScenarioReport.DescribeRoute(hardwareDocument, PrinterDevicePurpose.BoxLabels),
            BoxFirstFirstItems = DescribeFirstItems(boxFirstPlan),
            BoxAfterFirstItems = DescribeFirstItems(boxAfterPlan),
            Checks = checks
        };
    }

    /// <summary>
    /// Adds four checks in order: box first, box after products, stable label keys across both
    /// modes, and in-box range text on product rows.
    /// </summary>
    private static void AddSequenceChecks(
        ICollection<DualPrinterKoliScenarioCheck> checks,
        PrintSequencePlan boxFirstPlan,
        PrintSequencePlan boxAfterPlan,
        string jobId)
    {
        // An empty plan gives null here, so the check fails and the detail reports an empty
        // sequence.
        var firstBoxFirst = boxFirstPlan.Items.FirstOrDefault();
        checks.Add(new DualPrinterKoliScenarioCheck(
            "38F-SEQ-BOX-FIRST",
            firstBoxFirst?.Kind == PrintSequenceItemKind.Box,
            "Koli 1. sırada bas modu",
            firstBoxFirst is null
                ? "Sıra boş."
                : $"İlk etiket: {firstBoxFirst.Kind} / {firstBoxFirst.DisplayName} / sıra {firstBoxFirst.PrintOrder}."));

        var boxAfterList = boxAfterPlan.Items.ToList();
        var firstBoxAfter = boxAfterList.FirstOrDefault();
        // The check passes only if a box exists after at least one item and every item before it
        // is a product. For [Product, Product, Box] the index is 2, the detail shows box index 3
        // and 2 products before it. With no box the index is -1 and the check fails.
        var firstBoxAfterIndex = boxAfterList.FindIndex(x => x.Kind == PrintSequenceItemKind.Box);
        var productsBeforeBox = firstBoxAfterIndex > 0 &&
                                boxAfterList.Take(firstBoxAfterIndex).All(x => x.Kind == PrintSequenceItemKind.Product);

        checks.Add(new DualPrinterKoliScenarioCheck(
            "38F-SEQ-BOX-AFTER",
            firstBoxAfter?.Kind == PrintSequenceItemKind.Product && productsBeforeBox,
            "Koli üründen sonra bas modu",
            firstBoxAfterIndex >= 0
                ? $"İlk etiket: {firstBoxAfter?.Kind}; ilk koli index: {firstBoxAfterIndex + 1}; koli öncesi ürünler: {firstBoxAfterIndex}."
                : "Koli etiketi bulunamadı."));

        // Keys are sorted ordinally before comparing, so only the set of keys matters and not the
        // print order. Because the comparison is a sequence comparison, duplicate keys must also
        // occur the same number of times in both plans.
        var firstBoxJobKeys = boxFirstPlan.Items
            .Select(x => PrintHashHelper.BuildLabelKey(jobId, x))
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();

        var boxAfterJobKeys = boxAfterPlan.Items
            .Select(x => PrintHashHelper.BuildLabelKey(jobId, x))
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();

        var stableKeyOk = firstBoxJobKeys.SequenceEqual(boxAfterJobKeys, StringComparer.Ordinal);
        checks.Add(new DualPrinterKoliScenarioCheck(
            "38F-STABLE-LABEL-KEY",
            stableKeyOk,
            "Koli sırası değişince LabelKey bozulmaz",
            stableKeyOk
                ? "BoxFirst ve BoxAfterProducts planlarında aynı etiketler aynı stabil LabelKey kümesini üretti."
                : "Koli sırası değişince LabelKey kümesi değişti; gönderildi/kilitli kayıt riski var."));

        // Checks product items from both plans and requires a non-blank `RangeText` containing
        // '/'. If there are no product items at all, `All` is true and the check passes.
        var productRangeOk = boxFirstPlan.Items.Concat(boxAfterPlan.Items)
            .Where(x => x.Kind == PrintSequenceItemKind.Product)
            .All(x => !string.IsNullOrWhiteSpace(x.RangeText) && x.RangeText.Contains('/'));

        checks.Add(new DualPrinterKoliScenarioCheck(
            "38F-PRODUCT-RANGE",
            productRangeOk,
            "Ürün satırları 1/12 benzeri koli içi sıra taşır",
            productRangeOk ? "Ürün satırlarında koli içi gösterim var." : "Bazı ürün satırlarında koli içi sıra/gösterim eksik."));
    }

    /// <summary>
    /// Adds the device-count check, one readiness check per label purpose, and a check on the
    /// stored route slots.
    /// </summary>
    private static void AddHardwareChecks(ICollection<DualPrinterKoliScenarioCheck> checks, HardwareDevicesDocument hardwareDocument)
    {
        var configured = hardwareDocument.GetConfiguredDevices();
        checks.Add(new DualPrinterKoliScenarioCheck(
            "38F-HW-MAX-TWO",
            configured.Count <= 2,
            "En fazla iki yazıcı cihazı görünür/kullanılır",
            $"Tanımlı cihaz sayısı: {configured.Count}."));

        AddPurposeRouteCheck(checks, hardwareDocument, PrinterDevicePurpose.ProductLabels, "38F-ROUTE-PRODUCT", "Ürün etiketi yazıcı route hazır");
        AddPurposeRouteCheck(checks, hardwareDocument, PrinterDevicePurpose.BoxLabels, "38F-ROUTE-BOX", "Koli etiketi yazıcı route hazır");

        var productSlot = hardwareDocument.Routing.ProductPrinterSlot;
        var boxSlot = hardwareDocument.Routing.BoxPrinterSlot;
        // Passes when each slot is `Printer1` or `Printer2`. Both routes pointing at the same
        // printer still pass, and only the detail text tells a shared printer apart from a
        // dual-printer setup.
        var dynamicOk = productSlot is PrinterDeviceSlot.Printer1 or PrinterDeviceSlot.Printer2 &&
                        boxSlot is PrinterDeviceSlot.Printer1 or PrinterDeviceSlot.Printer2;
        checks.Add(new DualPrinterKoliScenarioCheck(
            "38F-ROUTE-DYNAMIC",
            dynamicOk,
            "Ürün/Koli route slotları ayrı ayrı saklanır",
            productSlot == boxSlot
                ? $"Ürün ve koli aynı yazıcıya yönlü: {productSlot}. Bu geçerli bir tercihtir."
                : $"Ürün {productSlot}, koli {boxSlot}. Çift yazıcı senaryosu aktif."));
    }

    /// <summary>
    /// Resolves the purpose to a slot, then the slot to a device. The check passes only when a
    /// device is found and reports `IsUsableForPrint`. The detail names the missing slot, the
    /// active endpoint, or the enabled flag, IP and port that explain why the device is not ready.
    /// </summary>
    private static void AddPurposeRouteCheck(
        ICollection<DualPrinterKoliScenarioCheck> checks,
        HardwareDevicesDocument hardwareDocument,
        PrinterDevicePurpose purpose,
        string code,
        string title)
    {
        var slot = hardwareDocument.Routing.GetSlotForPurpose(purpose);
        var device = hardwareDocument.FindDevice(slot);
        var ready = device?.IsUsableForPrint == true;
        checks.Add(new DualPrinterKoliScenarioCheck(
            code,
            ready,
            title,
            device is null
                ? $"{slot} bulunamadı."
                : ready
                    ? $"{slot} {device.EffectiveDisplayName} {device.EndpointText} aktif."
                    : $"{slot} hazır değil. Aktif={device.IsEnabled}, IP='{device.IpAddress}', Port={device.Port}."));
    }

    /// <summary>
    /// Checks by reflection that the persisted state, audit and snapshot types expose the printer
    /// route fields. A final check confirms the reprint rule for the two statuses.
    /// </summary>
    private static void AddStateAuditRecoveryChecks(ICollection<DualPrinterKoliScenarioCheck> checks)
    {
        checks.Add(HasProperties(
            typeof(PrintStateRecord),
            "38F-STATE-PRINTER-ROUTE",
            "Print-state yazıcı route bilgisini taşır",
            nameof(PrintStateRecord.PrinterPurpose),
            nameof(PrintStateRecord.PrinterSlot),
            nameof(PrintStateRecord.PrinterName),
            nameof(PrintStateRecord.PrinterIp),
            nameof(PrintStateRecord.PrinterPort)));

        checks.Add(HasProperties(
            typeof(PrintAuditEntry),
            "38F-AUDIT-PRINTER-ROUTE",
            "Audit yazıcı route bilgisini taşır",
            nameof(PrintAuditEntry.PrinterPurpose),
            nameof(PrintAuditEntry.PrinterSlot),
            nameof(PrintAuditEntry.PrinterName),
            nameof(PrintAuditEntry.PrinterIp),
            nameof(PrintAuditEntry.PrinterPort)));

        checks.Add(HasProperties(
            typeof(ActivePrintJobSnapshot),
            "38F-SNAPSHOT-RECOVERY-ROUTE",
            "Aktif iş snapshot koli modu ve iki yazıcı route bilgisini taşır",
            nameof(ActivePrintJobSnapshot.KoliPrintOrderMode),
            nameof(ActivePrintJobSnapshot.ProductPrinterSlot),
            nameof(ActivePrintJobSnapshot.ProductPrinterName),
            nameof(ActivePrintJobSnapshot.ProductPrinterEndpoint),
            nameof(ActivePrintJobSnapshot.BoxPrinterSlot),
            nameof(ActivePrintJobSnapshot.BoxPrinterName),
            nameof(ActivePrintJobSnapshot.BoxPrinterEndpoint),
            nameof(ActivePrintJobSnapshot.RecoveryPending)));

        // Passes only if a `ReprintAllowed` label may be reprinted and a `SentLocked` label may
        // not.
        checks.Add(new DualPrinterKoliScenarioCheck(
            "38F-REPRINT-STATUS-RULES",
            PrintStatusRules.CanReprint(PrintLabelStatus.ReprintAllowed) && !PrintStatusRules.CanReprint(PrintLabelStatus.SentLocked),
            "Gönderildi/Kilitli otomatik tekrar yazdırılamaz",
            "ReprintAllowed yazdırılabilir; SentLocked normal tekrar yazdırılamaz."));
    }

    /// <summary>
    /// Looks up each name as a property of `type` with the default `GetProperty` binding, which
    /// finds public properties only. The detail lists all names when none is missing, otherwise
    /// only the missing ones.
    /// </summary>
    private static DualPrinterKoliScenarioCheck HasProperties(Type type, string code, string title, params string[] names)
    {
        var missing = names.Where(name => type.GetProperty(name) is null).ToList();
        return new DualPrinterKoliScenarioCheck(
            code,
            missing.Count == 0,
            title,
            missing.Count == 0 ? type.Name + " içinde beklenen alanlar var: " + string.Join(", ", names) : type.Name + " içinde eksik alanlar var: " + string.Join(", ", missing));
    }

    /// <summary>
    /// Takes at most the first 16 items and pads the print order to three digits, so 7 becomes
    /// "007".
    /// </summary>
    private static IReadOnlyList<string> DescribeFirstItems(PrintSequencePlan plan)
        => plan.Items
            .Take(16)
            .Select(x => $"{x.PrintOrder:000} | {x.Kind} | {x.DisplayName} | {x.RangeText} | No:{x.Row.No}")
            .ToList();
}

/// <summary>
/// Result of `Run`, kept in init-only properties. The two mode properties are not set by `Run` and
/// keep their defaults.
/// </summary>
public sealed class DualPrinterKoliScenarioReport
{
    public string SourceText { get; init; } = string.Empty;
    public int KoliIcerigi { get; init; }
    public int ProductCount { get; init; }
    public int BoxCount { get; init; }
    public KoliPrintOrderMode BoxFirstMode { get; init; } = KoliPrintOrderMode.BoxFirst;
    public KoliPrintOrderMode BoxAfterMode { get; init; } = KoliPrintOrderMode.BoxAfterProducts;
    public string ProductPrinterRoute { get; init; } = string.Empty;
    public string BoxPrinterRoute { get; init; } = string.Empty;
    public IReadOnlyList<string> BoxFirstFirstItems { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> BoxAfterFirstItems { get; init; } = Array.Empty<string>();
    public IReadOnlyList<DualPrinterKoliScenarioCheck> Checks { get; init; } = Array.Empty<DualPrinterKoliScenarioCheck>();

    /// <summary>
    /// An empty check list counts as not passed, so a report with no checks never shows an overall
    /// pass.
    /// </summary>
    public bool Passed => Checks.Count > 0 && Checks.All(x => x.Passed);

    /// <summary>
    /// Renders a header, the first items of both plans and one two-line entry per check. The time
    /// stamp is the current UTC time in round-trip "O" format, so two calls on the same report give
    /// different text.
    /// </summary>
    public string ToReportText()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("FAZ38F - Çift Yazıcı + Koli Önce/Sonra + Reprint Güvenliği Uçtan Uca Senaryo Raporu");
        sb.AppendLine("====================================================================");
        sb.AppendLine($"Tarih UTC       : {DateTimeOffset.UtcNow:O}");
        sb.AppendLine($"Kaynak          : {SourceText}");
        sb.AppendLine($"Koli İçeriği    : {KoliIcerigi}");
        sb.AppendLine($"Ürün Sayısı     : {ProductCount}");
        sb.AppendLine($"Koli Sayısı     : {BoxCount}");
        sb.AppendLine($"Ürün Yazıcısı   : {ProductPrinterRoute}");
        sb.AppendLine($"Koli Yazıcısı   : {BoxPrinterRoute}");
        sb.AppendLine($"Genel Sonuç     : {(Passed ? "PASS" : "KONTROL GEREKIR")}");
        sb.AppendLine();
        sb.AppendLine("Koli 1. sırada bas - ilk sıralar");
        foreach (var x in BoxFirstFirstItems)
            sb.AppendLine("  " + x);
        sb.AppendLine();
        sb.AppendLine("Koli üründen sonra bas - ilk sıralar");
        foreach (var x in BoxAfterFirstItems)
            sb.AppendLine("  " + x);
        sb.AppendLine();
        sb.AppendLine("Kontroller");
        foreach (var check in Checks)
        {
            sb.AppendLine($"[{check.StatusText}] {check.Code} - {check.Title}");
            sb.AppendLine("      " + check.Detail);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Normalizes the document again, which mutates it, then resolves the purpose to a slot and a
    /// device. Any slot other than `Printer2` is labelled as printer 1. A missing or undefined
    /// device returns only the slot label plus the undefined marker, without endpoint details.
    /// </summary>
    public static string DescribeRoute(HardwareDevicesDocument document, PrinterDevicePurpose purpose)
    {
        document.NormalizeForSave();
        var slot = document.Routing.GetSlotForPurpose(purpose);
        var device = document.FindDevice(slot);
        var slotText = slot == PrinterDeviceSlot.Printer2 ? "Yazıcı 2" : "Yazıcı 1";
        if (device is null || !device.IsDefined)
            return $"{slotText} tanımsız";

        var state = device.IsUsableForPrint ? "aktif" : "pasif/eksik";
        return $"{slotText} {device.EffectiveDisplayName} {device.EndpointText} {state}";
    }
}
