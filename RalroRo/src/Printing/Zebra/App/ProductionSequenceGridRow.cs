using RalroRo.Printing.Zebra.Printing;

namespace RalroRo.Printing.Zebra.App;

/// <summary>
/// One row of the production sequence grid. The grid binds to the Turkish-named display columns;
/// LabelKey, RawHash and Status tie the row back to its print state.
/// </summary>
public sealed class ProductionSequenceGridRow
{
    public int Sira { get; set; }
    public string Tip { get; set; } = string.Empty;
    public string Etiket { get; set; } = string.Empty;
    public string Aralik { get; set; } = string.Empty;
    public string KaynakNo { get; set; } = string.Empty;
    public string Kod { get; set; } = string.Empty;
    public string Yazici { get; set; } = string.Empty;
    public string Durum { get; set; } = PrintStatusRules.ToDisplayText(PrintLabelStatus.Ready);
    public string YazdirildiMi { get; set; } = PrintStatusRules.ToPrintedText(PrintLabelStatus.Ready, 0);
    public int TekrarSayisi { get; set; }
    public string SonHata { get; set; } = string.Empty;
    public string LabelKey { get; set; } = string.Empty;
    public string RawHash { get; set; } = string.Empty;
    public PrintLabelStatus Status { get; private set; } = PrintLabelStatus.Ready;

    /// <summary>
    /// Copies a print state into the row; the display texts come from PrintStatusRules so the grid
    /// says the same as the rest of the program. The grid is not notified: callers refresh it.
    /// </summary>
    public void ApplyStatus(PrintLabelStatus status, int reprintCount, string? lastError)
    {
        Status = status;
        Durum = PrintStatusRules.ToDisplayText(status);
        YazdirildiMi = PrintStatusRules.ToPrintedText(status, reprintCount);
        TekrarSayisi = reprintCount;
        SonHata = lastError ?? string.Empty;
    }
}
