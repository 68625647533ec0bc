/*
 * Carries an assistant lookup as plain data: a selection naming a work-order item, a product and a
 * source hash goes in, and a result with identifiers, registry status, pass and verify flags, a
 * summary and titled checks comes back.
 */
namespace RalroRo.Mes.Contracts;

public sealed class ChestnyAssistantSelection
{
    public long WorkOrderItemId { get; set; }
    public int ProductId { get; set; }
    public string SourceHash { get; set; } = "";
}

public sealed class ChestnyAssistantCheck
{
    public string Title { get; set; } = "";
    /// <summary>
    /// Defaults to NOT_VERIFIED, so a check whose state is never set reads as unverified.
    /// </summary>
    public string State { get; set; } = "NOT_VERIFIED";
    public string Detail { get; set; } = "";
}

public sealed class ChestnyAssistantResult
{
    public bool NeedsProductId { get; set; }
    public int? ProductId { get; set; }
    public string IdScope { get; set; } = "";
    public string TrackId { get; set; } = "";
    public string JobKey { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string SourceCode { get; set; } = "";
    public string SourceFingerprint { get; set; } = "";
    public string RegistryStatus { get; set; } = "NOT_QUERIED";
    public bool DataPassed { get; set; }
    public bool SymbolVerified { get; set; }
    public string Summary { get; set; } = "";
    public ChestnyAssistantCheck[] Checks { get; set; } = Array.Empty<ChestnyAssistantCheck>();
}
