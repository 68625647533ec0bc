/*
 * Handles recovery of an interrupted print job and keeps the per-label print-state dictionary, the
 * sequence grid and the remaining-count label in step. TryRecoverActiveJobAsync reads the stored
 * active-job snapshot, asks the operator, and reloads the data file with the snapshot passed
 * along. MarkInFlightStatesSuspectOnRecoveryAsync turns labels left in Sending or Reprinting into
 * Suspect, audits each one and saves. _printStates is the shared state: GetOrCreateState fills or
 * migrates its entries, LoadPrintStatesAsync and SavePrintStatesAsync move it to and from the
 * store for _currentJobId, and ApplyStateToGrid pushes a record onto its grid row, pinning printed
 * rows to the top.
 */
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Startup;
using RalroRo.Printing.Zebra.Templates;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// When forcePrompt is true, an info box appears even if no snapshot exists, and the note about
    /// in-flight labels is left out of the question; with no store the method does nothing.
    /// </summary>
    private async Task TryRecoverActiveJobAsync(bool forcePrompt)
    {
        if (_activeJobStore is null)
        {
            return;
        }

        ActivePrintJobSnapshot? activeSnapshot;
        // A failed snapshot read is logged and recovery is abandoned instead of propagating, so
        // the caller continues normally.
        try
        {
            activeSnapshot = await _activeJobStore.LoadActiveAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log("Aktif iş snapshot okunamadı: " + ex.Message);
            return;
        }

        // A snapshot with a blank JobId counts the same as no snapshot.
        if (activeSnapshot is null || string.IsNullOrWhiteSpace(activeSnapshot.JobId))
        {
            await AppendStartupAsync(StartupBootStage.ActiveJobSnapshotChecked, "Kayıtlı aktif iş bulunamadı.").ConfigureAwait(true);
            if (forcePrompt)
            {
                MessageBox.Show(this, "Kayıtlı aktif iş bulunamadı.", "Aktif İş", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }

        // Nothing is deleted on this path; the snapshot stays in the store and the operator has to
        // pick the data file again.
        if (!activeSnapshot.HasUsableSourceFile())
        {
            await AppendStartupAsync(StartupBootStage.ActiveJobSnapshotChecked, "Aktif iş snapshot var ancak kaynak veri dosyası bulunamadı: " + activeSnapshot.JobId).ConfigureAwait(true);
            MessageBox.Show(this,
                "Aktif iş snapshot var ancak kaynak veri dosyası bulunamadı. Print-state/audit silinmedi; veri dosyası tekrar seçilmeli.",
                "Aktif iş dosyası eksik",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            Log("Aktif iş kaynak dosyası eksik: " + activeSnapshot.JobId);
            return;
        }

        await AppendStartupAsync(StartupBootStage.CheckingActiveJobSnapshot, "Aktif iş bulundu: " + activeSnapshot.JobId).ConfigureAwait(true);
        // Counts use N0 so large totals show group separators, e.g. 12345 becomes "12,345" under
        // an English culture.
        var prompt = "Önceki aktif iş bulundu." + Environment.NewLine + Environment.NewLine +
                     "Dosya: " + activeSnapshot.SourceFileName + Environment.NewLine +
                     $"Toplam Baskı: {activeSnapshot.TotalPrintCount:N0}" + Environment.NewLine +
                     $"Son Kesin Gönderilen: {activeSnapshot.LastConfirmedPrintOrder}" + Environment.NewLine +
                     $"Sıradaki Hazır: {activeSnapshot.NextReadyPrintOrder}" + Environment.NewLine +
                     $"Şüpheli: {activeSnapshot.SuspectCount:N0}" + Environment.NewLine + Environment.NewLine +
                     "Bu işi güvenli şekilde geri yüklemek istiyor musunuz?";
        // The in-flight note is added only when forcePrompt is false.
        if (!forcePrompt)
        {
            prompt += Environment.NewLine + Environment.NewLine +
                      "Not: Gönderiliyor/Tekrar Yazdırılıyor durumunda kalan etiketler otomatik Şüpheli yapılır; otomatik tekrar basılmaz.";
        }

        var answer = MessageBox.Show(this, prompt, "Aktif İşi Güvenli Devam", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any result other than Yes, including closing the box, skips the restore and leaves the
        // snapshot as it is.
        if (answer != DialogResult.Yes)
        {
            await AppendStartupAsync(StartupBootStage.ActiveJobSnapshotChecked, "Aktif iş geri yükleme kullanıcı tarafından atlandı: " + activeSnapshot.JobId).ConfigureAwait(true);
            Log("Aktif iş geri yükleme kullanıcı tarafından atlandı.");
            return;
        }

        await AppendStartupAsync(StartupBootStage.RestoringActiveJob, "Aktif iş güvenli geri yükleme başladı: " + activeSnapshot.JobId).ConfigureAwait(true);
        // ResolveBestSourceFile chooses the path, and the snapshot itself goes to
        // LoadDataFileAsync as recoverySnapshot with remember set to false.
        var loadPath = activeSnapshot.ResolveBestSourceFile();
        await LoadDataFileAsync(loadPath, remember: false, recoverySnapshot: activeSnapshot).ConfigureAwait(true);
        // The Completed stage is written only after the load returns; no reprint is started here.
        await AppendStartupAsync(StartupBootStage.Completed, "Aktif iş güvenli geri yüklendi; otomatik tekrar baskı yapılmadı: " + activeSnapshot.JobId).ConfigureAwait(true);
    }

    /// <summary>
    /// Unlike TryRecoverActiveJobAsync, read errors are not caught here, and a snapshot with a
    /// blank JobId is still displayed.
    /// </summary>
    private async Task ShowActiveJobSnapshotInfoAsync()
    {
        if (_activeJobStore is null)
        {
            return;
        }

        var snapshot = await _activeJobStore.LoadActiveAsync().ConfigureAwait(true);
        if (snapshot is null)
        {
            MessageBox.Show(this, "Kayıtlı aktif iş snapshot bulunamadı.", "Aktif İş", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // LastUpdatedAtUtc uses the "O" round-trip format, so the full ISO 8601 timestamp with
        // offset is shown.
        var info =
            "JobId: " + snapshot.JobId + Environment.NewLine +
            "Dosya: " + snapshot.SourceFileName + Environment.NewLine +
            "Kaynak Hash: " + snapshot.SourceFileHash + Environment.NewLine +
            $"Toplam: {snapshot.TotalPrintCount:N0}" + Environment.NewLine +
            $"Hazır: {snapshot.ReadyCount:N0}" + Environment.NewLine +
            $"Gönderiliyor: {snapshot.SendingCount:N0}" + Environment.NewLine +
            $"Gönderildi/Kilitli: {snapshot.SentLockedCount:N0}" + Environment.NewLine +
            $"Şüpheli: {snapshot.SuspectCount:N0}" + Environment.NewLine +
            $"Hatalı Baskı: {snapshot.FaultyCount:N0}" + Environment.NewLine +
            $"Tekrar İzinli: {snapshot.ReprintAllowedCount:N0}" + Environment.NewLine +
            $"Ürün Yazıcısı: {snapshot.ProductPrinterSlot} {snapshot.ProductPrinterName} {snapshot.ProductPrinterEndpoint}" + Environment.NewLine +
            $"Koli Yazıcısı: {snapshot.BoxPrinterSlot} {snapshot.BoxPrinterName} {snapshot.BoxPrinterEndpoint}" + Environment.NewLine +
            $"Son Kesin Gönderilen: {snapshot.LastConfirmedPrintOrder}" + Environment.NewLine +
            $"Sıradaki Hazır: {snapshot.NextReadyPrintOrder}" + Environment.NewLine +
            $"Son Güncelleme UTC: {snapshot.LastUpdatedAtUtc:O}" + Environment.NewLine +
            "Recovery Notu: " + snapshot.LastRecoveryNote;

        MessageBox.Show(this, info, "Aktif İş Snapshot", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task MarkInFlightStatesSuspectOnRecoveryAsync(ActivePrintJobSnapshot? snapshot)
    {
        if (_importResult is null)
        {
            return;
        }

        // Only items in the current sequence plan are checked, each looked up by its stable label
        // key; items with no stored state, and stored states for labels outside the plan, are left
        // untouched.
        var candidates = _importResult.SequencePlan.Items
            .Select(item => new { Item = item, LabelKey = BuildLabelKey(item) })
            .Where(x => _printStates.TryGetValue(x.LabelKey, out var state) &&
                        (state.Status == PrintLabelStatus.Sending || state.Status == PrintLabelStatus.Reprinting))
            .ToList();

        // With no open sends, nothing is changed, audited or saved.
        if (candidates.Count == 0)
        {
            Log("Recovery kontrolü: açık gönderim yok.");
            return;
        }

        foreach (var candidate in candidates)
        {
            var oldState = _printStates[candidate.LabelKey];
            // The with-copy keeps every other field, such as reprint count and ZPL hash, and only
            // replaces status, reason, error and timestamp.
            var newState = oldState with
            {
                Status = PrintLabelStatus.Suspect,
                LastReason = "Program açılış recovery: önceki oturumda gönderim/tcp sonucu belirsiz kaldı",
                LastError = "FAZ28A recovery",
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            _printStates[candidate.LabelKey] = newState;
            ApplyStateToGrid(candidate.Item.PrintOrder, newState);
            // The old status is passed as the previous one, so the audit trail records Sending or
            // Reprinting going to Suspect.
            await AppendAuditAsync(candidate.Item, oldState.Status, newState, PrintAuditAction.MarkSuspect, newState.LastReason, newState.LastError, newState.ZplHash).ConfigureAwait(true);
        }

        // One save covers all changed records after the loop.
        await SavePrintStatesAsync().ConfigureAwait(true);
        Log($"Recovery: {candidates.Count:N0} açık gönderim Şüpheli yapıldı. Otomatik tekrar baskı yapılmadı.");
    }

    /// <summary>
    /// Does nothing unless an import, a store and a current job id all exist.
    /// </summary>
    private async Task SaveActiveJobSnapshotAsync(string note)
    {
        if (_importResult is null || _activeJobStore is null || string.IsNullOrWhiteSpace(_currentJobId))
        {
            return;
        }

        var existing = await _activeJobStore.LoadActiveAsync().ConfigureAwait(true);
        // The cached path from the stored snapshot is reused only when it belongs to the same job
        // by ordinal comparison; e.g. stored JobId "A" with current "B" falls back to the import's
        // DataFilePath.
        var cachedPath = existing is not null && string.Equals(existing.JobId, _currentJobId, StringComparison.Ordinal)
            ? existing.CachedDataFilePath
            : _importResult.DataFilePath;

        await SaveActiveJobSnapshotAsync(_importResult, cachedPath, note).ConfigureAwait(true);
    }

    /// <summary>
    /// Any mode other than AfterProducts gets the "first position" text.
    /// </summary>
    private static string GetKoliPrintOrderModeDisplayText(KoliPrintOrderMode mode)
    {
        return mode == KoliPrintOrderMode.AfterProducts
            ? "Koli üründen sonra bas"
            : "Koli 1. sırada bas";
    }

    private string BuildLabelKey(PrintSequenceItem item)
    {
        // Keys are derived from _currentJobId plus the item, so the same row under another job id
        // gets a different key.
        return PrintHashHelper.BuildLabelKey(_currentJobId, item);
    }

    private string BuildLegacyPrintOrderLabelKey(PrintSequenceItem item)
    {
        return PrintHashHelper.BuildLegacyPrintOrderLabelKey(_currentJobId, item);
    }

    /// <summary>
    /// Three cases in order: an existing record under the stable key, a record under the legacy
    /// print-order key that is migrated, or a fresh record; each result is stored in _printStates.
    /// </summary>
    private PrintStateRecord GetOrCreateState(PrintSequenceItem item, string labelKey)
    {
        if (_printStates.TryGetValue(labelKey, out var existing))
        {
            // The raw-code hash is recomputed on every call so a changed source row is noticed
            // even when order and name match.
            var currentHash = PrintHashHelper.Sha256Short(PrintHashHelper.GetRawCode(item.Row));
            // Only order, name, range and hash trigger a refresh; status, reprint count and error
            // are kept, while SourceNo and SourceRowIndex are updated alongside without being
            // compared.
            if (existing.PrintOrder != item.PrintOrder ||
                !string.Equals(existing.DisplayName, item.DisplayName, StringComparison.Ordinal) ||
                !string.Equals(existing.RangeText, item.RangeText, StringComparison.Ordinal) ||
                !string.Equals(existing.RawCodeHash, currentHash, StringComparison.Ordinal))
            {
                existing = existing with
                {
                    PrintOrder = item.PrintOrder,
                    DisplayName = item.DisplayName,
                    RangeText = item.RangeText,
                    SourceNo = item.Row.No,
                    SourceRowIndex = item.Row.SourceRowIndex,
                    RawCodeHash = currentHash,
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                };
                // Records are immutable, so the updated copy must be written back to the
                // dictionary.
                _printStates[labelKey] = existing;
            }

            return existing;
        }

        var legacyKey = BuildLegacyPrintOrderLabelKey(item);
        // When the legacy key equals the stable key, the first lookup already missed it, so the
        // legacy branch is skipped.
        if (!string.Equals(legacyKey, labelKey, StringComparison.Ordinal) &&
            _printStates.TryGetValue(legacyKey, out var legacy))
        {
            var migrated = legacy with
            {
                LabelKey = labelKey,
                PrintOrder = item.PrintOrder,
                DisplayName = item.DisplayName,
                RangeText = item.RangeText,
                SourceNo = item.Row.No,
                SourceRowIndex = item.Row.SourceRowIndex,
                RawCodeHash = PrintHashHelper.Sha256Short(PrintHashHelper.GetRawCode(item.Row)),
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            // The legacy entry is removed before the migrated one is added, so one label never has
            // two records.
            _printStates.Remove(legacyKey);
            _printStates[labelKey] = migrated;
            Log($"FAZ37A: Eski PrintOrder bağımlı label key güvenli stabil key'e taşındı. Sıra={item.PrintOrder}");
            return migrated;
        }

        // A new record is stored at once, so later calls return the same instance.
        var created = PrintStateRecord.FromItem(_currentJobId, labelKey, item);
        _printStates[labelKey] = created;
        return created;
    }

    private async Task LoadPrintStatesAsync(string jobId)
    {
        // Cleared first, so a missing store or an empty load never leaves records from a previous
        // job behind.
        _printStates.Clear();
        if (_printStateStore is null)
        {
            return;
        }

        var loaded = await _printStateStore.LoadAsync(jobId).ConfigureAwait(true);
        foreach (var pair in loaded)
        {
            // Loaded pairs are copied in under their stored keys; no legacy migration happens
            // here, only later in GetOrCreateState.
            _printStates[pair.Key] = pair.Value;
        }
        Log($"Print-state yüklendi. JobId={jobId}, Kayıt={_printStates.Count:N0}");
    }

    private async Task SavePrintStatesAsync()
    {
        // Without a store or a job id, in-memory changes are not persisted.
        if (_printStateStore is null || string.IsNullOrWhiteSpace(_currentJobId))
        {
            return;
        }

        // The whole set of values is written for the job each time, not only the changed records.
        await _printStateStore.SaveAsync(_currentJobId, _printStates.Values).ConfigureAwait(true);
    }

    private void ApplyStateToGrid(int printOrder, PrintStateRecord state)
    {
        // The grid row is matched by Sira equal to printOrder; if none matches, nothing changes,
        // not even the remaining-count label.
        var current = _sequenceRows.FirstOrDefault(x => x.Sira == printOrder);
        if (current is null)
        {
            return;
        }

        current.ApplyStatus(state.Status, state.ReprintCount, state.LastError);

        // Printed and Reprinted rows are registered and moved to the top with that row selected;
        // other statuses only repaint.
        if (IsOperatorPrintedTopStatus(state.Status))
        {
            RegisterOperatorPrintedTopOrder(printOrder);
            ReorderSequenceRowsForOperatorTracking(printOrder, true);
        }
        else
        {
            _sequenceGrid.Refresh();
        }
        // The remaining-count label is recomputed after every applied state.
        UpdateRemainingUnprintedStatus();
    }

    private static bool IsOperatorPrintedTopStatus(PrintLabelStatus status)
    {
        return status == PrintLabelStatus.Printed || status == PrintLabelStatus.Reprinted;
    }

    private void RegisterOperatorPrintedTopOrder(int printOrder)
    {
        // Non-positive and already-listed orders are ignored, so list position reflects first
        // registration and sets the top ordering.
        if (printOrder <= 0 || _operatorPrintedTopOrders.Contains(printOrder))
        {
            return;
        }

        _operatorPrintedTopOrders.Add(printOrder);
    }

    private void ReorderSequenceRowsForOperatorTracking(int? selectOrder, bool keepSelection)
    {
        if (_sequenceRows.Count <= 1)
        {
            return;
        }

        // An explicit selectOrder wins; otherwise the currently selected row is kept when
        // keepSelection is true.
        var preservedOrder = selectOrder;
        if (preservedOrder is null && keepSelection && _sequenceGrid.CurrentRow?.DataBoundItem is ProductionSequenceGridRow selectedRow)
        {
            preservedOrder = selectedRow.Sira;
        }

        var currentRows = _sequenceRows.ToList();
        // Printed rows not yet registered are appended in ascending Sira, after orders registered
        // earlier.
        foreach (var row in currentRows
                     .Where(x => IsOperatorPrintedTopStatus(x.Status))
                     .OrderBy(x => x.Sira))
        {
            RegisterOperatorPrintedTopOrder(row.Sira);
        }

        var visibleOrders = currentRows.Select(x => x.Sira).ToHashSet();
        // Orders whose rows are no longer in the grid are dropped so they cannot affect the
        // ordering.
        _operatorPrintedTopOrders.RemoveAll(x => !visibleOrders.Contains(x));

        var topOrderIndex = _operatorPrintedTopOrders
            .Select((order, index) => new { order, index })
            .ToDictionary(x => x.order, x => x.index);

        // Registered rows come first in registration order, then the rest by Sira; e.g. rows 1 to
        // 5 with top orders [4, 2] become 4, 2, 1, 3, 5.
        var preservedRows = currentRows
            .OrderBy(x => topOrderIndex.ContainsKey(x.Sira) ? 0 : 1)
            .ThenBy(x => topOrderIndex.TryGetValue(x.Sira, out var index) ? index : x.Sira)
            .ToList();

        var alreadyInOrder = currentRows
            .Select(x => x.Sira)
            .SequenceEqual(preservedRows.Select(x => x.Sira));
        // When the order is unchanged, a repaint is enough and the list is not rebuilt.
        if (alreadyInOrder)
        {
            _sequenceGrid.Refresh();
            return;
        }

        // Change events are suppressed while rebuilding, and the finally block always re-enables
        // them and raises one reset, even if adding throws.
        _sequenceRows.RaiseListChangedEvents = false;
        try
        {
            _sequenceRows.Clear();
            foreach (var row in preservedRows)
            {
                _sequenceRows.Add(row);
            }
        }
        finally
        {
            _sequenceRows.RaiseListChangedEvents = true;
            _sequenceRows.ResetBindings();
        }

        // Reselection happens only for a positive order, using Preserve scrolling.
        if (preservedOrder is > 0)
        {
            SelectSequenceRowByOrder(preservedOrder.Value, SequenceScrollMode.Preserve);
        }
    }

    private void UpdateRemainingUnprintedStatus()
    {
        // Without an import or with an empty plan, the label shows a dash instead of counts.
        if (_importResult is null || _importResult.SequencePlan.Items.Count == 0)
        {
            _remainingUnprintedLabel.Text = "Yazdırılmamış: -";
            return;
        }

        var remainingItems = _importResult.SequencePlan.Items
            .Where(x =>
            {
                // GetOrCreateState may add or migrate entries in _printStates as a side effect of
                // counting.
                var state = GetOrCreateState(x, BuildLabelKey(x));
                return PrintStatusRules.CanNormalPrint(state.Status);
            })
            .ToList();

        var remainingProducts = remainingItems.Count(x => x.Kind == PrintSequenceItemKind.Product);
        var remainingKoli = remainingItems.Count(x => x.Kind == PrintSequenceItemKind.Koli);

        // The search starts one past the last normal print, else at the current order; e.g. last
        // cursor 7 searches from 8, and if nothing is printable from there it wraps to order 1.
        var cursor = _lastNormalPrintCursorOrder > 0
            ? _lastNormalPrintCursorOrder + 1
            : CurrentPrintOrderOrDefault();
        var next = ResolveNextPrintableItemFrom(cursor, includeStart: true) ?? ResolveNextPrintableItemFrom(1, includeStart: true);
        var nextText = next is null ? "Yok" : $"{next.PrintOrder} - {next.DisplayName}";

        _remainingUnprintedLabel.Text =
            $"Yazdırılmamış: {remainingItems.Count:N0} | Ürün: {remainingProducts:N0} | Koli: {remainingKoli:N0} | Sıradaki: {nextText}";
    }

    private void PaintSequenceRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _sequenceGrid.Rows.Count)
        {
            return;
        }

        if (_sequenceGrid.Rows[rowIndex].DataBoundItem is not ProductionSequenceGridRow row)
        {
            return;
        }

        var gridRow = _sequenceGrid.Rows[rowIndex];
        var style = gridRow.DefaultCellStyle;
        // Each status maps to a fixed background, Sending and Reprinting share one blue, any other
        // status is white, and the text color is always the same dark gray.
        style.BackColor = row.Status switch
        {
            PrintLabelStatus.Printed => Color.FromArgb(218, 245, 224),
            PrintLabelStatus.Suspect => Color.FromArgb(255, 242, 183),
            PrintLabelStatus.Faulty => Color.FromArgb(255, 214, 214),
            PrintLabelStatus.ReprintAllowed => Color.FromArgb(232, 220, 255),
            PrintLabelStatus.Sending or PrintLabelStatus.Reprinting => Color.FromArgb(210, 232, 255),
            PrintLabelStatus.SentTcpUnconfirmed => Color.FromArgb(255, 226, 200),
            _ => Color.White
        };
        gridRow.DefaultCellStyle.ForeColor = Color.FromArgb(35, 35, 35);
    }

    private void OpenDataFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        // The folder is created first so the shell always opens an existing directory; only launch
        // failures are caught and logged.
        Directory.CreateDirectory(folder);
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log("Klasör açılamadı: " + ex.Message);
        }
    }

    private async Task PrintSpecialTestLabelAsync(LabelType labelType, LabelTemplate template, ILabelRow row)
    {
        // The shared flag blocks a test print while another print flow runs; it is reset in
        // finally even when the core print throws.
        if (_printFlowRunning)
        {
            throw new InvalidOperationException("Başka bir yazdırma akışı devam ederken test baskısı başlatılamaz.");
        }

        _printFlowRunning = true;
        try
        {
            await PrintSpecialTestLabelCoreAsync(labelType, template, row).ConfigureAwait(true);
        }
        finally
        {
            _printFlowRunning = false;
        }
    }

    // Satırın yüklü iş/dosyadaki damgası alınır; dönen eylem, damga değiştiyse
    // eski referansla etiket gönderilmemesi için hata fırlatır.
    private Action CaptureLoadedPrintSource(ILabelRow row)
    {
        var stamp = LoadedPrintSource.Require(_currentJobId, _importResult?.ImportedRows, row);
        return () =>
        {
            // The stamp is taken again at call time from the then-current job id and imported rows
            // and compared with the captured value.
            if (LoadedPrintSource.Require(_currentJobId, _importResult?.ImportedRows, row) != stamp)
                throw new ZplBuildException(
                    "Yüklü iş / dosya değişti. Eski etiket gönderilmedi.");
        };
    }
}
