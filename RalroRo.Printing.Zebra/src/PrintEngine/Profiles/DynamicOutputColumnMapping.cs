/*
 * Maps one output data pool item to a label field. Derived properties decide whether the value is
 * read from an Excel column, which label kinds it feeds, and what field name and fixed text it
 * resolves to.
 */
namespace RalroRo.Printing.Zebra.PrintEngine.Profiles;

using RalroRo.Printing.Zebra.Templates;

public sealed class DynamicOutputColumnMapping
{
    public string PoolItemId { get; set; } = string.Empty;
    public OutputDataPoolItemKind PoolItemKind { get; set; } = OutputDataPoolItemKind.ExcelColumn;
    public int ColumnIndex { get; set; }
    public string ColumnLetter { get; set; } = string.Empty;
    public string FieldName { get; set; } = string.Empty;
    public ExcelColumnTarget Target { get; set; } = default;
    public OutputFieldKind OutputKind { get; set; } = OutputFieldKind.Text;
    public BarcodeType BarcodeType { get; set; } = BarcodeType.Code128;
    public bool Visible { get; set; } = true;
    public bool IncludeInCode { get; set; }
    public bool PoolHidden { get; set; }
    public string TemplateElementId { get; set; } = string.Empty;
    public string SourceRole { get; set; } = string.Empty;
    public string SampleValue { get; set; } = string.Empty;
    public string ManualText { get; set; } = string.Empty;
    public string SymbolKey { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public CounterKind? CounterKind { get; set; }
    public int CounterStartValue { get; set; } = 1;
    public int CounterStep { get; set; } = 1;
    public string CounterFormat { get; set; } = "0";
    public int SortOrder { get; set; }

    public string SourceKind { get; set; } = "Excel";
    public string StaticValue { get; set; } = string.Empty;

    /// <summary>
    /// Both conditions must hold: the pool kind must be ExcelColumn, and SourceKind must be "Excel"
    /// or the enum name "ExcelColumn", compared case-insensitively. An ExcelColumn item whose
    /// SourceKind is anything else is not treated as Excel.
    /// </summary>
    public bool IsExcelSource =>
        PoolItemKind == OutputDataPoolItemKind.ExcelColumn
        && (string.Equals(SourceKind, "Excel", StringComparison.OrdinalIgnoreCase)
            || string.Equals(SourceKind, OutputDataPoolItemKind.ExcelColumn.ToString(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The `is ... or ...` pattern binds tighter than &amp;&amp;, so this reads as not hidden and
    /// Target is Product or ProductAndBox. A hidden item applies to neither label kind.
    /// </summary>
    public bool AppliesToProduct => !PoolHidden && Target is ExcelColumnTarget.Product or ExcelColumnTarget.ProductAndBox;

    public bool AppliesToBox => !PoolHidden && Target is ExcelColumnTarget.Box or ExcelColumnTarget.ProductAndBox;

    /// <summary>
    /// The name is chosen in this order: trimmed FieldName, then upper-cased ColumnLetter, then a
    /// one-based index. ColumnIndex 2 with both names blank gives "COL_3".
    /// </summary>
    public string EffectiveFieldName =>
        !string.IsNullOrWhiteSpace(FieldName)
            ? FieldName.Trim()
            : !string.IsNullOrWhiteSpace(ColumnLetter)
                ? ColumnLetter.Trim().ToUpperInvariant()
                : $"COL_{ColumnIndex + 1}";

    /// <summary>
    /// ManualText wins whenever it is non-empty, even if it is only whitespace. Otherwise
    /// StaticValue is used, with null becoming an empty string.
    /// </summary>
    public string EffectiveStaticValue => string.IsNullOrEmpty(ManualText) ? StaticValue ?? string.Empty : ManualText;
}
