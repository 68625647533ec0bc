/*
 * Applies an optional printer calibration profile to a label template and returns a new template.
 * Element geometry is scaled, and the profile's label size, DPI and offsets are folded in. A null
 * profile returns the same template.
 */
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.Calibration;

public static class CalibrationTemplateApplier
{
    public static LabelTemplate Apply(LabelTemplate template, PrinterCalibrationProfile? profile)
    {
        ArgumentNullException.ThrowIfNull(template);
        if (profile is null) return template;

        profile.Validate();
        // GlobalScalePercent is a percentage: 100 gives a factor of 1 and 95 gives 0.95, so an
        // element at X 20 mm moves to 19 mm. Font size and line thickness are scaled the same way.
        decimal scale = profile.GlobalScalePercent / 100.0m;

        var scaledElements = template.Elements.Select(element => element.Clone(
            xMm: element.XMm * scale,
            yMm: element.YMm * scale,
            widthMm: element.WidthMm * scale,
            heightMm: element.HeightMm * scale,
            fontSizePt: element.FontSizePt * scale,
            lineThicknessMm: element.LineThicknessMm * scale)).ToList();

        // Label size and DPI are replaced by the profile's values. Physical print offsets and
        // media top are added to the template's own, so calibration stacks on existing offsets.
        // Global offsets are copied unscaled.
        return template.Clone(
            labelWidthMm: profile.LabelWidthMm,
            labelHeightMm: profile.LabelHeightMm,
            dpi: profile.Dpi,
            globalOffsetXMm: template.GlobalOffsetXMm,
            globalOffsetYMm: template.GlobalOffsetYMm,
            physicalPrintOffsetXMm: template.PhysicalPrintOffsetXMm + profile.XOffsetMm,
            physicalPrintOffsetYMm: template.PhysicalPrintOffsetYMm + profile.YOffsetMm,
            mediaLabelTopMm: template.MediaLabelTopMm + profile.LabelTopMm,
            elements: scaledElements);
    }
}
