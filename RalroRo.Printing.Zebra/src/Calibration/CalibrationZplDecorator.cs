/*
 * Inserts calibration settings after the first ZPL line that starts with ^CI: a ^FX comment
 * describing the profile, then ~SD darkness and ^PR speed commands. A null profile, or input with
 * no ^CI line, returns the input unchanged.
 */
using System.Text;

namespace RalroRo.Printing.Zebra.Calibration;

public static class CalibrationZplDecorator
{
    public static string Apply(string zpl, PrinterCalibrationProfile? profile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zpl);
        if (profile is null)
        {
            return zpl;
        }

        profile.Validate();
        // CR LF is normalised to LF before splitting, and AppendLine then writes
        // Environment.NewLine. The empty last piece left by a trailing newline is skipped to avoid
        // an extra blank line.
        var lines = zpl.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var builder = new StringBuilder(zpl.Length + 128);
        var inserted = false;

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (i == lines.Length - 1 && line.Length == 0)
            {
                continue;
            }

            builder.AppendLine(line);

            if (!inserted && line.StartsWith("^CI", StringComparison.Ordinal))
            {
                builder.AppendLine(
                    $"^FX CalibrationProfile={profile.ProfileName}; "
                    + $"Media={profile.MediaType}; OffsetMm={profile.XOffsetMm},{profile.YOffsetMm}; "
                    + $"LabelTopMm={profile.LabelTopMm}; "
                    + $"Scale={profile.GlobalScalePercent}%^FS");
                // The 00 format pads darkness to two digits, so 5 becomes ~SD05. The offsets in
                // the ^FX line use the current culture.
                builder.AppendLine($"~SD{profile.Darkness:00}");
                builder.AppendLine($"^PR{profile.PrintSpeedIps}");
                inserted = true;
            }
        }

        return inserted ? builder.ToString() : zpl;
    }
}
