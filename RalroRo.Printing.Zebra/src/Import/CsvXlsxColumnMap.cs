/*
 * Holds the column positions and options for reading label rows from a CSV or spreadsheet source,
 * plus an optional list of dynamic output mappings. ForProductOnly and ForBoxOnly derive copies of
 * a shared map. Each copy keeps only the dynamic mappings for one side, retargets them, and sets
 * that side's source mode and fallback flags. Validate is a separate call, so a map can hold
 * invalid values until it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalroRo.Printing.Zebra.Import;

public sealed record CsvXlsxColumnMap(
    int NoColumn = 0,
    int ProductRawDataColumn = 1,
    int BoxRawDataColumn = 4,
    int ExpireDateColumn = 6,
    int ProductionDateColumn = 7,
    int ProductCodeColumn = 8,
    int StatusColumn = 5,
    bool HasHeader = false,
    string? WorksheetName = null,
    bool UseProductRawDataWhenBoxColumnEmpty = true,
    bool TreatRowsWithBoxColumnAsBoxWhenProductFieldsEmpty = true,
    int ProductRawDataWithoutCryptoColumn = 2,
    int CryptoBodyColumn = 3,
    IReadOnlyList<global::RalroRo.Printing.Zebra.PrintEngine.Profiles.DynamicOutputColumnMapping>? DynamicMappings = null,
    bool UseFirstRowTargetMarkers = false,
    int ProductBoxMarkerRowNumber = 1,
    global::RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode SourceMode = global::RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.SameFile,
    int DataStartRowNumber = 1)
{
    /// <summary>
    /// Each access builds a fresh instance with every parameter default.
    /// </summary>
    public static CsvXlsxColumnMap Default => new();

    /// <summary>
    /// Treats a null list as empty, so callers can enumerate without checking for null.
    /// </summary>
    public IReadOnlyList<global::RalroRo.Printing.Zebra.PrintEngine.Profiles.DynamicOutputColumnMapping> EffectiveDynamicMappings =>
        DynamicMappings ?? Array.Empty<global::RalroRo.Printing.Zebra.PrintEngine.Profiles.DynamicOutputColumnMapping>();

    /// <summary>
    /// A list whose entries all have target None counts as having no mappings.
    /// </summary>
    public bool HasDynamicMappings => EffectiveDynamicMappings.Any(x => x.Target != global::RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelColumnTarget.None);

    public CsvXlsxColumnMap ForProductOnly()
    {
        // Keeps the entries that apply to the product, then copies each with Target forced to
        // Product and SourceRole set to "Product". The shared entries stay unchanged. ToArray
        // materialises the result, so the new record does not hold a lazy query.
        var mappings = EffectiveDynamicMappings
            .Where(x => x.AppliesToProduct)
            .Select(x => CopyForTarget(x,
                global::RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelColumnTarget.Product,
                "Product"))
            .ToArray();

        // The with-copy keeps every column index, header, worksheet and row setting. It turns both
        // box fallback flags off, while ForBoxOnly turns them on.
        return this with
        {
            DynamicMappings = mappings,
            SourceMode = global::RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.ProductOnly,
            TreatRowsWithBoxColumnAsBoxWhenProductFieldsEmpty = false,
            UseProductRawDataWhenBoxColumnEmpty = false
        };
    }

    public CsvXlsxColumnMap ForBoxOnly()
    {
        // Mirrors ForProductOnly, keeping box entries retargeted to Box with SourceRole "Box".
        var mappings = EffectiveDynamicMappings
            .Where(x => x.AppliesToBox)
            .Select(x => CopyForTarget(x,
                global::RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelColumnTarget.Box,
                "Box"))
            .ToArray();

        return this with
        {
            DynamicMappings = mappings,
            SourceMode = global::RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.BoxOnly,
            TreatRowsWithBoxColumnAsBoxWhenProductFieldsEmpty = true,
            UseProductRawDataWhenBoxColumnEmpty = true
        };
    }

    /// <summary>
    /// Throws on the first failing check, so the order of the checks decides which error is
    /// reported. Only lower bounds are checked, never an upper bound against the real sheet width.
    /// </summary>
    public void Validate()
    {
        ValidateColumn(nameof(NoColumn), NoColumn);
        ValidateColumn(nameof(ProductRawDataColumn), ProductRawDataColumn);
        ValidateColumn(nameof(BoxRawDataColumn), BoxRawDataColumn);
        ValidateColumn(nameof(ExpireDateColumn), ExpireDateColumn);
        ValidateColumn(nameof(ProductionDateColumn), ProductionDateColumn);
        ValidateColumn(nameof(ProductCodeColumn), ProductCodeColumn);
        ValidateColumn(nameof(StatusColumn), StatusColumn);
        ValidateColumn(nameof(ProductRawDataWithoutCryptoColumn), ProductRawDataWithoutCryptoColumn);
        ValidateColumn(nameof(CryptoBodyColumn), CryptoBodyColumn);
        // Row numbers must be 1 or more, whereas column indices accept 0.
        if (DataStartRowNumber <= 0)
            throw new ArgumentOutOfRangeException(nameof(DataStartRowNumber), DataStartRowNumber, "Başlangıç satırı 1 veya daha büyük olmalıdır.");

        if (ProductBoxMarkerRowNumber <= 0)
            throw new ArgumentOutOfRangeException(nameof(ProductBoxMarkerRowNumber), ProductBoxMarkerRowNumber, "İşaret satırı 1 veya daha büyük olmalıdır.");

        foreach (var mapping in EffectiveDynamicMappings)
        {
            // The column index is checked only for mappings read from the sheet. Other source
            // kinds may carry any index.
            if (mapping.IsExcelSource)
                ValidateColumn(nameof(mapping.ColumnIndex), mapping.ColumnIndex);

            // Mappings with target None skip the field-name check, so unassigned entries can leave
            // it blank.
            if (mapping.Target != global::RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelColumnTarget.None
                && string.IsNullOrWhiteSpace(mapping.EffectiveFieldName))
            {
                throw new ArgumentException("Dinamik kolon eşleştirmesinde alan adı boş olamaz.", nameof(DynamicMappings));
            }
        }
    }

    /// <summary>
    /// Builds a new mapping that copies each listed property and replaces only Target and
    /// SourceRole. A property added to the mapping type but not listed here is lost in product-only
    /// and box-only maps.
    /// </summary>
    private static global::RalroRo.Printing.Zebra.PrintEngine.Profiles.DynamicOutputColumnMapping CopyForTarget(
        global::RalroRo.Printing.Zebra.PrintEngine.Profiles.DynamicOutputColumnMapping source,
        global::RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelColumnTarget target,
        string sourceRole)
    {
        return new global::RalroRo.Printing.Zebra.PrintEngine.Profiles.DynamicOutputColumnMapping
        {
            PoolItemId = source.PoolItemId,
            PoolItemKind = source.PoolItemKind,
            ColumnIndex = source.ColumnIndex,
            ColumnLetter = source.ColumnLetter,
            Target = target,
            FieldName = source.FieldName,
            OutputKind = source.OutputKind,
            BarcodeType = source.BarcodeType,
            Visible = source.Visible,
            IncludeInCode = source.IncludeInCode,
            PoolHidden = source.PoolHidden,
            TemplateElementId = source.TemplateElementId,
            SourceRole = sourceRole,
            SourceKind = source.SourceKind,
            StaticValue = source.StaticValue,
            SampleValue = source.SampleValue,
            ManualText = source.ManualText,
            CounterKind = source.CounterKind,
            CounterStartValue = source.CounterStartValue,
            CounterStep = source.CounterStep,
            CounterFormat = source.CounterFormat,
            SymbolKey = source.SymbolKey,
            ImagePath = source.ImagePath,
            SortOrder = source.SortOrder
        };
    }

    /// <summary>
    /// Rejects only negative values, so 0 passes; for example, -1 throws with the given member
    /// name.
    /// </summary>
    private static void ValidateColumn(string name, int index)
    {
        if (index < 0)
            throw new ArgumentOutOfRangeException(name, index, "Kolon indeksi negatif olamaz.");
    }
}
