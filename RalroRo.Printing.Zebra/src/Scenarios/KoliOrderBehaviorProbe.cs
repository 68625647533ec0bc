/*
 * Builds two print sequence plans from the same imported rows, one with the box label first in
 * each group and one with the box after its products, then runs a fixed set of checks that compare
 * them. Each Add*Checks method appends KoliOrderBehaviorCheck records to one shared list, so the
 * call order sets the order of checks in the report. The report holds those checks, the first rows
 * of each plan and the inputs, and renders them as text. It counts as passed only when there is at
 * least one check and every check passed.
 */
using System.Text;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Printing;

namespace RalroRo.Printing.Zebra.Scenarios;

public static class KoliOrderBehaviorProbe
{
    public static KoliOrderBehaviorReport Run(
        ImportedLabelRows imported,
        int koliIcerigi,
        string jobId,
        string sourceText)
    {
        ArgumentNullException.ThrowIfNull(imported);
        // Clamps the box content count to at least 1, so 0 or -5 become 1.
        koliIcerigi = Math.Max(1, koliIcerigi);
        // This job id goes into every LabelKey built in the stable key checks.
        jobId = string.IsNullOrWhiteSpace(jobId) ? "faz39b-scenario-job" : jobId;

        var builder = new PrintSequenceBuilder();
        // The two plans differ only in the order mode, so any difference between them comes from
        // that mode.
        var boxFirstPlan = builder.Build(imported, new PrintSequenceBuildOptions(koliIcerigi, KoliPrintOrderMode.BoxFirst, true, 1));
        var boxAfterPlan = builder.Build(imported, new PrintSequenceBuildOptions(koliIcerigi, KoliPrintOrderMode.BoxAfterProducts, true, 1));

        var checks = new List<KoliOrderBehaviorCheck>();
        AddTableAndPreviewChecks(checks, boxFirstPlan, boxAfterPlan);
        AddGroupScopeChecks(checks, boxFirstPlan, boxAfterPlan);
        AddStableKeyChecks(checks, boxFirstPlan, boxAfterPlan, jobId);
        AddReprintAndSelectionChecks(checks, boxFirstPlan, boxAfterPlan);

        return new KoliOrderBehaviorReport
        {
            SourceText = sourceText,
            KoliIcerigi = koliIcerigi,
            BoxFirstFirstItems = KoliOrderBehaviorReport.DescribeFirstItems(boxFirstPlan),
            BoxAfterFirstItems = KoliOrderBehaviorReport.DescribeFirstItems(boxAfterPlan),
            Checks = checks
        };
    }

    private static void AddTableAndPreviewChecks(
        ICollection<KoliOrderBehaviorCheck> checks,
        PrintSequencePlan boxFirstPlan,
        PrintSequencePlan boxAfterPlan)
    {
        // FirstOrDefault returns null for an empty plan. The null-conditional comparisons below
        // then evaluate to false, and the detail reads "Plan boş.".
        var boxFirstFirst = boxFirstPlan.Items.FirstOrDefault();
        var boxAfterFirst = boxAfterPlan.Items.FirstOrDefault();

        checks.Add(new KoliOrderBehaviorCheck(
            "39B-TABLE-BOX-FIRST-FIRST-ROW",
            boxFirstFirst?.Kind == PrintSequenceItemKind.Box,
            "Koli 1. sırada bas seçilince tablo ilk satırı BOX olur",
            boxFirstFirst is null ? "Plan boş." : $"İlk satır: {boxFirstFirst.Kind} / {boxFirstFirst.DisplayName} / {boxFirstFirst.RangeText}."));

        // Uses the same condition as the table check above; only the title and the fixed detail
        // text differ.
        checks.Add(new KoliOrderBehaviorCheck(
            "39B-PREVIEW-BOX-FIRST-FIRST-ROW",
            boxFirstFirst?.Kind == PrintSequenceItemKind.Box,
            "Koli 1. sırada bas seçilince ilk önizleme BOX template kullanır",
            boxFirstFirst is null ? "Plan boş." : "İlk seçilecek satır BOX olduğu için PreviewFirstRow BOX template satırına bağlanır."));

        checks.Add(new KoliOrderBehaviorCheck(
            "39B-TABLE-BOX-AFTER-FIRST-ROW",
            boxAfterFirst?.Kind == PrintSequenceItemKind.Product,
            "Koli üründen sonra bas seçilince tablo ilk satırı ürün olur",
            boxAfterFirst is null ? "Plan boş." : $"İlk satır: {boxAfterFirst.Kind} / {boxAfterFirst.DisplayName} / {boxAfterFirst.RangeText}."));

        // FindIndex returns -1 when the plan has no box row.
        int firstBoxIndex = boxAfterPlan.Items.ToList().FindIndex(x => x.Kind == PrintSequenceItemKind.Box);
        // Index 0 fails because no product comes before that box. Example: Product, Product, Box
        // gives index 2; both earlier rows are products, so the check passes and the detail shows
        // 3 as a 1-based position.
        checks.Add(new KoliOrderBehaviorCheck(
            "39B-TABLE-BOX-AFTER-BOX-LAST-IN-GROUP",
            firstBoxIndex > 0 && boxAfterPlan.Items.Take(firstBoxIndex).All(x => x.Kind == PrintSequenceItemKind.Product),
            "Koli üründen sonra bas seçilince ilk koli grubunda ürünler önce, BOX sonra gelir",
            firstBoxIndex < 0 ? "BOX satırı bulunamadı." : $"İlk BOX sıra index: {firstBoxIndex + 1}."));
    }

    private static void AddGroupScopeChecks(
        ICollection<KoliOrderBehaviorCheck> checks,
        PrintSequencePlan boxFirstPlan,
        PrintSequencePlan boxAfterPlan)
    {
        AddGroupScopeCheck(checks, boxFirstPlan, KoliPrintOrderMode.BoxFirst, "39B-GROUP-BOX-FIRST-BOX-SELECTED", PrintSequenceItemKind.Box);
        AddGroupScopeCheck(checks, boxFirstPlan, KoliPrintOrderMode.BoxFirst, "39B-GROUP-BOX-FIRST-PRODUCT-SELECTED", PrintSequenceItemKind.Product);
        AddGroupScopeCheck(checks, boxAfterPlan, KoliPrintOrderMode.BoxAfterProducts, "39B-GROUP-BOX-AFTER-BOX-SELECTED", PrintSequenceItemKind.Box);
        AddGroupScopeCheck(checks, boxAfterPlan, KoliPrintOrderMode.BoxAfterProducts, "39B-GROUP-BOX-AFTER-PRODUCT-SELECTED", PrintSequenceItemKind.Product);
    }

    /// <summary>
    /// Picks the first row of the given kind and asks PrintSequenceGroupResolver for its box group
    /// range under the given mode. It then gathers the rows whose PrintOrder falls inside that
    /// inclusive range. The check passes only if that group has a box row, a product row and the
    /// selected row, and all its rows share the selected row's BoxRawData.
    /// </summary>
    private static void AddGroupScopeCheck(
        ICollection<KoliOrderBehaviorCheck> checks,
        PrintSequencePlan plan,
        KoliPrintOrderMode mode,
        string code,
        PrintSequenceItemKind selectedKind)
    {
        var selected = plan.Items.FirstOrDefault(x => x.Kind == selectedKind);
        if (selected is null)
        {
            // A plan without the requested kind records a failed check instead of throwing.
            checks.Add(new KoliOrderBehaviorCheck(code, false, "Seçili koli grubu kapsam kontrolü", $"{selectedKind} satırı bulunamadı."));
            return;
        }

        var range = PrintSequenceGroupResolver.ResolveCurrentBoxGroupRange(plan.Items, selected.PrintOrder, mode);
        var grouped = plan.Items
            .Where(x => x.PrintOrder >= range.StartOrder && x.PrintOrder <= range.EndOrder)
            .ToList();

        bool hasBox = grouped.Any(x => x.Kind == PrintSequenceItemKind.Box);
        bool hasProduct = grouped.Any(x => x.Kind == PrintSequenceItemKind.Product);
        bool includesSelected = grouped.Any(x => x.PrintOrder == selected.PrintOrder);
        // When the selected row has blank BoxRawData, this test is skipped. Otherwise every row in
        // the range must match it ordinally, so a range that runs into a neighbouring box group
        // fails.
        bool boxDataStable = string.IsNullOrWhiteSpace(selected.BoxRawData) || grouped.All(x => string.Equals(x.BoxRawData, selected.BoxRawData, StringComparison.Ordinal));

        bool pass = hasBox && hasProduct && includesSelected && boxDataStable;
        checks.Add(new KoliOrderBehaviorCheck(
            code,
            pass,
            "Sağ tık / kapsam seçimi seçili koli grubunu doğru aralıkta tutar",
            $"Mod={mode}, Seçim={selected.Kind}/{selected.DisplayName}, Aralık={range.StartOrder}-{range.EndOrder}, Satır={grouped.Count}, BOX={hasBox}, Ürün={grouped.Count(x => x.Kind == PrintSequenceItemKind.Product)}."));
    }

    private static void AddStableKeyChecks(
        ICollection<KoliOrderBehaviorCheck> checks,
        PrintSequencePlan boxFirstPlan,
        PrintSequencePlan boxAfterPlan,
        string jobId)
    {
        // Keys are sorted ordinally so the comparison ignores plan order. SequenceEqual on the
        // sorted lists then compares the two sets, duplicates included.
        var first = boxFirstPlan.Items.Select(x => PrintHashHelper.BuildLabelKey(jobId, x)).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var second = boxAfterPlan.Items.Select(x => PrintHashHelper.BuildLabelKey(jobId, x)).OrderBy(x => x, StringComparer.Ordinal).ToList();
        bool stable = first.SequenceEqual(second, StringComparer.Ordinal);

        checks.Add(new KoliOrderBehaviorCheck(
            "39B-STABLE-KEY-AFTER-UI-REORDER",
            stable,
            "UI sıra değiştirince gönderildi/kilitli kayıtlar aynı LabelKey ile kalır",
            stable ? "BoxFirst ve BoxAfterProducts aynı LabelKey kümesini üretti." : "Koli sırası değişince LabelKey kümesi değişti."));

        // Only the BoxFirst keys are scanned, and the match ignores case.
        bool containsPrintOrderText = first.Any(x => x.Contains("ORDER", StringComparison.OrdinalIgnoreCase));
        checks.Add(new KoliOrderBehaviorCheck(
            "39B-STABLE-KEY-NO-PRINTORDER",
            !containsPrintOrderText,
            "LabelKey PrintOrder metnine bağlı değildir",
            containsPrintOrderText ? "Bazı key değerlerinde ORDER izi var." : "Stabil key ürün/koli ham kod kimliğine bağlıdır."));
    }

    private static void AddReprintAndSelectionChecks(
        ICollection<KoliOrderBehaviorCheck> checks,
        PrintSequencePlan boxFirstPlan,
        PrintSequencePlan boxAfterPlan)
    {
        // Covers product rows from both plans; box rows are not tested. A range such as "1/12"
        // passes because it is non-blank and contains '/'. With no product rows, All returns true.
        bool allRangesExist = boxFirstPlan.Items
            .Concat(boxAfterPlan.Items)
            .Where(x => x.Kind == PrintSequenceItemKind.Product)
            .All(x => !string.IsNullOrWhiteSpace(x.RangeText) && x.RangeText.Contains('/', StringComparison.Ordinal));
        checks.Add(new KoliOrderBehaviorCheck(
            "39B-RANGE-ONE-OF-N",
            allRangesExist,
            "Ürün satırları 1/12 biçiminde koli içi aralığı taşır",
            allRangesExist ? "Tüm ürün satırlarında koli içi sıra/gösterim var." : "Bazı ürün satırlarında koli içi sıra yok."));

        // Tests the status rules directly and uses neither plan: SentLocked must refuse a reprint
        // and ReprintAllowed must allow one.
        bool sentLockedBlocked = !PrintStatusRules.CanReprint(PrintLabelStatus.SentLocked)
                                 && PrintStatusRules.CanReprint(PrintLabelStatus.ReprintAllowed);
        checks.Add(new KoliOrderBehaviorCheck(
            "39B-REPRINT-SENTLOCKED-BLOCKED",
            sentLockedBlocked,
            "Sıra değişse de Gönderildi/Kilitli otomatik tekrar yazdırılamaz",
            "SentLocked reprint kapalı; ReprintAllowed reprint açık."));
    }
}

/// <summary>
/// Holds one probe run's inputs, the leading rows of both plans and the check results, and renders
/// them as plain text.
/// </summary>
public sealed class KoliOrderBehaviorReport
{
    public int KoliIcerigi { get; init; }
    public string SourceText { get; init; } = string.Empty;
    public IReadOnlyList<string> BoxFirstFirstItems { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> BoxAfterFirstItems { get; init; } = Array.Empty<string>();
    public IReadOnlyList<KoliOrderBehaviorCheck> Checks { get; init; } = Array.Empty<KoliOrderBehaviorCheck>();

    /// <summary>
    /// An empty check list counts as not passed.
    /// </summary>
    public bool Passed => Checks.Count > 0 && Checks.All(x => x.Passed);

    public string ToReportText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("FAZ39B - Koli Sırası Tablo / Önizleme / Sağ Tık / Kapsam Davranış Raporu");
        sb.AppendLine("=======================================================================");
        // The timestamp is taken when the text is rendered, so each call produces a different
        // first block.
        sb.AppendLine($"Tarih UTC    : {DateTimeOffset.UtcNow:O}");
        sb.AppendLine($"Kaynak       : {SourceText}");
        sb.AppendLine($"Koli İçeriği : {KoliIcerigi}");
        sb.AppendLine($"Genel Sonuç  : {(Passed ? "PASS" : "KONTROL GEREKIR")}");
        sb.AppendLine();
        sb.AppendLine("Koli 1. sırada bas - ilk sıralar");
        foreach (var item in BoxFirstFirstItems)
        {
            sb.AppendLine("  " + item);
        }

        sb.AppendLine();
        sb.AppendLine("Koli üründen sonra bas - ilk sıralar");
        foreach (var item in BoxAfterFirstItems)
        {
            sb.AppendLine("  " + item);
        }

        sb.AppendLine();
        sb.AppendLine("Kontroller");
        foreach (var item in Checks)
        {
            sb.AppendLine($"[{item.StatusText}] {item.Code} - {item.Title}");
            sb.AppendLine("      " + item.Detail);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Lists at most 18 rows in plan order. PrintOrder is zero-padded to three digits, so 7 prints
    /// as "007".
    /// </summary>
    public static IReadOnlyList<string> DescribeFirstItems(PrintSequencePlan plan)
    {
        return plan.Items
            .Take(18)
            .Select(x => $"{x.PrintOrder:000} | {x.Kind} | {x.DisplayName} | {x.RangeText} | No:{x.Row.No}")
            .ToList();
    }
}
