/*
 * Records status changes of print labels for the current job and keeps three persisted views of
 * them in step. UpdateStateAsync checks the reason, builds the new state record and puts it in the
 * shared _printStates map and the grid. It then saves all states, appends an audit entry and saves
 * a job snapshot, in that order. AppendAuditAsync and SaveActiveJobSnapshotAsync return silently
 * when their store is null or no job id is set. The snapshot counts states by status and derives
 * the confirmed, ready and highest print orders. Two private enums list scroll modes and the
 * choices for a saved print state found on load.
 */
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Printing;
using ZXing;
using System.Collections.Concurrent;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    private enum SequenceScrollMode
    {
        Preserve,
        // Preserve leaves the scroll position alone; None names the same state.
        None = Preserve,
        NearTop,
        RowTop
    }

    private enum ExistingPrintStateLoadDecision
    {
        ContinueExisting,
        ResetToReady,
        Cancel
    }

    /// <summary>
    /// Builds one audit entry for a change from the status in from to the record in to. When a
    /// route is given, its printer purpose, slot, name, IP and port replace the ones stored on the
    /// state. Null reason, error and hash become empty strings.
    /// </summary>
    private async Task AppendAuditAsync(
        PrintSequenceItem item,
        PrintLabelStatus from,
        PrintStateRecord to,
        PrintAuditAction action,
        string? reason,
        string? error = null,
        string? zplHash = null,
        ResolvedPrinterRoute? route = null)
    {
        if (_printAuditStore is null || string.IsNullOrWhiteSpace(_currentJobId))
            return;

        // Only a short SHA-256 hash of the row's raw code is written to the entry, not the code
        // itself.
        var rawCode = PrintHashHelper.GetRawCode(item.Row);
        var entry = new PrintAuditEntry
        {
            JobId = _currentJobId,
            LabelKey = to.LabelKey,
            PrintOrder = item.PrintOrder,
            Kind = item.Kind,
            DisplayName = item.DisplayName,
            SourceNo = item.Row.No,
            Action = action,
            FromStatus = from,
            ToStatus = to.Status,
            OperatorName = _session.UserName,
            Reason = reason ?? string.Empty,
            ErrorMessage = error ?? string.Empty,
            PrinterPurpose = route?.Purpose.ToString() ?? to.PrinterPurpose,
            PrinterSlot = route?.Slot.ToString() ?? to.PrinterSlot,
            PrinterName = route?.DisplayName ?? to.PrinterName,
            PrinterIp = route?.IpAddress ?? to.PrinterIp,
            PrinterPort = route?.Port ?? to.PrinterPort,
            RawCodeHash = PrintHashHelper.Sha256Short(rawCode),
            ZplHash = zplHash ?? string.Empty,
            ReprintCount = to.ReprintCount
        };

        // An audit write failure is only logged, so it never undoes a saved state or stops printing.
        try { await _printAuditStore.AppendAsync(entry, CancellationToken.None).ConfigureAwait(true); }
        catch (Exception ex) { Log("PrintAudit yazılamadı: " + ex.Message); }
    }

    /// <summary>
    /// Takes every item in the plan, using GetOrCreateState so that items with no record yet still
    /// get a state. For example, with orders 1 and 2 SentLocked, 3 Sending, and 4 and 5 Ready, it
    /// gives LastConfirmedPrintOrder 2, NextReadyPrintOrder 4, LastKnownPrintOrder 5 and
    /// RecoveryPending true.
    /// </summary>
    private async Task SaveActiveJobSnapshotAsync(ImportWizardResult result, string cachedDataFilePath, string note)
    {
        if (_activeJobStore is null || string.IsNullOrWhiteSpace(_currentJobId))
            return;

        var states = result.SequencePlan.Items
            .Select(item => GetOrCreateState(item, BuildLabelKey(item)))
            .ToList();
        var now = DateTimeOffset.UtcNow;
        // Reprinted counts as confirmed, the same as SentLocked, both here and in SentLockedCount.
        var confirmedOrders = states
            .Where(x => x.Status is PrintLabelStatus.SentLocked or PrintLabelStatus.Reprinted)
            .Select(x => x.PrintOrder)
            .ToList();
        var readyOrders = states
            .Where(x => x.Status == PrintLabelStatus.Ready)
            .Select(x => x.PrintOrder)
            .ToList();
        // A label still in Sending or Reprinting means the printer result is unknown, so any such
        // label sets RecoveryPending.
        var sendingCount = states.Count(x => x.Status is PrintLabelStatus.Sending or PrintLabelStatus.Reprinting);
        // The cached copy is hashed when it exists; otherwise the hash falls back to the original
        // data file path.
        var hashSourcePath = File.Exists(cachedDataFilePath) ? cachedDataFilePath : result.DataFilePath;

        var snapshot = new ActivePrintJobSnapshot
        {
            JobId = _currentJobId,
            OriginalFilePath = result.OriginalFilePath,
            DataFilePath = result.DataFilePath,
            CachedDataFilePath = cachedDataFilePath,
            SourceFileName = Path.GetFileName(result.DataFilePath),
            SourceFileHash = ActivePrintJobStore.ComputeFileHashShort(hashSourcePath),
            KoliIcerigi = result.SequencePlan.KoliIcerigi,
            KoliKopyaAdedi = result.SequencePlan.KoliKopyaAdedi,
            KoliPrintOrderMode = result.SequencePlan.KoliPrintOrderMode,
            ProductPrinterSlot = _hardwareDocumentCache.Routing.ProductPrinterSlot.ToString(),
            ProductPrinterName = BuildSnapshotPrinterName(_hardwareDocumentCache, PrinterDevicePurpose.Product),
            ProductPrinterEndpoint = BuildSnapshotPrinterEndpoint(_hardwareDocumentCache, PrinterDevicePurpose.Product),
            BoxPrinterSlot = _hardwareDocumentCache.Routing.BoxPrinterSlot.ToString(),
            BoxPrinterName = BuildSnapshotPrinterName(_hardwareDocumentCache, PrinterDevicePurpose.Box),
            BoxPrinterEndpoint = BuildSnapshotPrinterEndpoint(_hardwareDocumentCache, PrinterDevicePurpose.Box),
            ProductCount = result.ProductCount,
            BoxCount = result.BoxCount,
            TotalPrintCount = result.TotalPrintCount,
            ReadyCount = states.Count(x => x.Status == PrintLabelStatus.Ready),
            SendingCount = sendingCount,
            SentLockedCount = states.Count(x => x.Status is PrintLabelStatus.SentLocked or PrintLabelStatus.Reprinted),
            SuspectCount = states.Count(x => x.Status == PrintLabelStatus.Suspect),
            FaultyCount = states.Count(x => x.Status == PrintLabelStatus.Faulty),
            ReprintAllowedCount = states.Count(x => x.Status == PrintLabelStatus.ReprintAllowed),
            LastConfirmedPrintOrder = confirmedOrders.Count == 0 ? 0 : confirmedOrders.Max(),
            NextReadyPrintOrder = readyOrders.Count == 0 ? 0 : readyOrders.Min(),
            LastKnownPrintOrder = states.Count == 0 ? 0 : states.Max(x => x.PrintOrder),
            RecoveryPending = sendingCount > 0,
            LoadedAtUtc = now,
            LastUpdatedAtUtc = now,
            LastRecoveryAtUtc = note.Contains("recovery", StringComparison.OrdinalIgnoreCase) ? now : null,
            LastRecoveryNote = note
        };

        await _activeJobStore.SaveActiveAsync(snapshot, CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Throws before anything changes when the action needs a reason and none was given, so a
    /// missing reason leaves the map, grid and stores untouched.
    /// </summary>
    private async Task UpdateStateAsync(
        PrintSequenceItem item,
        PrintStateRecord oldState,
        PrintLabelStatus targetStatus,
        PrintAuditAction action,
        string? reason,
        string? error = null,
        string? zplHash = null,
        ResolvedPrinterRoute? route = null)
    {
        if (PrintStatusRules.RequiresReason(action) && string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Bu işlem için sebep zorunludur.");

        // Reason and error are always overwritten, so an update with no error clears the previous
        // LastError. A blank zplHash keeps the old hash, and a null route keeps the old printer
        // fields.
        var newState = oldState with
        {
            Status = targetStatus,
            LastReason = reason ?? string.Empty,
            LastError = error ?? string.Empty,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            PrinterPurpose = route?.Purpose.ToString() ?? oldState.PrinterPurpose,
            PrinterSlot = route?.Slot.ToString() ?? oldState.PrinterSlot,
            PrinterName = route?.DisplayName ?? oldState.PrinterName,
            PrinterIp = route?.IpAddress ?? oldState.PrinterIp,
            PrinterPort = route?.Port ?? oldState.PrinterPort,
            ZplHash = string.IsNullOrWhiteSpace(zplHash) ? oldState.ZplHash : zplHash!
        };

        // The in-memory map and the grid change before any save. A failed save therefore leaves
        // the screen showing the new state.
        _printStates[oldState.LabelKey] = newState;
        ApplyStateToGrid(item.PrintOrder, newState);

        await SavePrintStatesAsync().ConfigureAwait(true);
        // Passes newState.ZplHash instead of the argument, so the audit entry carries the kept
        // hash when no new one was supplied.
        await AppendAuditAsync(item, oldState.Status, newState, action, reason, error, newState.ZplHash, route).ConfigureAwait(true);
        await SaveActiveJobSnapshotAsync($"Durum güncellendi: {item.PrintOrder} => {targetStatus}").ConfigureAwait(true);
    }
}
