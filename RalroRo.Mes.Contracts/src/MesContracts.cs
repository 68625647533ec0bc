/*
 * Defines the data objects of the production API. They only hold values, apart from two derived
 * counts and one fixed flag. Event batches carry a track code, device, node and an optional
 * expected previous sequence, and each batch result reports accepted, duplicate and rejected
 * counts with the last accepted sequence. The dashboard keys count summaries by session. Modbus
 * profiles carry connection, addressing, quality and access settings with defaults, and the AI
 * request and answer objects carry a query or chat message with its page and window context.
 */
using System.Text.Json.Serialization;

namespace RalroRo.Mes.Contracts;

public sealed class MesCountSummaryDto
{
    public string SessionId { get; set; } = string.Empty;
    public long TargetQuantity { get; set; }
    public long TotalQuantity { get; set; }
    public long GoodQuantity { get; set; }
    public long RejectQuantity { get; set; }
    public long ScrapQuantity { get; set; }
    public long ReworkQuantity { get; set; }
    /// <summary>
    /// Only good units count toward the target, and the result is floored at zero: target 100 with
    /// 70 good gives 30, while target 100 with 120 good gives 0. Reject, scrap and rework
    /// quantities play no part.
    /// </summary>
    public long RemainingQuantity => Math.Max(0, TargetQuantity - GoodQuantity);
    /// <summary>
    /// Mirror of the remaining count: target 100 with 120 good gives 20 excess, and a good count at
    /// or below target gives 0.
    /// </summary>
    public long ExcessQuantity => Math.Max(0, GoodQuantity - TargetQuantity);
    public DateTimeOffset? LastEventAtUtc { get; set; }
    public long LastSequenceNumber { get; set; }
}

public sealed class MesDashboardDto
{
    public DateTimeOffset GeneratedAtUtc { get; set; }
    public IReadOnlyList<MesProductionSessionDto> Sessions { get; set; } = Array.Empty<MesProductionSessionDto>();
    /// <summary>
    /// The default dictionary compares keys with ordinal ignore-case, so a session id looked up in
    /// different letter case finds the same summary; a dictionary assigned from outside keeps
    /// whatever comparer it was built with.
    /// </summary>
    public IReadOnlyDictionary<string, MesCountSummaryDto> CountsBySession { get; set; } = new Dictionary<string, MesCountSummaryDto>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<MesApprovalRequestDto> PendingApprovals { get; set; } = Array.Empty<MesApprovalRequestDto>();
    public IReadOnlyList<MesEventTimelineItemDto> RecentEvents { get; set; } = Array.Empty<MesEventTimelineItemDto>();
    public MesConnectivityState Connectivity { get; set; } = MesConnectivityState.Unknown;
}

public sealed class MesEventBatchRequest
{
    public string TrackCode { get; set; } = string.Empty;
    public string DeviceKey { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a batch can leave the expected previous sequence unset, which is distinct from
    /// sending zero.
    /// </summary>
    public long? ExpectedPreviousSequence { get; set; }
    public IReadOnlyList<MesProductionEventDto> Events { get; set; } = Array.Empty<MesProductionEventDto>();
}

public sealed class MesEventBatchResult
{
    public int AcceptedCount { get; set; }
    public int DuplicateCount { get; set; }
    public int RejectedCount { get; set; }
    public long LastAcceptedSequence { get; set; }
    public IReadOnlyList<string> Errors { get; set; } = Array.Empty<string>();
}

public sealed class MesSessionStateChangeRequest
{
    public MesRuntimeState NewState { get; set; }
    public long SequenceNumber { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string ClientEventId { get; set; } = string.Empty;
    public DateTimeOffset OccurredAtUtc { get; set; }
    public string NodeId { get; set; } = string.Empty;
    /// <summary>
    /// Both hashes are plain strings here; these classes neither compute nor check them.
    /// </summary>
    public string PreviousIntegrityHash { get; set; } = string.Empty;
    public string IntegrityHash { get; set; } = string.Empty;
}

public sealed class MesApprovalDecisionRequest
{
    public bool Approve { get; set; }
    public string DecisionNote { get; set; } = string.Empty;
}

public sealed class MesCountAdjustmentPayload
{
    public string SessionId { get; set; } = string.Empty;
    public MesCountKind CountKind { get; set; }
    /// <summary>
    /// Signed, so a payload can carry a negative delta as well as a positive one for the chosen
    /// count kind.
    /// </summary>
    public long Delta { get; set; }
}

public sealed class MesModbusProfileDto
{
    public string ProfileId { get; set; } = string.Empty;
    public string TenantId { get; set; } = "default";
    public string Name { get; set; } = string.Empty;
    public string TrackId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public MesModbusTransport Transport { get; set; } = MesModbusTransport.Tcp;
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// The default 502 is the well-known Modbus TCP port. The serial fields that follow default to
    /// 9600 baud, 8 data bits, no parity and one stop bit, and parity and stop bits are stored as
    /// strings.
    /// </summary>
    public int Port { get; set; } = 502;
    public string SerialPort { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public string SerialParity { get; set; } = "None";
    public int SerialDataBits { get; set; } = 8;
    public string SerialStopBits { get; set; } = "One";
    public int UnitId { get; set; } = 1;
    /// <summary>
    /// By default a profile reads a boolean from the discrete-input area with big-endian byte
    /// order.
    /// </summary>
    public MesModbusDataArea DataArea { get; set; } = MesModbusDataArea.DiscreteInput;
    public MesModbusDataType DataType { get; set; } = MesModbusDataType.Boolean;
    public MesModbusByteOrder ByteOrder { get; set; } = MesModbusByteOrder.BigEndian;
    public int Address { get; set; }
    public int AddressBase { get; set; }
    public double Scale { get; set; } = 1.0;
    public double Offset { get; set; }
    public string EngineeringUnit { get; set; } = "adet";
    /// <summary>
    /// Default timing is a poll every 500 ms, a 2000 ms timeout and two retries, with a 10-second
    /// maximum age under the RequireFreshValue quality rule.
    /// </summary>
    public int PollIntervalMs { get; set; } = 500;
    public int TimeoutMs { get; set; } = 2000;
    public int RetryCount { get; set; } = 2;
    public int MaximumAgeSeconds { get; set; } = 10;
    public MesModbusQualityRule QualityRule { get; set; } = MesModbusQualityRule.RequireFreshValue;
    public MesModbusAccessMode AccessMode { get; set; } = MesModbusAccessMode.ReadOnly;
    /// <summary>
    /// Role lists are comma-separated strings. Reading defaults to four roles, prepared writes
    /// default to Administrator only, and the prepared-write allow list starts empty.
    /// </summary>
    public string ReadRoleCodesCsv { get; set; } = "Operator,Planner,Technician,Administrator";
    public string PreparedWriteRoleCodesCsv { get; set; } = "Administrator";
    public string PreparedWriteAllowListCsv { get; set; } = string.Empty;
    public double? MinimumValue { get; set; }
    public double? MaximumValue { get; set; }
    public MesModbusCommissioningState CommissioningState { get; set; } = MesModbusCommissioningState.Draft;
    public bool SimulationVerified { get; set; }
    public string FeedbackSignalProfileId { get; set; } = string.Empty;
    public string AuditTag { get; set; } = string.Empty;
    public string AlarmRule { get; set; } = string.Empty;
    public string FailSafeBehavior { get; set; } = "COMMUNICATION_LOSS_MARK_UNKNOWN_NO_COMMAND";
    public bool Enabled { get; set; } = true;
    public long Revision { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public string UpdatedBy { get; set; } = string.Empty;
    /// <summary>
    /// Get-only and fixed at false, so no assignment or incoming JSON can turn it on;
    /// System.Text.Json still writes it when the profile is serialized.
    /// </summary>
    public bool WriteExecutionEnabled => false;
}

public sealed class MesModbusProfileSaveRequest
{
    /// <summary>
    /// Starts with a fresh profile, so a request whose JSON omits Profile still has a non-null one
    /// with all defaults.
    /// </summary>
    public MesModbusProfileDto Profile { get; set; } = new();
    public string ChangeReason { get; set; } = string.Empty;
}

public sealed class MesModbusProfileListDto
{
    public IReadOnlyList<MesModbusProfileDto> Profiles { get; set; } = Array.Empty<MesModbusProfileDto>();
    public bool PhysicalWriteExecutionEnabled { get; set; }
    public DateTimeOffset GeneratedAtUtc { get; set; }
    public string SafetyMessage { get; set; } = string.Empty;
}

public sealed class MesAiQueryRequest
{
    public string Query { get; set; } = string.Empty;
    public string TrackId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string ClientMode { get; set; } = "Text";
    public bool ConfirmWorkflow { get; set; }
}

public sealed class MesAiAnswerDto
{
    public string InteractionId { get; set; } = string.Empty;
    public MesAiIntent Intent { get; set; }
    public string Answer { get; set; } = string.Empty;
    public bool NoData { get; set; }
    public string TrackId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string WorkOrderNo { get; set; } = string.Empty;
    public DateTimeOffset GeneratedAtUtc { get; set; }
    public DateTimeOffset? DataObservedAtUtc { get; set; }
    public long? DataAgeSeconds { get; set; }
    public string DataQuality { get; set; } = "UNKNOWN";
    public IReadOnlyList<MesAiSourceDto> Sources { get; set; } = Array.Empty<MesAiSourceDto>();
    public bool RequiresConfirmation { get; set; }
    public bool WorkflowCreated { get; set; }
    public string WorkflowId { get; set; } = string.Empty;
    /// <summary>
    /// Default Turkish notice stating that the AI gives no physical machine commands; each answer
    /// carries it unless it is replaced.
    /// </summary>
    public string SafetyNotice { get; set; } = "RalroRo AI fiziksel makine komutu vermez.";
}

public sealed class RalroRoAiChatRequest
{
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// WhenWritingNull drops ChestnySelection from the JSON output when it is null, so requests
    /// without a selection omit the key entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ChestnyAssistantSelection? ChestnySelection { get; set; }
    public string HistoryRevision { get; set; } = string.Empty;
    public string ConversationId { get; set; } = string.Empty;
    public string Workspace { get; set; } = "RALRORO";
    public string Language { get; set; } = "tr";
    public string TrackId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string ClientMode { get; set; } = "Text";
    public RalroRoAiSurface Surface { get; set; }
    public string CurrentPage { get; set; } = string.Empty;
    public string CurrentPageTitle { get; set; } = string.Empty;
    public string LastInteraction { get; set; } = string.Empty;
    public string UiWorkspace { get; set; } = string.Empty;
    public RalroRoAiWindowSnapshot? WindowSnapshot { get; set; }
    public System.DateTimeOffset? UiContextObservedAtUtc { get; set; }
    public bool ConfirmWorkflow { get; set; }
    public string ConfirmDraftId { get; set; } = string.Empty;
    public string ConfirmationToken { get; set; } = string.Empty;
    public RalroRoAiWorkDraftInputDto? WorkDraft { get; set; }
    public bool RequestSystemDiagnostic { get; set; }
    public bool AllowExternalResearch { get; set; }
    public string ResearchQuery { get; set; } = string.Empty;
    public RalroRoAiResearchDepth ResearchDepth { get; set; } = RalroRoAiResearchDepth.Standard;
}

public sealed class RalroRoAiWorkDraftInputDto
{
    public string DraftId { get; set; } = string.Empty;
    public string Gtin { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string OrderNo { get; set; } = string.Empty;
    /// <summary>
    /// Nullable but initialised to an empty string. A new draft, or JSON without the key, yields an
    /// empty string, while an explicit JSON null yields null, so code reading it must handle both.
    /// </summary>
    public string? BatchNo { get; set; } = string.Empty;
    public DateOnly? ExpiryDate { get; set; }
    /// <summary>
    /// Nullable targets keep a value that was not supplied (null) apart from an explicit zero.
    /// </summary>
    public int? TargetProductCount { get; set; }
    public int? ProductsPerBox { get; set; }
    public int? TargetBoxCount { get; set; }
    public int? TargetPalletCount { get; set; }
    /// <summary>
    /// Same pattern as BatchNo: it defaults to an empty string but can still be null.
    /// </summary>
    public string? TrackCode { get; set; } = string.Empty;
    public long? TrackDatabaseId { get; set; }
    public DateOnly? ProductionDate { get; set; }
    public bool? UseCaseLevel { get; set; }
    public bool? UsePalletLevel { get; set; }
}
