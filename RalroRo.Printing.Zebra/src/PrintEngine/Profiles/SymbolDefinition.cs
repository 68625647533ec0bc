/*
 * Plain symbol entry with a generated hex id, a key, a display name, a value, a description and an
 * image path, with no validation of its own.
 */
namespace RalroRo.Printing.Zebra.PrintEngine.Profiles;

public sealed class SymbolDefinition
{
    public string SymbolId { get; set; } = Guid.NewGuid().ToString("N");
    public string SymbolKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
}
