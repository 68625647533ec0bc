/*
 * Converts label measurements between millimetres, points and printer dots for a given DPI, using
 * 25.4 mm and 72 points per inch. Every method first rejects a DPI of zero or less.
 */
namespace RalroRo.Printing.Zebra.Units;

/// <summary>
/// mm ↔ dot ve point ↔ dot dönüşümlerini yöneten denetimli yardımcı.
/// </summary>
public static class MmDotConverter
{
    public const decimal MmPerInch = 25.4m;
    public const decimal PointsPerInch = 72m;

    public static int MmToDots(decimal mm, int dpi)
    {
        EnsurePositiveDpi(dpi);
        // For example, 10 mm at 203 dpi gives 79.92 dots, which rounds to 80. Halves round away
        // from zero, and zero or negative mm values are not rejected.
        decimal dots = mm * dpi / MmPerInch;
        return (int)Math.Round((double)dots, MidpointRounding.AwayFromZero);
    }

    public static decimal DotsToMm(int dots, int dpi)
    {
        EnsurePositiveDpi(dpi);
        return dots * MmPerInch / dpi;
    }

    public static int PointsToDots(decimal points, int dpi)
    {
        EnsurePositiveDpi(dpi);
        if (points <= 0m)
            throw new ArgumentOutOfRangeException(nameof(points), points, "Point değeri pozitif olmalıdır.");
        decimal dots = points * dpi / PointsPerInch;
        // Clamped to at least 1 dot, so a small positive size such as 0.1 pt at 203 dpi (0.28
        // dots) never rounds down to 0.
        return Math.Max(1, (int)Math.Round((double)dots, MidpointRounding.AwayFromZero));
    }

    public static decimal DotsToPoints(int dots, int dpi)
    {
        EnsurePositiveDpi(dpi);
        return dots * PointsPerInch / dpi;
    }

    private static void EnsurePositiveDpi(int dpi)
    {
        if (dpi <= 0)
            throw new ArgumentOutOfRangeException(nameof(dpi), dpi, "DPI pozitif olmalıdır.");
    }
}
