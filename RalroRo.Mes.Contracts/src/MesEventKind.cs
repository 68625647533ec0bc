/*
 * Event kinds whose numeric value enters the integrity digest; only CountRecorded may carry a
 * non-zero quantity.
 */
using System.Text.Json.Serialization;

namespace RalroRo.Mes.Contracts;

public enum MesEventKind
{
    SessionStarted = 1,
    SessionStateChanged = 2,
    CountRecorded = 3,
    AlarmRaised = 4,
    AlarmAcknowledged = 5,
    MaintenanceStarted = 6,
    MaintenanceCompleted = 7,
    CorrectionRequested = 8,
    CorrectionApplied = 9,
    SessionCompleted = 10,
    SessionArchived = 11,
    ConnectivityChanged = 12
}
