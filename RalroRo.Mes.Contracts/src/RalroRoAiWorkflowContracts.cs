/*
 * Data contracts for work-order drafts prepared through the assistant, and for the tool operations
 * it records. A draft gathers product and catalog match data, target quantities, track and
 * packaging-level choices, a preflight verdict, and confirmation details. Once creation happens,
 * it also holds the resulting work order and assignment ids. A tool operation pairs a tool code
 * and its arguments with a risk level, a status and its own confirmation window.
 */
namespace RalroRo.Mes.Contracts;

public sealed class RalroRoAiWorkDraftDto
{
    public string DraftId { get; set; } = string.Empty;
    public string ConversationId { get; set; } = string.Empty;
    public RalroRoAiDraftStatus Status { get; set; }
    /// <summary>
    /// The nullable ids and dates mean "not yet known". CatalogProductId, TrackDatabaseId,
    /// ExpiryDate and ProductionDate stay null until a value is assigned.
    /// </summary>
    public long? CatalogProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Gtin { get; set; } = string.Empty;
    public bool CatalogMatch { get; set; }
    public bool CatalogApproved { get; set; }
    public string LegacyStatus { get; set; } = string.Empty;
    public DateOnly? ExpiryDate { get; set; }
    /// <summary>
    /// The target counts and ProductsPerBox are plain ints that default to zero. Nothing in this
    /// type relates TargetBoxCount to TargetProductCount divided by ProductsPerBox.
    /// </summary>
    public int TargetProductCount { get; set; }
    public int ProductsPerBox { get; set; }
    public int TargetBoxCount { get; set; }
    public int TargetPalletCount { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public string BatchNo { get; set; } = string.Empty;
    public long? TrackDatabaseId { get; set; }
    public string TrackCode { get; set; } = string.Empty;
    public DateOnly? ProductionDate { get; set; }
    public bool UseCaseLevel { get; set; }
    public bool UsePalletLevel { get; set; }
    public bool CaseRequiresSscc { get; set; }
    public bool PalletRequiresSscc { get; set; }
    public bool PreflightReady { get; set; }
    public string PreflightMessage { get; set; } = string.Empty;
    public IReadOnlyList<string> PreflightWarnings { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> MissingFields { get; set; } = Array.Empty<string>();
    /// <summary>
    /// RequiresConfirmation works together with ConfirmationToken and ConfirmationExpiresAtUtc.
    /// These default to an empty token and a null expiry.
    /// </summary>
    public bool RequiresConfirmation { get; set; }
    public string ConfirmationToken { get; set; } = string.Empty;
    public DateTimeOffset? ConfirmationExpiresAtUtc { get; set; }
    /// <summary>
    /// CreatedWorkOrderId and CreatedAssignmentId stay null until they are set.
    /// </summary>
    public long? CreatedWorkOrderId { get; set; }
    public long? CreatedAssignmentId { get; set; }
    public string LastError { get; set; } = string.Empty;
    public bool IdempotentReplay { get; set; }
    public long Revision { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

public sealed class RalroRoAiToolOperationDto
{
    public string OperationId { get; set; } = string.Empty;
    public string ToolCode { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    /// <summary>
    /// The default Arguments dictionary uses ordinal case-insensitive keys, so "Qty" and "qty"
    /// address the same entry. A dictionary assigned through the setter keeps its own comparer
    /// instead.
    /// </summary>
    public IReadOnlyDictionary<string, string> Arguments { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public RalroRoAiActionRisk Risk { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool RequiresConfirmation { get; set; }
    public DateTimeOffset? ConfirmationExpiresAtUtc { get; set; }
    public bool PhysicalCommandExecuted { get; set; }
}
