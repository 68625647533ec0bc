namespace RalroRo.Mes.Contracts;

/// <summary>
/// One production event. MesContractRules.ComputeIntegrityHash hashes its fields in a fixed order and
/// PreviousIntegrityHash chains it to the node's previous event.
/// </summary>
public sealed class MesProductionEventDto
{
    public int SchemaVersion { get; set; } = MesContractRules.CurrentSchemaVersion;
    public string ClientEventId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string TenantId { get; set; } = "default";
    public string TrackId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    public long SequenceNumber { get; set; }
    public MesEventKind Kind { get; set; }
    /// <summary>
    /// Required on CountRecorded events; Quantity must stay 0 on every other kind.
    /// </summary>
    public MesCountKind? CountKind { get; set; }
    public long Quantity { get; set; }
    public MesEventSource Source { get; set; }
    public MesRuntimeState? RuntimeState { get; set; }
    public DateTimeOffset OccurredAtUtc { get; set; }
    public DateTimeOffset RecordedAtUtc { get; set; }
    public string ActorId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string CorrelationId { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = "{}";
    public string PreviousIntegrityHash { get; set; } = string.Empty;
    public string IntegrityHash { get; set; } = string.Empty;
}

public sealed class MesProductionSessionDto
{
    public string SessionId { get; set; } = string.Empty;
    public string TrackId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string WorkOrderNo { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public long TargetQuantity { get; set; }
    /// <summary>
    /// MES V1 accepts only MonitorOnly, which is also the default.
    /// </summary>
    public MesControlAuthority ControlAuthority { get; set; } = MesControlAuthority.MonitorOnly;
}

/// <summary>
/// A request that an independent administrator decides (MesContractRules.CanDecide).
/// </summary>
public sealed class MesApprovalRequestDto
{
    public string ApprovalId { get; set; } = string.Empty;
    public MesApprovalType Type { get; set; }
    public MesApprovalStatus Status { get; set; } = MesApprovalStatus.Pending;
    public string RequestedBy { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

public sealed class MesEventTimelineItemDto
{
    public string SessionId { get; set; } = string.Empty;
    public long SequenceNumber { get; set; }
    public MesEventKind Kind { get; set; }
    public long Quantity { get; set; }
    public DateTimeOffset OccurredAtUtc { get; set; }
    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// A MES record an answer was built from.
/// </summary>
public sealed class MesAiSourceDto
{
    public string SourceType { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

public sealed class MesAccessUserDto
{
    public long UserId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

/// <summary>
/// One user/Parkur permission, as MesUserTrackScopeSaveRequest writes it.
/// </summary>
public sealed class MesUserTrackScopeDto
{
    public long UserId { get; set; }
    public string TrackId { get; set; } = string.Empty;
    public bool Allowed { get; set; }
    public long Revision { get; set; }
}
