/*
 * Top-level persisted container holding the schema version, active profile id and all profiles.
 */
namespace RalroRo.Printing.Zebra.PrintEngine.Profiles;

public sealed class SpecialPrintProfileDocument
{
    public int SchemaVersion { get; set; } = 1;
    public string ActiveProfileId { get; set; } = string.Empty;
    public List<SpecialPrintProfile> Profiles { get; set; } = [];
}
