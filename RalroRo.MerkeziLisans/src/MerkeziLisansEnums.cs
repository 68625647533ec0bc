namespace RalroRo.MerkeziLisans;

/// <summary>
/// Decision of MerkeziLisansClient.EvaluateLocalAsync. Only Valid can run; Unknown means the central
/// store holds no licence but older licence files exist, so the caller's own verifier decides.
/// </summary>
public enum MerkeziLisansStatus
{
    Unknown,
    Valid,
    MissingLicense,
    InvalidSignature,
    MachineFingerprintMismatch,
    ProductMismatch,
    ScopeMismatch,
    Expired,
    Revoked,
    StorageTampered,
    StateTampered,
    NetworkUnavailable,
    ServerRejected,
}

/// <summary>What an online status answer asks of the local licence.</summary>
public enum MerkeziLisansOnlineDecision
{
    ContinueUnchanged,
    RevokeAndPurge,
}
