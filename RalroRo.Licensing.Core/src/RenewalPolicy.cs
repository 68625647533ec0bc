/*
 * Holds the renewal warning thresholds in days and whether the critical warning is shown only
 * once.
 */
namespace RalroRo.Licensing.Core;

public sealed class RenewalPolicy
{
    public int ExpiringSoonDays { get; set; } = 30;
    public int CriticalWarningDays { get; set; } = 7;
    public bool SingleCriticalWarning { get; set; } = true;
}
