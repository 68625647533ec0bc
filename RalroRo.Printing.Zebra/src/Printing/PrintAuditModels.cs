using System.Text.Json.Serialization;

namespace RalroRo.Printing.Zebra.Printing;

/// <summary>
/// With no explicit values, BoxFirst is 0 and BoxAfterProducts is 1, so reordering the members
/// renumbers them.
/// </summary>
public enum KoliPrintOrderMode
{
    BoxFirst,
    BoxAfterProducts,

    // Second names the windows and older settings use for the same two modes.
    BoxBeforeProducts = BoxFirst,
    BeforeProduct = BoxFirst,
    FirstThenProducts = BoxFirst,
    FirstOfContainer = BoxFirst,
    AfterProducts = BoxAfterProducts,
    ProductsThenBox = BoxAfterProducts,
    AfterQuota = BoxAfterProducts
}

/// <summary>
/// Values start at 1, so default 0 is no status.
/// </summary>
public enum PrintLabelStatus
{
    Ready = 1,
    Sending = 2,
    SentLocked = 3,
    Suspect = 4,
    Failed = 5,
    FaultyPrint = 6,
    ReprintAllowed = 7,
    Reprinting = 8,
    Reprinted = 9,
    Cancelled = 10,
    /// <summary>
    /// Sent over raw TCP without a confirmation of the outcome; locked like SentLocked, but may be
    /// released for a reprint like Suspect.
    /// </summary>
    SentTcpUnconfirmed = 11,

    // Second names the windows use for the same states: a finished print is SentLocked, a reprint
    // in flight is Reprinting, a label marked as badly printed is FaultyPrint.
    Locked = SentLocked,
    Sent = SentLocked,
    Printed = SentLocked,
    NotPrinted = Ready,
    SuspectedUnknown = Suspect,
    Faulty = FaultyPrint,
    PrintFailed = FaultyPrint,
    Rejected = FaultyPrint,
    RePrintAllowed = Reprinting
}

public enum PrintAuditAction
{
    NormalPrint = 1,
    SentLocked = 2,
    MarkSuspect = 3,
    MarkFaulty = 4,
    AllowReprint = 5,
    Reprint = 6,
    Failed = 7,
    Cancelled = 8,
    StateLoaded = 9,
    StateSaved = 10,
    ResetToReady = 11,
    ResetAllToReady = 12,
    TestPrint = 13
}
