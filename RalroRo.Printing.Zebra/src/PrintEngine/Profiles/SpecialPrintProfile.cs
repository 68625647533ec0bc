/*
 * Holds mutable settings for saved print profiles. A profile covers source files, product and box
 * templates, printer options, preview options and an output workspace of data pool items,
 * mappings, counters and symbols. Defaults come from property initializers. Each Validate repairs
 * nulls and clamps ranges in place rather than rejecting them, and the profile cascades the check
 * into its workspace, each pool item and any templates. Pool items become
 * DynamicOutputColumnMapping objects through ToMapping.
 */
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.PrintEngine.Profiles;

public sealed class SpecialPrintProfile
{
    /// <summary>
    /// A fresh id is generated at construction as a 32-character hex GUID without hyphens.
    /// </summary>
    public string ProfileId { get; set; } = Guid.NewGuid().ToString("N");
    public string ProfileName { get; set; } = "Yeni Profil";
    public DateTimeOffset SavedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string SavedBy { get; set; } = string.Empty;

    public ExcelSourceMode SourceMode { get; set; } = ExcelSourceMode.SameFile;
    public string ProductSourcePath { get; set; } = string.Empty;
    public string BoxSourcePath { get; set; } = string.Empty;

    public LabelTemplate? ProductTemplate { get; set; }
    public LabelTemplate? BoxTemplate { get; set; }

    /// <summary>
    /// The defaults here are checked only in Validate, which clamps speed to 1–14 and darkness to
    /// 0–30.
    /// </summary>
    public int PrintSpeedIps { get; set; } = 4;
    public int Darkness { get; set; } = 18;
    public string PrintDirection { get; set; } = "N";
    public bool GridVisible { get; set; } = true;
    /// <summary>
    /// Validate clamps the zoom to 50–400 percent.
    /// </summary>
    public int ZoomPercent { get; set; } = 220;

    public int DefaultPreviewRowIndex { get; set; }
    public bool UseFirstRowMarkersManually { get; set; }
    public List<DynamicOutputColumnMapping> OutputMappings { get; set; } = [];
    public OutputWorkspaceState OutputWorkspace { get; set; } = new();

    public string LastOutputPage { get; set; } = "Tanıt";
    /// <summary>
    /// This value is 1-based, and Validate keeps it at least 1.
    /// </summary>
    public int DataStartRowNumber { get; set; } = 1;
    public List<string> FavoriteSpecialCharacters { get; set; } = [];

    public void Validate()
    {
        // A blank id is silently replaced, but a blank name throws.
        if (string.IsNullOrWhiteSpace(ProfileId)) ProfileId = Guid.NewGuid().ToString("N");
        if (string.IsNullOrWhiteSpace(ProfileName)) throw new InvalidOperationException("Profil adı boş olamaz.");

        // For example, a speed of 20 becomes 14 and a darkness of -5 becomes 0.
        PrintSpeedIps = Math.Clamp(PrintSpeedIps, 1, 14);
        Darkness = Math.Clamp(Darkness, 0, 30);
        ZoomPercent = Math.Clamp(ZoomPercent, 50, 400);
        DefaultPreviewRowIndex = Math.Max(0, DefaultPreviewRowIndex);
        DataStartRowNumber = Math.Max(1, DataStartRowNumber);
        LastOutputPage = string.IsNullOrWhiteSpace(LastOutputPage) ? "Tanıt" : LastOutputPage.Trim();
        OutputMappings ??= [];
        OutputWorkspace ??= new OutputWorkspaceState();
        // The workspace is validated before the sync below, so its own row number is already at
        // least 1.
        OutputWorkspace.Validate();
        // The profile value wins unless it is still the default 1. With profile 1 and workspace 5
        // the result is 5, but with profile 3 and workspace 5 it stays 3.
        if (DataStartRowNumber <= 1 && OutputWorkspace.DataStartRowNumber > 1) DataStartRowNumber = OutputWorkspace.DataStartRowNumber;
        DataStartRowNumber = Math.Max(1, DataStartRowNumber);
        // The workspace copy is then overwritten so both row numbers agree.
        OutputWorkspace.DataStartRowNumber = DataStartRowNumber;
        FavoriteSpecialCharacters ??= [];
        // An input such as " n " becomes "N", and a blank value falls back to "N".
        PrintDirection = string.IsNullOrWhiteSpace(PrintDirection) ? "N" : PrintDirection.Trim().ToUpperInvariant();

        // Templates are checked only when present. If one throws, the repairs above have already
        // been applied.
        if (ProductTemplate is not null) ProductTemplate.Validate();
        if (BoxTemplate is not null) BoxTemplate.Validate();
    }
}

public sealed class OutputWorkspaceState
{
    public List<OutputDataPoolItem> PoolItems { get; set; } = [];
    public List<DynamicOutputColumnMapping> Mappings { get; set; } = [];
    public List<CounterDefinition> Counters { get; set; } = [];
    public List<SymbolDefinition> Symbols { get; set; } = [];
    public int DataStartRowNumber { get; set; } = 1;
    public DateTimeOffset SavedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public void Validate()
    {
        PoolItems ??= [];
        Mappings ??= [];
        Counters ??= [];
        Symbols ??= [];
        DataStartRowNumber = Math.Max(1, DataStartRowNumber);
        // Only pool items get full validation, while mappings, counters and symbols are only
        // replaced when null.
        foreach (OutputDataPoolItem item in PoolItems) item.Validate();
    }
}

public sealed class OutputDataPoolItem
{
    public string PoolItemId { get; set; } = Guid.NewGuid().ToString("N");
    public OutputDataPoolItemKind Kind { get; set; } = OutputDataPoolItemKind.ExcelColumn;
    public string SourceRole { get; set; } = string.Empty;
    /// <summary>
    /// The column index defaults to -1.
    /// </summary>
    public int ColumnIndex { get; set; } = -1;
    public string ColumnLetter { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string SampleValue { get; set; } = string.Empty;
    public string RawValue { get; set; } = string.Empty;
    public OutputFieldKind OutputKind { get; set; } = OutputFieldKind.Text;
    public BarcodeType BarcodeType { get; set; } = BarcodeType.Code128;
    public bool Visible { get; set; } = true;
    public bool IncludeInCode { get; set; } = true;
    public bool PoolHidden { get; set; }
    public ExcelColumnTarget Target { get; set; } = ExcelColumnTarget.None;
    public string TemplateElementId { get; set; } = string.Empty;
    public string ManualText { get; set; } = string.Empty;
    public CounterKind? CounterKind { get; set; }
    public int CounterStartValue { get; set; } = 1;
    public int CounterStep { get; set; } = 1;
    public string CounterFormat { get; set; } = "0";
    public string SymbolKey { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public int SortOrder { get; set; }

    /// <summary>
    /// The fallbacks work as follows. FieldName uses DisplayName, or ColumnLetter when it is blank.
    /// SourceKind is "Excel" for ExcelColumn items and the enum name otherwise. StaticValue prefers
    /// ManualText and uses RawValue when ManualText is empty.
    /// </summary>
    public DynamicOutputColumnMapping ToMapping()
    {
        return new DynamicOutputColumnMapping
        {
            PoolItemId = PoolItemId,
            PoolItemKind = Kind,
            ColumnIndex = ColumnIndex,
            ColumnLetter = ColumnLetter,
            Target = Target,
            FieldName = string.IsNullOrWhiteSpace(DisplayName) ? ColumnLetter : DisplayName,
            OutputKind = OutputKind,
            BarcodeType = BarcodeType,
            Visible = Visible,
            IncludeInCode = IncludeInCode,
            PoolHidden = PoolHidden,
            TemplateElementId = TemplateElementId,
            SourceRole = SourceRole,
            SampleValue = SampleValue,
            ManualText = ManualText,
            SourceKind = Kind == OutputDataPoolItemKind.ExcelColumn ? "Excel" : Kind.ToString(),
            StaticValue = string.IsNullOrEmpty(ManualText) ? RawValue : ManualText,
            CounterKind = CounterKind,
            CounterStartValue = CounterStartValue,
            CounterStep = CounterStep,
            CounterFormat = CounterFormat,
            SymbolKey = SymbolKey,
            ImagePath = ImagePath,
            SortOrder = SortOrder
        };
    }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(PoolItemId)) PoolItemId = Guid.NewGuid().ToString("N");
        SourceRole ??= string.Empty;
        ColumnLetter = (ColumnLetter ?? string.Empty).Trim().ToUpperInvariant();
        // The display name falls back from DisplayName to the cleaned column letter to the kind
        // name. For example, a blank name with letter " b " becomes "B".
        DisplayName = string.IsNullOrWhiteSpace(DisplayName) ? string.IsNullOrWhiteSpace(ColumnLetter) ? Kind.ToString() : ColumnLetter : DisplayName;
        SampleValue ??= string.Empty;
        RawValue ??= string.Empty;
        ManualText ??= string.Empty;
        CounterFormat = string.IsNullOrWhiteSpace(CounterFormat) ? "0" : CounterFormat;
        // A step of zero becomes 1, while a negative step is kept.
        CounterStep = CounterStep == 0 ? 1 : CounterStep;
        SymbolKey ??= string.Empty;
        ImagePath ??= string.Empty;
        TemplateElementId ??= string.Empty;
        // Hidden pool items lose any column target.
        if (PoolHidden) Target = ExcelColumnTarget.None;
    }
}
