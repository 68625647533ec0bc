/*
 * Holds the result of a hidden-character scan: the original and normalized text and the findings,
 * with flags for any or critical findings and visible debug forms of both strings.
 */
using System.Text;

namespace RalroRo.Printing.Zebra.Encoding;

public sealed record HiddenCharacterScanResult(
    string Original,
    string Normalized,
    IReadOnlyList<HiddenCharacterFinding> Findings)
{
    public bool HasFindings => Findings.Count > 0;

    public bool HasCriticalFindings => Findings.Any(x => x.IsCritical);

    public string VisibleOriginal => HiddenCharacterScanner.ToVisibleDebugString(Original);

    public string VisibleNormalized => HiddenCharacterScanner.ToVisibleDebugString(Normalized);
}
