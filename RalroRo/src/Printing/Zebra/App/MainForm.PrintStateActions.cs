/*
 * Tracks and changes the print state of each label in the active job, working from rows selected
 * in the production grid. It can mark rows, open them for reprint, mark the latest sends as
 * suspect, reset rows to ready, show audit history, and choose which sequence items a print run
 * covers. Grid rows are matched by print order to the import result's sequence-plan items, so
 * nothing runs before an import is loaded. State is read through GetOrCreateState and
 * BuildLabelKey, then written either through UpdateStateAsync or through the reset loop, with one
 * audit entry per item. It also keeps a disk snapshot of the last ZPL sent.
 */
using System.Text;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Writes three files into the last-zpl folder under the runtime root. The first is a copy
    /// named from the time, the four-digit print order (7 becomes 0007), the kind and the hash. The
    /// second is LAST_SENT_ZPL.zpl. The third is an info text with template geometry, route and key
    /// ZPL lines. Any exception is logged and swallowed, so a write failure does not reach the
    /// caller.
    /// </summary>
    private void SaveLastZplSnapshot(string zpl, PrintSequenceItem item, ResolvedPrinterRoute route, string zplHash, LabelTemplate template)
    {
        try
        {
            var root = Path.Combine(_dataPaths.RuntimeRoot, "last-zpl");
            Directory.CreateDirectory(root);
            var safeName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{item.PrintOrder:0000}_{item.Kind}_{zplHash}.zpl";
            var filePath = Path.Combine(root, safeName);
            File.WriteAllText(filePath, zpl, System.Text.Encoding.UTF8);
            // This file is overwritten on each call, so it holds only the latest ZPL; nothing here
            // deletes the timestamped copies.
            File.WriteAllText(Path.Combine(root, "LAST_SENT_ZPL.zpl"), zpl, System.Text.Encoding.UTF8);

            var infoPath = Path.Combine(root, "LAST_SENT_ZPL_INFO.txt");
            var info =
                $"Time={DateTimeOffset.Now:O}{Environment.NewLine}" +
                $"Order={item.PrintOrder}{Environment.NewLine}" +
                $"Kind={item.Kind}{Environment.NewLine}" +
                $"Display={item.DisplayName}{Environment.NewLine}" +
                $"TemplateSizeMm={template.LabelWidthMm:0.##}x{template.LabelHeightMm:0.##}{Environment.NewLine}" +
                $"Dpi={template.Dpi}{Environment.NewLine}" +
                $"PrintOffsetMm={template.GlobalOffsetXMm:0.##}/{template.GlobalOffsetYMm:0.##}{Environment.NewLine}" +
                $"FirstStartOffsetMm={template.PhysicalPrintOffsetXMm:0.##}/{template.PhysicalPrintOffsetYMm:0.##}{Environment.NewLine}" +
                $"EffectiveZplHomeMm={ZplGeometryCalculator.EffectivePrintOriginXMm(template):0.##}/{ZplGeometryCalculator.EffectivePrintOriginYMm(template):0.##}{Environment.NewLine}" +
                $"MediaLabelTopMm={template.MediaLabelTopMm:0.##}{Environment.NewLine}" +
                $"PrintMarginMm={template.PrintMarginMm:0.##}{Environment.NewLine}" +
                $"AutoFitCodeModuleToElementArea={template.AutoFitCodeModuleToElementArea}{Environment.NewLine}" +
                $"SavedProfile={GetLabelTypeDisplay(template.LabelType)}{Environment.NewLine}" +
                $"Printer={route.DisplayText}{Environment.NewLine}" +
                $"Hash={zplHash}{Environment.NewLine}" +
                $"File={filePath}{Environment.NewLine}" +
                $"CriticalZpl={ExtractCriticalZplLines(zpl)}{Environment.NewLine}";
            File.WriteAllText(infoPath, info, System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Log("Raw ZPL kayıt uyarısı: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns trimmed lines that start with one of the listed command or marker prefixes, keeps at
    /// most 80 of them, and joins them with " | " so they fit on one info-file line; empty or
    /// whitespace input gives an empty string.
    /// </summary>
    private static string ExtractCriticalZplLines(string zpl)
    {
        if (string.IsNullOrWhiteSpace(zpl))
        {
            return string.Empty;
        }

        var prefixes = new[] { "^PW", "^LL", "^LT", "^LH", "^LS", "^PO", "^FO", "^BY", "^BC", "^BX", "^FD", "~SD", "^PR", "^FW", "^FX JT-ZEBRA-GEOMETRY", "^FX JT-ZEBRA-FAZ204", "^FX JT-ZEBRA-FAZ205", "^FX JT-ZEBRA-FAZ207", "^FX JT-ZEBRA-FAZ208" };
        // CRLF is replaced first so it becomes one newline and not two; the lone-CR pass then
        // covers bare CR endings. Matching is ordinal and prefix-only, so "^FO50,50" matches
        // "^FO".
        var lines = zpl
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0)
            .Where(line => prefixes.Any(prefix => line.StartsWith(prefix, StringComparison.Ordinal)))
            .Take(80);

        return string.Join(" | ", lines);
    }

    /// <summary>
    /// Lazily yields plan items whose print order matches a selected bound row's Sira, in plan
    /// order and not selection order. Rows not bound to a ProductionSequenceGridRow are ignored;
    /// callers use ToList to take one snapshot.
    /// </summary>
    private IEnumerable<PrintSequenceItem> GetSelectedItems()
    {
        if (_importResult is null)
        {
            yield break;
        }

        var orders = _sequenceGrid.SelectedRows
            .Cast<DataGridViewRow>()
            .Select(x => x.DataBoundItem as ProductionSequenceGridRow)
            .Where(x => x is not null)
            .Select(x => x!.Sira)
            .Distinct()
            .OrderBy(x => x)
            .ToHashSet();

        foreach (var item in _importResult.SequencePlan.Items.Where(x => orders.Contains(x.PrintOrder)))
        {
            yield return item;
        }
    }

    /// <summary>
    /// Asks once for a mandatory reason; cancelling or leaving it empty changes nothing. Each item
    /// whose transition is not allowed is skipped and logged, but Suspect and Rejected bypass the
    /// transition check.
    /// </summary>
    private async Task MarkSelectedAsync(PrintLabelStatus targetStatus, PrintAuditAction action)
    {
        var selected = GetSelectedItems().ToList();
        if (selected.Count == 0)
        {
            return;
        }

        var reason = ReprintReasonDialog.Ask(this, PrintStatusRules.ToDisplayText(targetStatus), $"{selected.Count} satır {PrintStatusRules.ToDisplayText(targetStatus)} yapılacak. Sebep zorunludur.");
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        foreach (var item in selected)
        {
            var key = BuildLabelKey(item);
            var before = GetOrCreateState(item, key);
            if (!PrintStatusRules.CanTransition(before.Status, targetStatus) && targetStatus != PrintLabelStatus.Suspect && targetStatus != PrintLabelStatus.Rejected)
            {
                Log($"Durum değişimi atlandı: {item.DisplayName} {before.Status} -> {targetStatus}");
                continue;
            }

            // The existing ZPL hash is carried forward, since marking sends no new ZPL.
            await UpdateStateAsync(item, before, targetStatus, action, reason, string.Empty, before.ZplHash);
        }
    }

    /// <summary>
    /// Items whose current status does not allow reprint are reported in one warning and left out.
    /// A reason is asked for only if valid items remain, and those move to ReprintAllowed.
    /// </summary>
    private async Task AllowSelectedReprintAsync()
    {
        var selected = GetSelectedItems().ToList();
        if (selected.Count == 0)
        {
            return;
        }

        var invalid = selected.Where(x => !PrintStatusRules.CanAllowReprint(GetOrCreateState(x, BuildLabelKey(x)).Status)).ToList();
        if (invalid.Count > 0)
        {
            MessageBox.Show(this, $"{invalid.Count} satır tekrar iznine uygun değil. Yalnızca Gönderildi/Kilitli, Şüpheli, Hatalı Baskı veya Hatalı durumlar açılabilir.", "Tekrar izni engellendi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        var valid = selected.Except(invalid).ToList();
        if (valid.Count == 0)
        {
            return;
        }

        var reason = ReprintReasonDialog.Ask(this, "Tekrar Yazdırmaya İzin Ver", $"{valid.Count} satır tekrar yazdırmaya açılacak. Sebep zorunludur.");
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        foreach (var item in valid)
        {
            var before = GetOrCreateState(item, BuildLabelKey(item));
            await UpdateStateAsync(item, before, PrintLabelStatus.ReprintAllowed, PrintAuditAction.AllowReprint, reason, string.Empty, before.ZplHash);
        }
    }

    /// <summary>
    /// Candidates are rows in Sent, Suspect, ReprintAllowed or Failed status, sorted by Sira
    /// descending, so taking the dialog's count picks the highest orders. Example: candidates 12,
    /// 9, 4 with count 2 marks orders 12 and 9 Suspect.
    /// </summary>
    private async Task MarkLastNSuspectAsync()
    {
        if (_importResult is null)
        {
            return;
        }

        var candidates = _sequenceRows
            .Where(x => x.Status is PrintLabelStatus.Sent or PrintLabelStatus.Suspect or PrintLabelStatus.ReprintAllowed or PrintLabelStatus.Failed)
            .OrderByDescending(x => x.Sira)
            .ToList();

        if (candidates.Count == 0)
        {
            MessageBox.Show(this, "Şüpheli işaretlenecek gönderim bulunamadı.", "Son N", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new MarkLastNDialog(candidates.Count);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var selectedOrders = candidates.Take(dialog.Count).Select(x => x.Sira).ToHashSet();
        var items = _importResult.SequencePlan.Items.Where(x => selectedOrders.Contains(x.PrintOrder)).ToList();
        foreach (var item in items)
        {
            var before = GetOrCreateState(item, BuildLabelKey(item));
            await UpdateStateAsync(item, before, PrintLabelStatus.Suspect, PrintAuditAction.MarkSuspect, dialog.Reason, string.Empty, before.ZplHash);
        }

        Log($"Son {items.Count} gönderim Şüpheli yapıldı. Gönderilmedi yapılmadı.");
    }

    /// <summary>
    /// Asks for confirmation with No as the default button; an empty selection shows a message
    /// instead.
    /// </summary>
    private async Task ResetSelectedRowsToReadyAsync()
    {
        var selected = GetSelectedItems().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Gönderilmedi yapılacak satır seçilmedi.", "Seçili Satır", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var confirm = MessageBox.Show(this,
            $"{selected.Count} seçili satır normal basılmamış gibi Hazır/Hayır yapılacak. Yeniden Yazdır audit akışı kullanılmayacak.{Environment.NewLine}{Environment.NewLine}Devam edilsin mi?",
            "Seçili Satırı Gönderilmedi Yap",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        await ResetItemsToReadyAsync(selected, PrintAuditAction.ResetToReady, "Seçili satır gönderilmedi yapıldı");
    }

    /// <summary>
    /// Only items whose state is not Ready are reset, so rows already Ready get no new audit entry.
    /// </summary>
    private async Task ResetAllPrintedRowsToReadyAsync()
    {
        if (_importResult is null)
        {
            return;
        }

        var printed = _importResult.SequencePlan.Items
            .Where(x => GetOrCreateState(x, BuildLabelKey(x)).Status != PrintLabelStatus.Ready)
            .ToList();

        if (printed.Count == 0)
        {
            MessageBox.Show(this, "Kaldırılacak yazdırılmış/işaretli satır yok.", "Tüm Yazdırılanları Kaldır", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var confirm = MessageBox.Show(this,
            $"{printed.Count} satırın Yazdırıldı/Kilitli/Şüpheli/Hatalı/Tekrar bilgisi kaldırılacak ve Hazır/Hayır yapılacak.{Environment.NewLine}{Environment.NewLine}Bu işlem aynı dosyayı sıfırdan başlatmak içindir. Devam edilsin mi?",
            "Tüm Yazdırılanları Kaldır",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        await ResetItemsToReadyAsync(printed, PrintAuditAction.ResetAllToReady, "Tüm yazdırılanlar kaldırıldı");
    }

    /// <summary>
    /// Unlike the method above, this resets every plan item, including ones already Ready, and each
    /// gets a fresh record and an audit entry.
    /// </summary>
    private async Task ResetWholeJobToReadyAsync()
    {
        if (_importResult is null)
        {
            return;
        }

        var confirm = MessageBox.Show(this,
            "Aktif işteki tüm satırlar Hazır/Hayır yapılacak; tekrar sayısı, son hata ve kilit bilgileri temizlenecek." + Environment.NewLine + Environment.NewLine + "Devam edilsin mi?",
            "Tüm İşi Sıfırla",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        await ResetItemsToReadyAsync(_importResult.SequencePlan.Items.ToList(), PrintAuditAction.ResetAllToReady, "Tüm iş sıfırlandı");
    }

    /// <summary>
    /// Replaces each item's state with a fresh record built from the item, with reprint count zero,
    /// an empty hash and error, and no send times. It then drops these orders from the operator's
    /// printed list, saves once, refreshes the remaining count and re-sorts the grid from the
    /// lowest reset order. The early return on an empty list also keeps Min from throwing.
    /// </summary>
    private async Task ResetItemsToReadyAsync(IReadOnlyList<PrintSequenceItem> items, PrintAuditAction action, string reason)
    {
        if (items.Count == 0)
        {
            return;
        }

        foreach (var item in items)
        {
            var key = BuildLabelKey(item);
            var before = GetOrCreateState(item, key);
            var after = PrintStateRecord.FromItem(_currentJobId, key, item) with
            {
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                LastReason = reason,
                LastError = string.Empty,
                ReprintCount = 0,
                ZplHash = string.Empty,
                FirstSentAtUtc = null,
                LastSentAtUtc = null
            };

            _printStates[key] = after;
            ApplyStateToGrid(item.PrintOrder, after);
            // The audit gets the status captured before the overwrite, paired with the new record.
            await AppendAuditAsync(item, before.Status, after, action, reason, string.Empty, string.Empty);
        }

        _operatorPrintedTopOrders.RemoveAll(order => items.Any(x => x.PrintOrder == order));
        // Saving happens once after the loop, so if an audit write throws partway, this call does
        // not save the states already changed in memory.
        await SavePrintStatesAsync();
        await SaveActiveJobSnapshotAsync(reason);
        UpdateRemainingUnprintedStatus();
        ReorderSequenceRowsForOperatorTracking(items.Min(x => x.PrintOrder), true);
        Log($"FAZ208: {items.Count:N0} satır gönderilmedi/Hazır yapıldı. İşlem: {reason}");
    }

    /// <summary>
    /// Filters the job's audit entries to the selected rows' label keys; with no selection, every
    /// entry is shown.
    /// </summary>
    private async Task ShowSelectedAuditAsync()
    {
        if (_printAuditStore is null || string.IsNullOrWhiteSpace(_currentJobId))
        {
            return;
        }

        var selectedKeys = _sequenceGrid.SelectedRows
            .Cast<DataGridViewRow>()
            .Select(x => x.DataBoundItem as ProductionSequenceGridRow)
            .Where(x => x is not null)
            .Select(x => x!.LabelKey)
            .ToHashSet(StringComparer.Ordinal);

        var entries = await _printAuditStore.LoadAsync(_currentJobId);
        var filtered = selectedKeys.Count == 0 ? entries : entries.Where(x => selectedKeys.Contains(x.LabelKey)).ToList();
        using var form = new PrintAuditViewerForm(filtered, "Baskı / Tekrar Baskı Audit Geçmişi");
        form.ShowDialog(this);
    }

    /// <summary>
    /// SingleOrder and Range use the same inclusive FromOrder..ToOrder test, so Range 5..8 yields
    /// the plan's orders 5 through 8. CurrentBoxGroup uses the group bounds passed in, and unknown
    /// kinds include nothing.
    /// </summary>
    private IEnumerable<PrintSequenceItem> ResolvePrintItems(PrintScopeSelection selection, int selectedOrder, (int Start, int End) group)
    {
        if (_importResult is null)
        {
            yield break;
        }

        var source = _importResult.SequencePlan.Items;
        foreach (var item in source)
        {
            var include = selection.Kind switch
            {
                PrintScopeKind.SelectedRow => item.PrintOrder == selectedOrder,
                PrintScopeKind.SingleOrder => item.PrintOrder >= selection.FromOrder && item.PrintOrder <= selection.ToOrder,
                PrintScopeKind.Range => item.PrintOrder >= selection.FromOrder && item.PrintOrder <= selection.ToOrder,
                PrintScopeKind.CurrentBoxGroup => item.PrintOrder >= group.Start && item.PrintOrder <= group.End,
                PrintScopeKind.All => true,
                _ => false
            };

            if (include)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// With no plan items, the group is just the selected order; otherwise the resolver applies the
    /// plan's KoliPrintOrderMode.
    /// </summary>
    private (int StartOrder, int EndOrder) ResolveCurrentGroupRange(int selectedOrder)
    {
        if (_importResult is null || _importResult.SequencePlan.Items.Count == 0)
        {
            return (selectedOrder, selectedOrder);
        }

        return PrintSequenceGroupResolver.ResolveCurrentBoxGroupRange(_importResult.SequencePlan.Items, selectedOrder, _importResult.SequencePlan.KoliPrintOrderMode);
    }

    /// <summary>
    /// Falls back to order 1 when there is no current row or it is not a bound grid row.
    /// </summary>
    private int CurrentPrintOrderOrDefault()
    {
        return _sequenceGrid.CurrentRow?.DataBoundItem is ProductionSequenceGridRow row ? row.Sira : 1;
    }

    /// <summary>
    /// Chooses the order to offer for the next normal print. After an earlier normal print, it
    /// takes the next printable item after the cursor. If there is none, it takes the current row
    /// when its status allows a normal print. Failing that, it takes the first printable item from
    /// the current row onward, and last of all the current order itself.
    /// </summary>
    private int ResolveNormalPrintDefaultOrder()
    {
        if (_importResult is null || _importResult.SequencePlan.Items.Count == 0)
        {
            return CurrentPrintOrderOrDefault();
        }

        var currentOrder = CurrentPrintOrderOrDefault();

        if (_lastNormalPrintCursorOrder > 0)
        {
            // Example: with the cursor at 10 the search starts at 11, and it wraps to 1 if nothing
            // printable follows.
            var next = ResolveNextPrintableItemFrom(_lastNormalPrintCursorOrder + 1, includeStart: true) ?? ResolveNextPrintableItemFrom(1, includeStart: true);
            if (next is not null)
            {
                return next.PrintOrder;
            }
        }

        var selectedItem = _importResult.SequencePlan.Items.FirstOrDefault(x => x.PrintOrder == currentOrder);
        if (selectedItem is not null && PrintStatusRules.CanNormalPrint(GetOrCreateState(selectedItem, BuildLabelKey(selectedItem)).Status))
        {
            return selectedItem.PrintOrder;
        }

        var firstPrintable = ResolveNextPrintableItemFrom(currentOrder, includeStart: true) ?? ResolveNextPrintableItemFrom(1, includeStart: true);

        return firstPrintable?.PrintOrder ?? currentOrder;
    }
}
