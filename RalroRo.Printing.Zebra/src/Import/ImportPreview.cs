using RalroRo.Printing.Zebra.Printing;

namespace RalroRo.Printing.Zebra.Import;

/// <summary>Preview haritasındaki bir sheet adayı; workbook.xml rId ile worksheet yoluna bağlanır.</summary>
public sealed record ImportSheetInfo(string Name, string RelationshipId, string? WorksheetPath);

/// <summary>
/// Import options record. ColumnMap may stay null, in which case EffectiveColumnMap falls back to
/// CsvXlsxColumnMap.Default. SourceMode is always copied onto the map, so it overrides whatever
/// SourceMode the given map carried.
/// </summary>
public sealed record ImportWizardOptions(
    int KoliIcerigi = 12,
    KoliPrintOrderMode KoliPrintOrderMode = KoliPrintOrderMode.BoxFirst,
    int KoliKopyaAdedi = 1,
    string? WorkingDirectory = null,
    CsvXlsxColumnMap? ColumnMap = null,
    PrintEngine.Profiles.ExcelSourceMode SourceMode = PrintEngine.Profiles.ExcelSourceMode.SameFile,
    string? BoxFilePath = null)
{
    /// <summary>Kaynak modu uygulanmış sütun haritası.</summary>
    public CsvXlsxColumnMap EffectiveColumnMap =>
        (ColumnMap ?? CsvXlsxColumnMap.Default) with { SourceMode = SourceMode };
}
