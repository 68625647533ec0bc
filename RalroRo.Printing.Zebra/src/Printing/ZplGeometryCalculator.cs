/*
 * Computes label geometry in millimetres and printer dots: the print origin, an element's preview
 * box, and the module size and printed size of DataMatrix symbols. Symbol size starts from
 * EstimateDataMatrixSymbolModules, which normalizes the payload and asks DataMatrixCapacity for a
 * square module count. When the template enables auto-fit, FitModuleDots shrinks the requested
 * module size so that count fits the available dots. GetPreviewBoundsMm and
 * GetDataMatrixPrintedSizeMm share the same estimate, so the preview square matches the printed
 * one.
 */
using RalroRo.Printing.Zebra.Encoding;
using RalroRo.Printing.Zebra.Templates;
using RalroRo.Printing.Zebra.Units;
using RalroRo.RusCodes;

namespace RalroRo.Printing.Zebra.Printing;

public static class ZplGeometryCalculator
{
    public static decimal EffectivePrintOriginXMm(LabelTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        // The sum is global offset plus print margin plus physical offset, so 1 + 2 + 0.5 gives an
        // origin of 3.5 mm.
        return template.GlobalOffsetXMm + template.PrintMarginMm + template.PhysicalPrintOffsetXMm;
    }

    public static decimal EffectivePrintOriginYMm(LabelTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        return template.GlobalOffsetYMm + template.PrintMarginMm + template.PhysicalPrintOffsetYMm;
    }

    public static ElementBoundsMm GetPreviewBoundsMm(LabelTemplate template, LabelElement element, string? value)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(element);

        // Preview position adds only the print margin. The global and physical offsets used by
        // EffectivePrintOriginXMm/YMm are not applied here.
        var x = template.PrintMarginMm + element.XMm;
        var y = template.PrintMarginMm + element.YMm;
        // Sizes are clamped to at least 0.1 mm, so a zero or negative size still yields a
        // non-empty box.
        var width = Math.Max(0.1M, element.WidthMm);
        var height = Math.Max(0.1M, element.HeightMm);

        if (element.Type is LabelElementType.DataMatrix or LabelElementType.QrCode && !string.IsNullOrEmpty(value))
        {
            // DataMatrix and QR bounds are always square and sized from the estimated DataMatrix
            // module count, whatever the element's width and height say. An empty value (a row
            // without the bound field) keeps the element's own box, where the preview warns.
            height = width = GetDataMatrixPrintedSizeMm(template, element, value ?? string.Empty);
        }

        return new ElementBoundsMm(x, y, width, height);
    }

    public static int ResolveDataMatrixModuleSizeDots(LabelTemplate template, LabelElement element, string value, int availableSizeDots)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(element);

        var modules = EstimateDataMatrixSymbolModules(value, ResolveDataMatrixMode(element));
        var requested = Math.Max(1, element.DataMatrixModuleSizeDot);
        // With auto-fit off, the requested module size is returned unchanged, even if the symbol
        // would overflow the available area.
        if (!template.AutoFitCodeModuleToElementArea)
        {
            return requested;
        }
        return FitModuleDots(requested, Math.Max(1, availableSizeDots), modules);
    }

    public static decimal GetDataMatrixPrintedSizeMm(LabelTemplate template, LabelElement element, string value)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(element);

        var modules = EstimateDataMatrixSymbolModules(value, ResolveDataMatrixMode(element));
        var requestedModuleDots = Math.Max(1, element.DataMatrixModuleSizeDot);
        // Available space is taken from the shorter side of the element, converted to dots at the
        // template's Dpi.
        var availableDots = Math.Max(1, MmDotConverter.MmToDots(Math.Min(element.WidthMm, element.HeightMm), template.Dpi));
        var moduleDots = template.AutoFitCodeModuleToElementArea ? FitModuleDots(requestedModuleDots, availableDots, modules) : requestedModuleDots;
        // The printed side is modules times dots per module; 24 modules at 4 dots gives 96 dots,
        // which are then converted back to mm.
        return MmDotConverter.DotsToMm(Math.Max(1, modules * moduleDots), template.Dpi);
    }

    /// <summary>
    /// The result is the smaller of the requested size and the area-limited size, never below 1.
    /// For requested 5, available 100 and required 26, integer division gives 3, so 3 is returned.
    /// When required exceeds available, the result is 1 and the symbol is larger than the area.
    /// </summary>
    public static int FitModuleDots(int requestedModuleDots, int availableDots, int requiredModules)
    {
        var requested = Math.Max(1, requestedModuleDots);
        var required = Math.Max(1, requiredModules);
        var maxByArea = Math.Max(1, availableDots / required);
        return Math.Max(1, Math.Min(requested, maxByArea));
    }

    public static int EstimateDataMatrixSymbolModules(
        string value,
        DataMatrixEncodingMode encodingMode = DataMatrixEncodingMode.Plain)
    {
        var normalized = ZplFieldDataEncoder.NormalizeBarcodePayloadForPrint(value, "DataMatrix geometri");
        // In Plain mode a leading GS character is dropped before the estimate. Gs1 mode keeps it
        // and passes the GS1 flag to the capacity check.
        if (encodingMode == DataMatrixEncodingMode.Plain && normalized.Length > 0 && normalized[0] == '\u001D')
        {
            normalized = normalized[1..];
        }
        return DataMatrixCapacity.SafeSquareModules(
            normalized,
            encodingMode == DataMatrixEncodingMode.Gs1);
    }

    private static DataMatrixEncodingMode ResolveDataMatrixMode(LabelElement element)
    {
        // Elements other than DataMatrix, such as QR codes, always estimate as Plain. A Gs1_128
        // barcode type forces Gs1 mode; otherwise the element's own DataMatrixMode is used.
        return element.Type != LabelElementType.DataMatrix
            ? DataMatrixEncodingMode.Plain
            : element.BarcodeType == BarcodeType.Gs1_128
                ? DataMatrixEncodingMode.Gs1
                : element.DataMatrixMode;
    }

    private static int EstimateDataMatrixAsciiCodewords(string value)
    {
        // Two adjacent digits share one codeword and every other character takes one. "12A3" gives
        // 12, A, 3, which is 3 codewords. An empty string gives 1.
        var count = 0;
        var index = 0;
        while (index < value.Length)
        {
            if (index + 1 < value.Length && char.IsDigit(value[index]) && char.IsDigit(value[index + 1]))
            {
                count++;
                index += 2;
            }
            else
            {
                count++;
                index++;
            }
        }

        return Math.Max(1, count);
    }

    public sealed record ElementBoundsMm(decimal XMm, decimal YMm, decimal WidthMm, decimal HeightMm);
}
