/*
 * Orders startup milestones by number: start, login, license check, main form and active job
 * recovery, with closing at 900 and failure at 999.
 */
namespace RalroRo.Printing.Zebra.Startup;

public enum StartupBootStage
{
    ProgramStarted = 0,
    ProgramDataReady = 10,
    DefaultAdminEnsured = 20,
    LoginShown = 30,
    LoginSucceeded = 40,
    /// <summary>
    /// A cancel or skip outcome takes its stage number plus one, as LoginCancelled 41 follows
    /// LoginSucceeded 40.
    /// </summary>
    LoginCancelled = 41,
    LicenseCheckStarted = 50,
    LicenseCheckSucceeded = 60,
    LicenseActivationRequired = 70,
    LicenseActivationSucceeded = 80,
    LicenseActivationCancelled = 81,
    MainFormStarting = 90,
    MainFormLoaded = 100,
    ActiveJobRecoveryPrompt = 110,
    ActiveJobRecoverySkipped = 111,
    ActiveJobRecoveryStarted = 120,
    ActiveJobRecoveryCompleted = 130,
    /// <summary>
    /// Second names for the recovery stages, so Completed equals ActiveJobRecoveryCompleted (130).
    /// </summary>
    CheckingActiveJobSnapshot = ActiveJobRecoveryPrompt,
    ActiveJobSnapshotChecked = ActiveJobRecoverySkipped,
    RestoringActiveJob = ActiveJobRecoveryStarted,
    Completed = ActiveJobRecoveryCompleted,
    ProgramClosed = 900,
    StartupFailed = 999
}
