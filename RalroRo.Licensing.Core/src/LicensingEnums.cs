namespace RalroRo.Licensing.Core;

/// <summary>Outcome of LicenseRuntimeEvaluator; only Active, ExpiringSoon and GracePeriod allow use.</summary>
public enum LicenseRuntimeStatus
{
    NoLicense,
    PendingApproval,
    Active,
    ExpiringSoon,
    GracePeriod,
    Expired,
    Revoked,
    MachineMismatch,
    SignatureInvalid,
    ScopeMismatch,
    ClockTamperSuspected,
}

/// <summary>Whether the gateway still knows a submitted request (GatewayRequestPresenceProbe).</summary>
public enum GatewayRequestPresence
{
    Known,
    Missing,
    Indeterminate,
    NotVerified = Indeterminate,
}

/// <summary>Points inside LicenseImportPipeline's commit where a test hook may run.</summary>
public enum LicenseImportTransactionStage
{
    AfterTempFilesBeforeMove,
    AfterCommitBeforeVerification,
}

public enum LicenseGrantStatus
{
    Pending,
    IssuedWaitingPull,
    Pulled,
    Active,
    Renewed,
    Expired,
    Revoked,
    Superseded,
}

public enum EntitlementStatus
{
    Active,
    Cancelled,
}

public enum DeviceProfileStatus
{
    Active,
    NeedsReview,
}

public enum ActivationRequestStatus
{
    Pending,
    IssuedWaitingPull,
    Completed,
    Cancelled,
}

public enum CustomerProfileStatus
{
    Active,
}

/// <summary>The customer contact detail a CustomerContactHistory entry changed.</summary>
public enum ContactField
{
    Name,
    Company,
    Phone,
    Email,
}
