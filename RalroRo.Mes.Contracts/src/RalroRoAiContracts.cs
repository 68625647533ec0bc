/*
 * Describes a snapshot of the client window sent with an assistant chat request. It holds
 * identifiers for product, platform, screen, window and tab, a context revision, the selected
 * track and job, the observation time, how complete the snapshot is, and arrays of sections,
 * fields, actions and notices. An optional Parkur block adds live job progress counts and rates.
 */
using System.Text.Json.Serialization;

namespace RalroRo.Mes.Contracts;

public sealed class RalroRoAiWindowSnapshot
{
    /// <summary>
    /// Schema version starts at 2 for snapshots built in code.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;
    public string ProductId { get; set; } = "";
    public string PlatformId { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string ScreenId { get; set; } = "";
    public string SourceScreenId { get; set; } = "";
    public string WindowInstanceId { get; set; } = "";
    public string ParentWindowId { get; set; } = "";
    public string ActiveTabId { get; set; } = "";
    public string ContextRevision { get; set; } = "";
    public string SelectedTrackId { get; set; } = "";
    public string SelectedJobId { get; set; } = "";
    public System.DateTimeOffset ObservedAtUtc { get; set; }
    /// <summary>
    /// Coverage defaults to PARTIAL, so a snapshot reports full coverage only when it is set
    /// explicitly; CoverageReason holds the explanation.
    /// </summary>
    public string Coverage { get; set; } = "PARTIAL";
    public string CoverageReason { get; set; } = "";
    public string Title { get; set; } = "";
    public string Route { get; set; } = "";
    public string[] Sections { get; set; } = System.Array.Empty<string>();
    public RalroRoAiWindowField[] Fields { get; set; } = System.Array.Empty<RalroRoAiWindowField>();
    public RalroRoAiWindowAction[] Actions { get; set; } = System.Array.Empty<RalroRoAiWindowAction>();
    public string[] Notices { get; set; } = System.Array.Empty<string>();
    public RalroRoAiParkurOperationalDto? ParkurOperational { get; set; }
    public bool Truncated { get; set; }
}

public sealed class RalroRoAiWindowAction
{
    public string ActionId { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Actions default to disabled, and DisabledReason holds the text explaining why.
    /// </summary>
    public bool Enabled { get; set; }
    public string DisabledReason { get; set; } = "";
}

public sealed class RalroRoAiParkurOperationalDto
{
    public bool HasActiveJob { get; set; }
    public string JobId { get; set; } = "";
    public string JobName { get; set; } = "";
    public string ProductName { get; set; } = "";
    public int ScannedItems { get; set; }
    public int PendingItems { get; set; }
    public int ProductTotal { get; set; }
    public int RejectPendingItems { get; set; }
    public int CompletedBoxes { get; set; }
    public int RemainingBoxes { get; set; }
    public int BoxTotal { get; set; }
    public int ScansPerMin { get; set; }
    public double ProductsPerMinute { get; set; }
    /// <summary>
    /// Nullable, so the remaining-time estimate can be absent, whereas the rate fields default to
    /// zero.
    /// </summary>
    public double? EtaRemainingMinutes { get; set; }
    public bool IsProductionStopped { get; set; }
    public System.DateTimeOffset ObservedAtUtc { get; set; }
}
