/*
 * Pass/warning result record for box print order behaviour checks.
 */
namespace RalroRo.Printing.Zebra.Scenarios;

public sealed record KoliOrderBehaviorCheck(string Code, bool Passed, string Title, string Detail)
{
    public string StatusText => Passed ? "PASS" : "UYARI";
}
