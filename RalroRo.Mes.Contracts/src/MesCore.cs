/*
 * Defines the shared MES state and classification enums as fixed numeric codes. MesRuntimeState
 * drives CanTransition, and session validation limits MesControlAuthority to MonitorOnly. The
 * numeric values of MesRuntimeState, MesCountKind and MesEventSource are hashed into each event's
 * integrity digest, so renumbering a member changes the hash of events that use it. All enums here
 * except MesRuntimeState and MesCommandState start at 1, so a zero default is undefined for them.
 */
namespace RalroRo.Mes.Contracts;

public enum MesRuntimeState
{
    Uncommissioned = 0,
    Ready = 1,
    Running = 2,
    Paused = 3,
    Changeover = 4,
    Cleaning = 5,
    Maintenance = 6,
    PlannedStop = 7,
    UnplannedStop = 8,
    Blocked = 9,
    Starved = 10,
    Fault = 11,
    EmergencyStopActive = 12,
    Unknown = 13,
    Completed = 14,
    Archived = 15
}

public enum MesCommandState
{
    Disabled = 0,
    Armed = 1,
    Requested = 2,
    ControllerAccepted = 3,
    Stopping = 4,
    StoppedConfirmed = 5,
    Failed = 6,
    Unknown = 7
}

public enum MesControlAuthority
{
    MonitorOnly = 1,
    LocalSupervisedStop = 2,
    LocalAutoTargetStop = 3
}

public enum MesSyncState
{
    Pending = 1,
    Sending = 2,
    Acknowledged = 3,
    FailedRetryable = 4,
    RejectedPermanent = 5,
    Conflict = 6
}

public enum MesConnectivityState
{
    OnlineFresh = 1,
    OfflineLocalValid = 2,
    Stale = 3,
    Reconnecting = 4,
    Reconciling = 5,
    Conflict = 6,
    StoragePressure = 7,
    Unknown = 8
}

public enum MesConnectorKind
{
    DirectDigitalIo = 1,
    ModbusTcp = 2,
    OpcUa = 3,
    VendorPlc = 4,
    Simulator = 5,
    Manual = 6
}

public enum MesEventSource
{
    DigitalInput = 1,
    Plc = 2,
    Scanner = 3,
    Manual = 4,
    Simulator = 5,
    System = 6
}

public enum MesCountKind
{
    Total = 1,
    Good = 2,
    Reject = 3,
    Scrap = 4,
    Rework = 5
}

public enum MesApprovalStatus
{
    Pending = 1,
    Approved = 2,
    Rejected = 3,
    Expired = 4,
    Applied = 5,
    Cancelled = 6
}

public enum MesApprovalType
{
    CountCorrection = 1,
    ArchiveSession = 2,
    ArchiveAlarm = 3,
    ArchiveMaintenanceRecord = 4,
    ChangeControlAuthority = 5,
    DisableUser = 6,
    ChangeCriticalRole = 7
}

public enum MesFunctionalProfile
{
    Serialization = 1,
    Mes = 2,
    Hybrid = 3
}
