/*
 * Describes one label counter and turns it into text: PreviewValue computes the value for a
 * zero-based row and FormatCounter renders it with invariant culture.
 */
using System.Globalization;

namespace RalroRo.Printing.Zebra.PrintEngine.Profiles;

public sealed class CounterDefinition
{
    public string CounterId { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = "Sayaç";
    public CounterKind CounterKind { get; set; } = CounterKind.GlobalCounter;
    public int StartValue { get; set; } = 1;
    public int Step { get; set; } = 1;
    public string Format { get; set; } = "0";
    public bool Visible { get; set; } = true;
    public bool IncludeInCode { get; set; }

    public string PreviewValue(int zeroBasedIndex)
    {
        // A negative index counts as 0 and a Step below 1 counts as 1; StartValue 5, Step 2, index
        // 3 gives 5 + 3 * 2 = 11.
        return FormatCounter(StartValue + (Math.Max(0, zeroBasedIndex) * Math.Max(1, Step)), Format);
    }

    public static string FormatCounter(int value, string format)
    {
        if (string.IsNullOrWhiteSpace(format) || string.Equals(format, "0", StringComparison.OrdinalIgnoreCase))
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        // A pattern made only of zeros pads with leading zeros, so "0000" turns 42 into "0042".
        // Any other pattern is used as a composite format string such as "{0:D5}".
        if (format.All(static ch => ch == '0'))
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        return string.Format(CultureInfo.InvariantCulture, format, value);
    }
}
