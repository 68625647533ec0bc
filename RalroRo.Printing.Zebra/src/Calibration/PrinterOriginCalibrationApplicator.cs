/*
 * Applies a printer device's verified physical origin to a label template and reports whether it
 * was applied, the device id, the revision and a reason. If there is no device, or its calibration
 * is not verified and locked, the template comes back unchanged. A calibration with a positive
 * revision that does not fit the template's DPI and label size throws instead.
 */
using System;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.Calibration;

/// <summary>
/// Aktif fiziksel cihaz kalibrasyonunu gerçek baskı template'ine işler.
/// </summary>
public static class PrinterOriginCalibrationApplicator
{
    public sealed record Result(LabelTemplate Template, bool DeviceCalibrationApplied, string DeviceId, int Revision, string Reason);

    public static Result Apply(LabelTemplate template, PrinterDeviceDefinition? device)
    {
        ArgumentNullException.ThrowIfNull(template);
        if (device is null) return new Result(template, false, string.Empty, 0, "Yazıcı cihaz kaydı yok; template içindeki geriye uyumlu değer kullanıldı.");

        device.Normalize();
        var calibration = device.OriginCalibration;
        // Revision 0 skips the context check, so that device falls through to the
        // verified-and-locked test. With a positive revision, a mismatch throws even if the
        // calibration is locked.
        if (calibration.Revision > 0 && !calibration.CanApplyToContext(template.Dpi, template.LabelWidthMm, template.LabelHeightMm))
            throw new InvalidOperationException(
                $"{device.EffectiveDisplayName}: fiziksel sıfır noktası yeniden doğrulanmalıdır. " +
                $"Kayıt: {calibration.BuildContextKey()}. Etiket: DPI={template.Dpi}; {template.LabelWidthMm:0.##}x{template.LabelHeightMm:0.##} mm. " +
                "TUVAL / BASKI 0 NOKTASI ekranını kullanın; kayıtlı değerler korunmuştur.");

        if (!calibration.IsVerifiedAndLocked)
            return new Result(template, false, device.DeviceId, calibration.Revision, "Henüz doğrulanmış cihaz kalibrasyonu yok; geriye uyumlu mevcut baskı değeri kullanıldı.");

        // Only this path replaces the template: the calibrated origin becomes the clone's physical
        // print offsets.
        var calibrated = template.Clone(
            physicalPrintOffsetXMm: calibration.OriginXMm,
            physicalPrintOffsetYMm: calibration.OriginYMm);
        return new Result(calibrated, true, device.DeviceId, calibration.Revision, $"Cihaz 0 noktası uygulandı: revizyon {calibration.Revision}.");
    }
}
