/*
 * Adds a marker comment and a ^PQ print-quantity command just before the last ^XZ of a ZPL label,
 * for 1 to 20 copies.
 */
namespace RalroRo.Printing.Zebra.Calibration;

public static class CalibrationZplCopies
{
    public static string Apply(string zpl, int copies)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zpl);
        if (copies is < 1 or > 20)
        {
            throw new ArgumentOutOfRangeException(
                nameof(copies),
                copies,
                "Kalibrasyon test adedi 1-20 arasında olmalıdır.");
        }

        // Only the final ^XZ is used as the anchor. Anything after it, such as a trailing newline,
        // is kept in finalCommand.
        var finalCommandIndex = zpl.LastIndexOf("^XZ", StringComparison.Ordinal);
        if (finalCommandIndex < 0)
        {
            throw new InvalidOperationException("Kalibrasyon ZPL çıktısında ^XZ kapanışı bulunamadı.");
        }

        // Trailing line breaks are trimmed so the inserted lines do not follow a blank line.
        var bodyBeforeFinal = zpl[..finalCommandIndex].TrimEnd('\r', '\n');
        var finalCommand = zpl[finalCommandIndex..];
        return bodyBeforeFinal
            + Environment.NewLine
            + $"^FX JT-ZEBRA-CALIBRATION-TEST-ONLY;copies={copies};productionState=UNCHANGED^FS"
            + Environment.NewLine
            + $"^PQ{copies},0,1,N"
            + Environment.NewLine
            + finalCommand;
    }
}
