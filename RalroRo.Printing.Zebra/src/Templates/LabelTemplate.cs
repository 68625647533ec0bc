/*
 * Describes a label layout in millimetres together with its elements, and checks it for
 * consistency. CollectValidationErrors gathers every template-level and per-element problem into
 * one list without stopping at the first. Validate turns a non-empty list into a single
 * TemplateValidationException. The element editing methods never change the current instance's
 * list: each copies it, applies the change and returns a new template through Clone, which keeps
 * every value not passed in. Element ids are matched case-insensitively throughout.
 */
using System.Collections.Generic;
using RalroRo.Printing.Zebra.Labels;

namespace RalroRo.Printing.Zebra.Templates;

public sealed class LabelTemplate
{
    /// <summary>
    /// Only these three resolutions pass validation. WithDpi and Clone accept any value, so a
    /// changed Dpi is checked only on the next validation.
    /// </summary>
    private static readonly int[] SupportedDpiValues = { 203, 300, 600 };

    public string TemplateName { get; init; } = string.Empty;

    public LabelType LabelType { get; init; }

    public decimal LabelWidthMm { get; init; }

    public decimal LabelHeightMm { get; init; }

    /// <summary>
    /// Defaults to 300 when the template data leaves it out.
    /// </summary>
    public int Dpi { get; init; } = 300;

    public decimal GlobalOffsetXMm { get; init; }

    public decimal GlobalOffsetYMm { get; init; }

    public decimal PhysicalPrintOffsetXMm { get; init; }

    public decimal PhysicalPrintOffsetYMm { get; init; }

    public decimal MediaLabelTopMm { get; init; }

    public decimal PrintMarginMm { get; init; }

    public bool AutoFitCodeModuleToElementArea { get; init; }

    public string Description { get; init; } = string.Empty;

    public List<LabelElement> Elements { get; init; } = new();

    public void Validate()
    {
        var errors = CollectValidationErrors();
        if (errors.Count > 0)
        {
            // All errors are joined by " | " after the template name, or after "<adsız>" when the
            // name is blank.
            throw new TemplateValidationException("Template geçersiz: " + TemplateNameOrUnknown + ". " + string.Join(" | ", errors));
        }
    }

    public IReadOnlyList<string> CollectValidationErrors()
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(TemplateName)) errors.Add("templateName boş olamaz.");
        // Enum.IsDefined rejects numeric values that name no member, such as an out-of-range
        // number read from data.
        if (!Enum.IsDefined(LabelType)) errors.Add($"labelType desteklenmiyor: {LabelType}.");
        if (LabelWidthMm <= 0m) errors.Add("labelWidthMm pozitif olmalıdır.");
        if (LabelHeightMm <= 0m) errors.Add("labelHeightMm pozitif olmalıdır.");
        if (!SupportedDpiValues.Contains(Dpi)) errors.Add($"dpi yalnızca 203, 300 veya 600 olabilir. Gelen değer: {Dpi}.");
        if (PrintMarginMm < 0m) errors.Add("printMarginMm negatif olamaz.");
        // Both bounds are inclusive, so -50 and 50 pass while 50.1 fails. The global offsets have
        // no limit in this method.
        if (Math.Abs(MediaLabelTopMm) > 50m) errors.Add("mediaLabelTopMm aşırı büyük olamaz (-50 / +50 mm).");
        if (Math.Abs(PhysicalPrintOffsetXMm) > 100m || Math.Abs(PhysicalPrintOffsetYMm) > 100m) errors.Add("physicalPrintOffsetXMm/YMm aşırı büyük olamaz (-100 / +100 mm).");
        if (Elements.Count == 0) errors.Add("elements en az bir eleman içermelidir.");

        // Blank ids are skipped here and reported per element instead. Ids that differ only in
        // case, such as Logo and logo, count as duplicates and are listed once under the first
        // spelling.
        var duplicateIds = Elements
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .ToArray();
        if (duplicateIds.Length > 0) errors.Add("Tekrarlı eleman id bulundu: " + string.Join(", ", duplicateIds) + ".");

        // Elements are checked in list order, so their messages follow the template-level ones.
        for (var i = 0; i < Elements.Count; i++)
        {
            CollectElementErrors(Elements[i], i, errors);
        }

        return errors;
    }

    public LabelElement GetElement(string elementId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(elementId);
        // First throws InvalidOperationException when no element matches, unlike ReplaceElement,
        // which throws TemplateValidationException.
        return Elements.First(x => string.Equals(x.Id, elementId, StringComparison.OrdinalIgnoreCase));
    }

    public LabelTemplate ReplaceElement(LabelElement replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        // The list is copied, but the element objects themselves are shared with the original
        // template.
        var list = Elements.ToList();
        var index = list.FindIndex(x => string.Equals(x.Id, replacement.Id, StringComparison.OrdinalIgnoreCase));
        if (index < 0) throw new TemplateValidationException("Template elemanı bulunamadı: " + replacement.Id);
        // Only the first match is replaced; a template that passes validation has no duplicate
        // ids.
        list[index] = replacement;
        return Clone(elements: list);
    }

    public LabelTemplate AddElement(LabelElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Rejects a case-insensitive id clash up front, so adding never creates a duplicate that
        // validation would later report.
        if (Elements.Any(x => string.Equals(x.Id, element.Id, StringComparison.OrdinalIgnoreCase)))
        {
            throw new TemplateValidationException("Aynı id ile ikinci eleman eklenemez: " + element.Id);
        }
        var list = Elements.ToList();
        list.Add(element);
        return Clone(elements: list);
    }

    public LabelTemplate RemoveElement(string elementId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(elementId);
        // Removes every case-insensitive match. An unknown id returns an unchanged copy rather
        // than throwing.
        var list = Elements.Where(x => !string.Equals(x.Id, elementId, StringComparison.OrdinalIgnoreCase)).ToList();
        return Clone(elements: list);
    }

    public LabelTemplate WithDpi(int dpi)
    {
        return Clone(dpi: dpi);
    }

    public LabelTemplate Clone(
        string? templateName = null,
        LabelType? labelType = null,
        decimal? labelWidthMm = null,
        decimal? labelHeightMm = null,
        int? dpi = null,
        decimal? globalOffsetXMm = null,
        decimal? globalOffsetYMm = null,
        decimal? physicalPrintOffsetXMm = null,
        decimal? physicalPrintOffsetYMm = null,
        decimal? mediaLabelTopMm = null,
        decimal? printMarginMm = null,
        bool? autoFitCodeModuleToElementArea = null,
        string? description = null,
        IReadOnlyList<LabelElement>? elements = null)
    {
        // A null argument keeps the current value, so no property can be cleared through this
        // method. Elements is always a new list, whether passed in or copied from this instance.
        return new LabelTemplate
        {
            TemplateName = templateName ?? TemplateName,
            LabelType = labelType ?? LabelType,
            LabelWidthMm = labelWidthMm ?? LabelWidthMm,
            LabelHeightMm = labelHeightMm ?? LabelHeightMm,
            Dpi = dpi ?? Dpi,
            GlobalOffsetXMm = globalOffsetXMm ?? GlobalOffsetXMm,
            GlobalOffsetYMm = globalOffsetYMm ?? GlobalOffsetYMm,
            PhysicalPrintOffsetXMm = physicalPrintOffsetXMm ?? PhysicalPrintOffsetXMm,
            PhysicalPrintOffsetYMm = physicalPrintOffsetYMm ?? PhysicalPrintOffsetYMm,
            MediaLabelTopMm = mediaLabelTopMm ?? MediaLabelTopMm,
            PrintMarginMm = printMarginMm ?? PrintMarginMm,
            AutoFitCodeModuleToElementArea = autoFitCodeModuleToElementArea ?? AutoFitCodeModuleToElementArea,
            Description = description ?? Description,
            Elements = elements?.ToList() ?? Elements.ToList()
        };
    }

    private string TemplateNameOrUnknown => string.IsNullOrWhiteSpace(TemplateName) ? "<adsız>" : TemplateName;

    private void CollectElementErrors(LabelElement element, int index, List<string> errors)
    {
        ArgumentNullException.ThrowIfNull(errors);
        // Messages use the id when one is present, and otherwise the position, for example
        // elements[2].
        var prefix = string.IsNullOrWhiteSpace(element.Id) ? $"elements[{index}]" : element.Id;

        if (string.IsNullOrWhiteSpace(element.Id)) errors.Add(prefix + ": id boş olamaz.");
        if (!Enum.IsDefined(element.Type)) errors.Add($"{prefix}: type desteklenmiyor: {element.Type}.");
        if (!Enum.IsDefined(element.Rotation)) errors.Add($"{prefix}: rotation desteklenmiyor: {element.Rotation}.");
        if (!Enum.IsDefined(element.HorizontalAlign)) errors.Add($"{prefix}: horizontalAlign desteklenmiyor: {element.HorizontalAlign}.");
        if (!Enum.IsDefined(element.VerticalAlign)) errors.Add($"{prefix}: verticalAlign desteklenmiyor: {element.VerticalAlign}.");

        // Line is left out of this size check; each of the listed types needs a positive width and
        // height.
        if (element.Type is LabelElementType.Text or LabelElementType.DataMatrix or LabelElementType.Barcode or LabelElementType.Rectangle or LabelElementType.QrCode or LabelElementType.Image)
        {
            if (element.WidthMm <= 0m || element.HeightMm <= 0m)
            {
                errors.Add(prefix + ": widthMm ve heightMm pozitif olmalıdır.");
            }
        }

        if (element.Type is LabelElementType.Text or LabelElementType.DataMatrix or LabelElementType.Barcode or LabelElementType.QrCode)
        {
            // The element counts as bound when Binding has a value or BindingKey is non-blank.
            // Either a binding or a non-blank literal satisfies the rule.
            var boundToData = element.Binding.HasValue || !string.IsNullOrWhiteSpace(element.BindingKey);
            var hasLiteral = !string.IsNullOrWhiteSpace(element.LiteralText);
            if (!boundToData && !hasLiteral)
            {
                errors.Add(prefix + ": binding veya literalText zorunludur.");
            }
        }

        if (element.Type == LabelElementType.Text)
        {
            if (string.IsNullOrWhiteSpace(element.FontFamily)) errors.Add(prefix + ": fontFamily boş olamaz.");
            if (element.FontSizePt <= 0m) errors.Add(prefix + ": fontSizePt pozitif olmalıdır.");
        }

        // The is-pattern binds before &&, so this reads as (DataMatrix or QrCode) together with a
        // module size of zero or less. QR codes are checked against DataMatrixModuleSizeDot as
        // well.
        if (element.Type is LabelElementType.DataMatrix or LabelElementType.QrCode && element.DataMatrixModuleSizeDot <= 0)
        {
            errors.Add(prefix + ": dataMatrixModuleSizeDot pozitif olmalıdır.");
        }

        if (element.Type == LabelElementType.DataMatrix && !Enum.IsDefined(element.DataMatrixMode))
        {
            errors.Add($"{prefix}: dataMatrixMode desteklenmiyor: {element.DataMatrixMode}.");
        }

        if (element.Type == LabelElementType.Barcode)
        {
            // BarcodeType.None is a defined value but is still rejected, so a barcode element must
            // name a type other than None.
            if (!Enum.IsDefined(element.BarcodeType) || element.BarcodeType == BarcodeType.None) errors.Add($"{prefix}: barcodeType desteklenmiyor: {element.BarcodeType}.");
            if (element.BarcodeModuleWidthDot <= 0) errors.Add(prefix + ": barcodeModuleWidthDot pozitif olmalıdır.");
        }

        // The same precedence applies here: the thickness check covers rectangles and lines only.
        if (element.Type is LabelElementType.Rectangle or LabelElementType.Line && element.LineThicknessMm <= 0m)
        {
            errors.Add(prefix + ": lineThicknessMm pozitif olmalıdır.");
        }
    }
}

/// <summary>
/// Derives from InvalidOperationException, so callers catching that type also catch validation and
/// element-editing failures.
/// </summary>
public sealed class TemplateValidationException : InvalidOperationException
{
    public TemplateValidationException(string message)
        : base(message)
    {
    }

    public TemplateValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
