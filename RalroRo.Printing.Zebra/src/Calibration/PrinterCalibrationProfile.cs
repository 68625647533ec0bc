/*
 * Holds one alignment profile for a printer and label paper as an immutable record with defaults,
 * and Validate checks its ranges. CreateZt411 builds a starting profile with a fixed name, default
 * offsets, darkness and speed, then validates it before returning it. An unsupported DPI or a
 * label size that is not positive therefore throws at creation.
 */
using System;
using System.Linq;

namespace RalroRo.Printing.Zebra.Calibration;

/// <summary>
/// Yazıcı + etiket kâğıdı kombinasyonuna bağlı baskı hizalama profilidir.
/// </summary>
public sealed record PrinterCalibrationProfile(
    string ProfileName,
    string PrinterIpAddress,
    int PrinterPort = 9100,
    int Dpi = 203,
    decimal LabelWidthMm = 0m,
    decimal LabelHeightMm = 0m,
    decimal XOffsetMm = 0m,
    decimal YOffsetMm = 0m,
    decimal LabelTopMm = 0m,
    decimal GlobalScalePercent = 100m,
    int Darkness = 15,
    int PrintSpeedIps = 4,
    string MediaType = "Gap",
    string Notes = "")
{
    /// <summary>
    /// Validate accepts a DPI only if it exactly matches one of these values, so 200 or 204 fails.
    /// </summary>
    private static readonly int[] SupportedDpiValues = [203, 300, 600];

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ProfileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(PrinterIpAddress);
        if (PrinterPort is <= 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(PrinterPort), PrinterPort, "Port 1-65535 aralığında olmalıdır.");
        if (!SupportedDpiValues.Contains(Dpi)) throw new ArgumentOutOfRangeException(nameof(Dpi), Dpi, "DPI yalnızca 203, 300 veya 600 olabilir.");
        // Width and height default to 0, so a profile left at its defaults fails here until both
        // are set. The exception names LabelWidthMm even when only the height is at fault.
        if (LabelWidthMm <= 0 || LabelHeightMm <= 0) throw new ArgumentOutOfRangeException(nameof(LabelWidthMm), "Etiket genişliği ve yüksekliği pozitif olmalıdır.");
        // Offsets are limited by absolute value with inclusive bounds: -50 and 50 pass, 50.01
        // fails. A bad Y offset is still reported under XOffsetMm.
        if (Math.Abs(XOffsetMm) > 50 || Math.Abs(YOffsetMm) > 50) throw new ArgumentOutOfRangeException(nameof(XOffsetMm), "X/Y offset değeri -50 mm ile +50 mm arasında olmalıdır.");
        if (Math.Abs(LabelTopMm) > 50) throw new ArgumentOutOfRangeException(nameof(LabelTopMm), LabelTopMm, "Label Top değeri -50 mm ile +50 mm arasında olmalıdır.");
        if (GlobalScalePercent < 50 || GlobalScalePercent > 150) throw new ArgumentOutOfRangeException(nameof(GlobalScalePercent), GlobalScalePercent, "Global scale %50 ile %150 arasında olmalıdır.");
        if (Darkness is < 0 or > 30) throw new ArgumentOutOfRangeException(nameof(Darkness), Darkness, "Darkness 0-30 aralığında olmalıdır.");
        if (PrintSpeedIps is < 1 or > 14) throw new ArgumentOutOfRangeException(nameof(PrintSpeedIps), PrintSpeedIps, "Print speed 1-14 ips aralığında olmalıdır.");
    }

    /// <summary>Yazıcı ve etiket boyutlarından otomatik başlangıç profili üretir.</summary>
    public static PrinterCalibrationProfile CreateZt411(string printerIpAddress, decimal labelWidthMm, decimal labelHeightMm, int dpi = 203)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(printerIpAddress);

        // Port, offsets, scale, darkness and speed take the record defaults of 9100, 0, 100, 15
        // and 4.
        var profile = new PrinterCalibrationProfile(
            ProfileName: "ETIKET_DINAMIK_BASLANGIC",
            PrinterIpAddress: printerIpAddress,
            Dpi: dpi,
            LabelWidthMm: labelWidthMm,
            LabelHeightMm: labelHeightMm);

        // A bad dpi argument or label size throws here, so no unchecked profile is returned.
        profile.Validate();
        return profile;
    }
}
