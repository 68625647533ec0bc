/*
 * Classification codes for the assistant: action risk levels, draft lifecycle, request intents,
 * research depth, the UI surface a request comes from, and MES-specific question intents.
 * MesContractRules does not reference any of them.
 */
namespace RalroRo.Mes.Contracts;

public enum RalroRoAiActionRisk
{
    ReadOnly = 1,
    DraftOnly = 2,
    UserPresenceRequired = 3,
    ExplicitConfirmationRequired = 4,
    DualApprovalRequired = 5,
    Forbidden = 6
}

public enum RalroRoAiDraftStatus
{
    Collecting = 1,
    ReadyForApproval = 2,
    Confirmed = 3,
    Rejected = 4,
    Failed = 5
}

public enum RalroRoAiIntent
{
    Unknown = 0,
    GeneralConversation = 1,
    MesDataQuery = 2,
    GtinWorkDraft = 3,
    GtinWorkConfirmation = 4,
    InternalResearch = 5,
    SystemDiagnostic = 6,
    LoginAssistance = 7,
    DeveloperProposal = 8,
    ExternalResearch = 9,
    PublicWebsiteConversation = 10,
    LicensingQuery = 11,
    LabelingQuery = 12,
    ProductSupport = 13,
    LicensingAdministrativeAction = 14
}

public enum RalroRoAiResearchDepth
{
    Quick = 1,
    Standard = 2,
    Deep = 3
}

public enum RalroRoAiSurface
{
    Unknown = 0,
    ServerPanelDesktop = 1,
    ServerPanelMobile = 2,
    PublicWebsite = 3,
    SingleTrack = 4,
    ServerTrack = 5,
    Labeling = 6,
    DesktopLicenseAdmin = 7,
    MobileLicenseAdmin = 8,
    Mes = 9,
    ServiceConsole = 10,
    // Second names used by 003/004 for the same surfaces (no new values).
    None = Unknown,
    /// <summary>
    /// These aliases share values with existing members, so Etiketleme equals Labeling at runtime.
    /// A switch cannot have separate cases for the two, and converting the value back to a name may
    /// give either spelling.
    /// </summary>
    Etiketleme = Labeling,
    ParkurUi = ServerTrack,
    QcProfile = SingleTrack
}

public enum MesAiIntent
{
    Unknown = 0,
    CurrentProduction = 1,
    RemainingToTarget = 2,
    RejectsLastHour = 3,
    OfflineTracks = 4,
    LastStopReason = 5,
    LastMaintenance = 6,
    LateWorkOrders = 7,
    CreateMaintenanceCall = 8,
    ProductionReport = 9
}
