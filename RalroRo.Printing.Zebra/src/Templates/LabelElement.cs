/*
 * Models one template element as an immutable object: every property is init-only, and each edit
 * method returns a new instance built by Clone instead of changing the current one. Clone copies
 * all properties and overrides only those whose argument is non-null. MoveTo, Resize and the two
 * binding setters are thin wrappers that pass Clone just the values they change.
 */
using RalroRo.Printing.Zebra.Labels;

namespace RalroRo.Printing.Zebra.Templates;

/// <summary>
/// Şablon üzerindeki tek bir öğenin (metin, barcode, DataMatrix, çizgi, görsel) model temsili.
/// </summary>
public sealed class LabelElement
{
    /// <summary>
    /// Each new element gets a GUID written as 32 hex digits without hyphens; Clone keeps this Id
    /// unless one is passed, so every copy made by the edit methods shares its source's Id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public LabelElementType Type { get; init; }

    /// <summary>
    /// WithBinding and WithBindingKey each clear the other source: setting a Binding resets
    /// BindingKey to an empty string, and setting a key sets Binding to null.
    /// </summary>
    public LabelDataField? Binding { get; init; }
    public string? BindingKey { get; init; }
    public string? LiteralText { get; init; }

    public string? Prefix { get; init; }
    public string? Suffix { get; init; }

    public decimal XMm { get; init; }
    public decimal YMm { get; init; }
    public decimal WidthMm { get; init; }
    public decimal HeightMm { get; init; }
    public LabelRotation Rotation { get; init; }

    public string FontFamily { get; init; } = "Arial";
    public decimal FontSizePt { get; init; } = 10M;
    public bool Bold { get; init; }
    public LabelHorizontalAlignment HorizontalAlign { get; init; } = LabelHorizontalAlignment.Left;
    public LabelVerticalAlignment VerticalAlign { get; init; } = LabelVerticalAlignment.Top;

    public bool Visible { get; init; } = true;

    public BarcodeType BarcodeType { get; init; } = BarcodeType.Code128;
    public bool ShowHumanReadable { get; init; } = true;
    public int BarcodeModuleWidthDot { get; init; } = 2;

    public int DataMatrixModuleSizeDot { get; init; } = 6;
    public DataMatrixEncodingMode DataMatrixMode { get; init; }

    public decimal LineThicknessMm { get; init; } = 0.25M;
    public string? ImagePath { get; init; }

    public int ZIndex { get; init; }

    public LabelElement MoveTo(decimal xMm, decimal yMm) =>
        Clone(
            xMm: xMm,
            yMm: yMm
        );

    public LabelElement Resize(decimal widthMm, decimal heightMm) =>
        Clone(
            widthMm: widthMm,
            heightMm: heightMm
        );

    /// <summary>
    /// The key is set to an empty string rather than null because Clone treats a null key as "keep
    /// the current one". replaceBinding lets a null binding actually clear Binding.
    /// </summary>
    public LabelElement WithBinding(LabelDataField? binding) =>
        Clone(binding: binding, replaceBinding: true, bindingKey: string.Empty);

    /// <summary>
    /// Binding is always cleared here, but a null bindingKey leaves the existing key in place,
    /// since Clone falls back to it.
    /// </summary>
    public LabelElement WithBindingKey(string? bindingKey) =>
        Clone(
            binding: null,
            replaceBinding: true,
            bindingKey: bindingKey
        );

    /// <summary>
    /// A null argument means "keep the current value", so no nullable property except Binding can
    /// be reset to null through Clone. For example, Clone(xMm: 5) copies every field and changes
    /// only XMm to 5. With replaceBinding true, the given binding is used as is, even when it is
    /// null; with false, only a non-null binding replaces the old one.
    /// </summary>
    public LabelElement Clone(
        string? id = null,
        LabelElementType? type = null,
        LabelDataField? binding = null,
        bool replaceBinding = false,
        string? bindingKey = null,
        string? literalText = null,
        string? prefix = null,
        string? suffix = null,
        decimal? xMm = null,
        decimal? yMm = null,
        decimal? widthMm = null,
        decimal? heightMm = null,
        LabelRotation? rotation = null,
        string? fontFamily = null,
        decimal? fontSizePt = null,
        bool? bold = null,
        LabelHorizontalAlignment? horizontalAlign = null,
        LabelVerticalAlignment? verticalAlign = null,
        bool? visible = null,
        BarcodeType? barcodeType = null,
        bool? showHumanReadable = null,
        int? barcodeModuleWidthDot = null,
        int? dataMatrixModuleSizeDot = null,
        DataMatrixEncodingMode? dataMatrixMode = null,
        decimal? lineThicknessMm = null,
        string? imagePath = null,
        int? zIndex = null) =>
        new()
        {
            Id = id ?? Id,
            Type = type ?? Type,
            Binding = replaceBinding ? binding : binding ?? Binding,
            BindingKey = bindingKey ?? BindingKey,
            LiteralText = literalText ?? LiteralText,
            Prefix = prefix ?? Prefix,
            Suffix = suffix ?? Suffix,
            XMm = xMm ?? XMm,
            YMm = yMm ?? YMm,
            WidthMm = widthMm ?? WidthMm,
            HeightMm = heightMm ?? HeightMm,
            Rotation = rotation ?? Rotation,
            FontFamily = fontFamily ?? FontFamily,
            FontSizePt = fontSizePt ?? FontSizePt,
            Bold = bold ?? Bold,
            HorizontalAlign = horizontalAlign ?? HorizontalAlign,
            VerticalAlign = verticalAlign ?? VerticalAlign,
            Visible = visible ?? Visible,
            BarcodeType = barcodeType ?? BarcodeType,
            ShowHumanReadable = showHumanReadable ?? ShowHumanReadable,
            BarcodeModuleWidthDot = barcodeModuleWidthDot ?? BarcodeModuleWidthDot,
            DataMatrixModuleSizeDot = dataMatrixModuleSizeDot ?? DataMatrixModuleSizeDot,
            DataMatrixMode = dataMatrixMode ?? DataMatrixMode,
            LineThicknessMm = lineThicknessMm ?? LineThicknessMm,
            ImagePath = imagePath ?? ImagePath,
            ZIndex = zIndex ?? ZIndex
        };
}
