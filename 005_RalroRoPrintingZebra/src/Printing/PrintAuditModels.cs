using System.Text.Json.Serialization;

namespace RalroRo.Printing.Zebra.Printing;

/// <summary>
/// With no explicit values, BoxFirst is 0 and BoxAfterProducts is 1, so reordering the members
/// renumbers them.
/// </summary>
public enum KoliPrintOrderMode
{
    BoxFirst,
    BoxAfterProducts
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
    Cancelled = 10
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
