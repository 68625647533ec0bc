/*
 * Drives label printing from the imported sequence plan. It chooses which items to print (a scope
 * dialog, the selected rows, the current box group, or a reprint with a reason), tests printer
 * connections, and sends ZPL to Zebra printers over TCP. Every print path ends in
 * PrintItemsSequentiallyAsync, which blocks overlapping runs and hands off to the core method. The
 * core method validates routes, builds all ZPL first, then sends item by item, moving each label
 * to an in-flight state, then to Locked or a failure state, with an audit line and a job snapshot.
 * After a normal run, the grid selection moves on to the next printable label.
 */
using System.ComponentModel;
using System.Text.Json;
using RalroRo.MerkeziLisans;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Shows a summary of the box group around the current print order: the mode, the group bounds,
    /// BOX and product counts, and a listing of its items.
    /// </summary>
    private void ShowCurrentBoxGroupRange()
    {
        if (_importResult is null || _importResult.SequencePlan.Items.Count == 0)
        {
            MessageBox.Show(this, "Koli grubu göstermek için önce veri dosyası yükleyin.", "Koli Grubu", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var selectedOrder = CurrentPrintOrderOrDefault();
        // The group bounds are inclusive at both ends, so a group of 5-12 yields 8 items when
        // every order in between exists.
        var group = ResolveCurrentGroupRange(selectedOrder);
        var groupItems = _importResult.SequencePlan.Items
            .Where(x => x.PrintOrder >= group.StartOrder && x.PrintOrder <= group.EndOrder)
            .ToList();

        var boxes = groupItems.Count(x => x.Kind == PrintSequenceItemKind.Box);
        var products = groupItems.Count(x => x.Kind == PrintSequenceItemKind.Product);
        // The listing is capped at 18 lines, but the BOX and product counts above still cover the
        // whole group.
        var lines = string.Join(Environment.NewLine, groupItems
            .Take(18)
            .Select(x => $"{x.PrintOrder:000} | {x.Kind} | {x.DisplayName} | {x.RangeText} | No:{x.Row.No}"));

        MessageBox.Show(this,
            $"Mod: {GetKoliPrintOrderModeDisplayText(_importResult.SequencePlan.KoliPrintOrderMode)}{Environment.NewLine}" +
            $"Seçili sıra: {selectedOrder}{Environment.NewLine}" +
            $"Grup aralığı: {group.StartOrder}-{group.EndOrder}{Environment.NewLine}" +
            $"BOX: {boxes}, Ürün: {products}{Environment.NewLine}{Environment.NewLine}{lines}",
            "Seçili Koli Grubu", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Configured printer devices take priority. The manual IP and port fields are tested only when
    /// TestConfiguredPrinterDevicesAsync reports that no device is configured.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        try
        {
            if (await TestConfiguredPrinterDevicesAsync().ConfigureAwait(true))
            {
                return;
            }

            var result = await _zebraPrinter.TestConnectionAsync(
                _ipText.Text,
                (int)_portNumber.Value,
                ZebraTcpPrinterSettings.Default,
                CancellationToken.None).ConfigureAwait(true);
            // The error text is appended with a separator only when it is not blank.
            Log(result.Message + (string.IsNullOrWhiteSpace(result.ErrorMessage) ? string.Empty : " | " + result.ErrorMessage));
        }
        catch (Exception ex)
        {
            Log("Bağlantı testi hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns true as soon as any configured device exists, whatever the test outcomes. Returns
    /// false only when there are none, which tells the caller to use the manual fields instead.
    /// </summary>
    private async Task<bool> TestConfiguredPrinterDevicesAsync()
    {
        var document = await _hardwareDeviceStore.LoadAsync().ConfigureAwait(true);
        var devices = document.GetConfiguredDevices().ToList();
        if (devices.Count == 0)
        {
            // The panel is still refreshed so it shows the empty device list.
            RefreshPrinterStatusPanel(document);
            return false;
        }

        // First pass: every device is marked Testing and saved once. The panel then shows all
        // devices as in progress before any slow network call starts.
        foreach (var device in devices)
        {
            device.LastConnectionState = PrinterDeviceConnectionState.Testing;
            device.LastError = string.Empty;
            device.LastTestedAtUtc = DateTimeOffset.UtcNow;
            device.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }

        document.Touch();
        await _hardwareDeviceStore.SaveAsync(document).ConfigureAwait(true);
        RefreshPrinterStatusPanel(document);

        // Second pass: devices are tested one after another. The document is saved and the panel
        // refreshed after each one, so results appear one at a time.
        foreach (var device in devices)
        {
            // Disabled devices get a Warning state without any network call, and still count
            // toward the true result.
            if (!device.IsEnabled)
            {
                device.LastConnectionState = PrinterDeviceConnectionState.Warning;
                device.LastError = "Cihaz pasif";
                device.LastTestedAtUtc = DateTimeOffset.UtcNow;
                device.UpdatedAtUtc = DateTimeOffset.UtcNow;
                Log($"{device.EffectiveDisplayName}: pasif, bağlantı testi yapılmadı.");
                document.Touch();
                await _hardwareDeviceStore.SaveAsync(document).ConfigureAwait(true);
                RefreshPrinterStatusPanel(document);
                continue;
            }

            try
            {
                var result = await _zebraPrinter.TestConnectionAsync(
                    device.IpAddress,
                    device.Port,
                    ZebraTcpPrinterSettings.Default,
                    CancellationToken.None).ConfigureAwait(true);
                device.LastConnectionState = result.IsSuccess ? PrinterDeviceConnectionState.Ready : PrinterDeviceConnectionState.Warning;
                // On failure, ErrorMessage is kept when it is not null; otherwise the general
                // Message is used.
                device.LastError = result.IsSuccess ? string.Empty : result.ErrorMessage ?? result.Message;
                device.LastTestedAtUtc = DateTimeOffset.UtcNow;
                device.UpdatedAtUtc = DateTimeOffset.UtcNow;
                Log($"{device.EffectiveDisplayName} ({device.EndpointText}): {result.Message}" + (string.IsNullOrWhiteSpace(result.ErrorMessage) ? string.Empty : " | " + result.ErrorMessage));
            }
            catch (Exception ex)
            {
                device.LastConnectionState = PrinterDeviceConnectionState.Warning;
                device.LastError = ex.Message;
                device.LastTestedAtUtc = DateTimeOffset.UtcNow;
                device.UpdatedAtUtc = DateTimeOffset.UtcNow;
                Log($"{device.EffectiveDisplayName} ({device.EndpointText}) bağlantı testi hatası: {ex.Message}");
            }

            document.Touch();
            await _hardwareDeviceStore.SaveAsync(document).ConfigureAwait(true);
            RefreshPrinterStatusPanel(document);
        }

        return true;
    }

    /// <summary>
    /// Without a loaded plan, the current preview is printed instead of a sequence.
    /// </summary>
    private async Task PrintSequenceAsync()
    {
        try
        {
            if (_importResult is null || _importResult.SequencePlan.Items.Count == 0)
            {
                await PrintCurrentPreviewAsync().ConfigureAwait(true);
                return;
            }

            // When the default start order differs from the current selection and its row is
            // found, the grid jumps to it before the dialog opens.
            var defaultOrder = ResolveNormalPrintDefaultOrder();
            var currentOrder = CurrentPrintOrderOrDefault();
            if (defaultOrder != currentOrder && SelectSequenceRowByOrder(defaultOrder, SequenceScrollMode.NearTop))
            {
                Log($"Yazdırma başlangıcı otomatik ilk yazdırılmamış etikete alındı: {defaultOrder}");
            }

            // The group is resolved around the default start order, not the previously selected
            // one.
            var currentGroup = ResolveCurrentGroupRange(defaultOrder);
            using var dialog = new PrintScopeDialog(defaultOrder, _importResult.SequencePlan.TotalCount, currentGroup.StartOrder, currentGroup.EndOrder);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            var selection = dialog.GetSelection();
            // ResolvePrintItems turns the chosen scope into concrete items. An empty result stops
            // here with a log line and no dialog.
            var items = ResolvePrintItems(selection, defaultOrder, currentGroup).ToList();
            if (items.Count == 0)
            {
                Log("Yazdırılacak satır bulunamadı.");
                return;
            }

            // Only the All scope asks for confirmation, showing the item count with thousands
            // separators.
            if (selection.Kind == PrintScopeKind.All)
            {
                var answer = MessageBox.Show(
                    this,
                    $"Tüm liste yazdırılacak: {items.Count:N0} etiket. Kilitli/Gönderildi satırlar tekrar gönderilmeyecek. Devam edilsin mi?",
                    "Tümünü Yazdır",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes)
                {
                    return;
                }
            }

            await PrintItemsSequentiallyAsync(items, false, string.Empty).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log("Yazdırma hatası: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Yazdırma hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Uses the selected grid rows, or the current sequence item when nothing is selected. It does
    /// nothing when neither exists.
    /// </summary>
    private async Task PrintSelectedRowsNormalAsync()
    {
        var items = GetSelectedItems().ToList();
        if (items.Count == 0 && _currentSequenceItem is not null)
        {
            items.Add(_currentSequenceItem);
        }

        if (items.Count == 0)
        {
            return;
        }

        await PrintItemsSequentiallyAsync(items, false, string.Empty).ConfigureAwait(true);
    }

    /// <summary>
    /// Prints the box group around the current order with no scope dialog and no confirmation. The
    /// item list is passed on even when it is empty.
    /// </summary>
    private async Task PrintCurrentBoxGroupAsync()
    {
        if (_importResult is null)
        {
            return;
        }

        var startOrder = CurrentPrintOrderOrDefault();
        var group = ResolveCurrentGroupRange(startOrder);
        var selection = new PrintScopeSelection(PrintScopeKind.CurrentBoxGroup, group.StartOrder, group.EndOrder);
        var items = ResolvePrintItems(selection, startOrder, group).ToList();
        await PrintItemsSequentiallyAsync(items, false, string.Empty).ConfigureAwait(true);
    }

    private async Task ReprintSelectedAsync()
    {
        var items = GetSelectedItems().ToList();
        if (items.Count == 0)
        {
            return;
        }

        // Any single blocked item cancels the whole reprint. Only the first 8 blocked names are
        // listed in the message.
        var blocked = items
            .Where(x => !PrintStatusRules.CanReprint(GetOrCreateState(x, BuildLabelKey(x)).Status))
            .Select(x => x.DisplayName)
            .Take(8)
            .ToList();
        if (blocked.Count > 0)
        {
            MessageBox.Show(this,
                "Tekrar yazdırma için önce 'Tekrar yazdırmaya izin ver' uygulanmalıdır." + Environment.NewLine + string.Join(Environment.NewLine, blocked),
                "Tekrar yazdırma engellendi",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // A reason is required. Cancelling or entering only whitespace aborts before anything is
        // sent.
        var reason = ReprintReasonDialog.Ask(this, "Tekrar Yazdırma Sebebi", $"{items.Count} etiket tekrar yazdırılacak. Sebep zorunludur.");
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        await PrintItemsSequentiallyAsync(items, true, reason).ConfigureAwait(true);
    }

    /// <summary>
    /// Common entry point for every print path. It logs and shows any exception from the core run,
    /// so callers do not need their own handler.
    /// </summary>
    private async Task PrintItemsSequentiallyAsync(IReadOnlyList<PrintSequenceItem> items, bool reprintMode, string reason)
    {
        // Çifte tıklama / ardışık komut yarış durumu: aynı anda iki yazdırma akışı girmesin.
        if (_printFlowRunning)
        {
            Log("Bir yazdırma akışı zaten devam ediyor; ikinci komut başlatılmadı.");
            return;
        }

        // The flag is set before the first await. A second command arriving on the UI thread while
        // this run is suspended therefore sees it and returns.
        _printFlowRunning = true;
        try
        {
            await PrintItemsSequentiallyCoreAsync(items, reprintMode, reason).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log("Yazdırma hatası: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Yazdırma hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The flag is cleared in finally, so an exception cannot leave printing blocked for
            // the rest of the session.
            _printFlowRunning = false;
        }
    }

    /// <summary>
    /// Builds every label's ZPL before anything is sent, so a template or fit error in any item
    /// aborts the run with nothing printed and no state changed. Throws out of here are caught by
    /// PrintItemsSequentiallyAsync, which logs and shows them.
    /// </summary>
    private async Task PrintItemsSequentiallyCoreAsync(IReadOnlyList<PrintSequenceItem> items, bool reprintMode, string reason)
    {
        // Captures one source guard per item, keyed by PrintOrder. They are invoked later, before
        // and during sending. ToDictionary throws if two items share a PrintOrder.
        var sourceGuards = items.ToDictionary(item => item.PrintOrder, item => CaptureLoadedPrintSource(item.Row));
        var hardwareDocument = await LoadHardwareDocumentForPrintAsync().ConfigureAwait(true);
        // Routes for all items are validated before any ZPL is built. A failure returns with no
        // label state touched.
        if (!TryValidateRoutesForItems(items, hardwareDocument, out var routeValidationMessage))
        {
            // Line breaks in the validation message are replaced so the log entry stays on one
            // line.
            Log("Yazdırma başlatılmadı. Yazıcı yönlendirme hatası: " + routeValidationMessage.Replace(Environment.NewLine, " | "));
            MessageBox.Show(this, routeValidationMessage, "Yazıcı yönlendirme hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var prepared = new Dictionary<int, (LabelTemplate Template, string Zpl)>();
        foreach (var item in items)
        {
            // Product items use the product template; every other kind uses the box template.
            var sourceTemplate = item.Kind == PrintSequenceItemKind.Product ? _productTemplate : _boxTemplate;
            if (sourceTemplate is null)
            {
                throw new ZplBuildException("Tuval tasarımı yüklenmedi.");
            }

            LoadedPrintSource.EnsureBoundPayload(sourceTemplate, item.Row);
            var route = ResolvePrinterRouteForItem(item, hardwareDocument, true);
            // Origin calibration is applied per resolved route, so the same template can render
            // differently on each printer.
            var renderTemplate = ApplyPrinterOriginCalibration(sourceTemplate, route, hardwareDocument);
            // The stored template is the calibrated one, so the snapshot saved at send time
            // matches the ZPL that was built.
            prepared[item.PrintOrder] = (renderTemplate, ApplyRuntimePrintSettings(_zplBuilder.Build(renderTemplate, item.Row), GetProfile(sourceTemplate.LabelType)));
        }

        // Preflight bitti; gönderimden hemen önce kaynakları yeniden kontrol et.
        foreach (var guard in sourceGuards.Values)
        {
            // All guards run once after building. A throw here happens before any state change or
            // send.
            guard();
        }

        var sent = 0;
        var skipped = 0;
        var sentOrders = new List<int>();
        // Labels are sent in ascending PrintOrder, whatever order the caller passed.
        foreach (var item in items.OrderBy(x => x.PrintOrder))
        {
            var labelKey = BuildLabelKey(item);
            var state = GetOrCreateState(item, labelKey);
            // Normal and reprint modes use different status rules. A disallowed label is counted
            // as skipped and does not stop the run.
            var allowed = reprintMode ? PrintStatusRules.CanReprint(state.Status) : PrintStatusRules.CanNormalPrint(state.Status);
            if (!allowed)
            {
                skipped++;
                Log($"Atlandı: {item.DisplayName} | Durum: {PrintStatusRules.ToDisplayText(state.Status)} | Kilitli/izin yok");
                continue;
            }

            var template = item.Kind == PrintSequenceItemKind.Product ? _productTemplate : _boxTemplate;
            if (template is null)
            {
                throw new InvalidOperationException("Template yüklenmedi.");
            }

            // The route is resolved again with the same arguments as during building, so sending
            // goes to the printer the ZPL was calibrated for.
            var route = ResolvePrinterRouteForItem(item, hardwareDocument, true);

            // The license is checked before the label leaves its status: a refusal sends nothing,
            // so the label keeps its state, gets no audit line and the printer is not marked.
            try { await EnsureLicenseAllowsPrintBeforeSendAsync().ConfigureAwait(true); }
            catch (Exception ex)
            {
                Log($"Yazdırma durduruldu: {item.DisplayName} | {ex.Message}");
                MessageBox.Show(this, ex.Message, "Yazdırma hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A license refusal stops the whole run. Labels already sent stay Locked.
                break;
            }

            // The starting status is kept so a ZPL build error can restore it in the catch below.
            var fromStatus = state.Status;
            // The in-flight status is Sending for a normal print and RePrintAllowed for a reprint.
            // It is saved with its audit action before any network work.
            var toStatus = reprintMode ? PrintLabelStatus.RePrintAllowed : PrintLabelStatus.Sending;
            await UpdateStateAsync(item, state, toStatus, reprintMode ? PrintAuditAction.Reprint : PrintAuditAction.NormalPrint, reason, route: route).ConfigureAwait(true);

            try
            {
                // The ZPL comes from the prebuilt set. Nothing is rendered again between the
                // guards and the send.
                var (renderTemplate, zpl) = prepared[item.PrintOrder];
                // The short SHA-256 of the exact ZPL is stored in the snapshot, the final state
                // and the audit line.
                var zplHash = PrintHashHelper.Sha256Short(zpl);
                SaveLastZplSnapshot(zpl, item, route, zplHash, renderTemplate);
                // The source guard sits inside the try, so a changed source after the in-flight
                // state was saved still ends in the catch and stops the run.
                await SetRouteConnectionStateAsync(route, PrinterDeviceConnectionState.Testing).ConfigureAwait(true);
                sourceGuards[item.PrintOrder].Invoke();
                await _zebraPrinter.SendZplAsync(route.IpAddress, route.Port, zpl, ZebraTcpPrinterSettings.Default, CancellationToken.None).ConfigureAwait(true);
                await SetRouteConnectionStateAsync(route, PrinterDeviceConnectionState.Ready).ConfigureAwait(true);
                // The state is read again because UpdateStateAsync replaced the record after the
                // earlier read.
                var current = GetOrCreateState(item, labelKey);
                // Only reprints raise the counter: 2 becomes 3 on a reprint and stays 2 on a
                // normal print.
                var nextReprintCount = current.ReprintCount + (reprintMode ? 1 : 0);
                var nowUtc = DateTimeOffset.UtcNow;
                var finalState = current with
                {
                    Status = PrintLabelStatus.Locked,
                    ZplHash = zplHash,
                    ReprintCount = nextReprintCount,
                    FirstSentAtUtc = current.FirstSentAtUtc ?? nowUtc,
                    LastSentAtUtc = nowUtc,
                    UpdatedAtUtc = nowUtc,
                    LastReason = reason,
                    LastError = string.Empty,
                    PrinterPurpose = route.Purpose.ToString(),
                    PrinterSlot = route.Slot.ToString(),
                    PrinterName = route.DisplayName,
                    PrinterIp = route.IpAddress,
                    PrinterPort = route.Port
                };

                // Write order is in-memory state, grid, persisted states, audit, then job
                // snapshot. The snapshot text names the order and route just sent.
                _printStates[labelKey] = finalState;
                ApplyStateToGrid(item.PrintOrder, finalState);
                await SavePrintStatesAsync().ConfigureAwait(true);
                await AppendAuditAsync(item, current.Status, finalState, reprintMode ? PrintAuditAction.Reprint : PrintAuditAction.SentLocked, reason, zplHash: zplHash, route: route).ConfigureAwait(true);
                await SaveActiveJobSnapshotAsync($"Gönderildi/Kilitli: {item.PrintOrder} => {route.DisplayText}").ConfigureAwait(true);
                sent++;
                sentOrders.Add(item.PrintOrder);
                // In normal mode, the cursor, scroll position and remaining count update after
                // each label, not only at the end of the run.
                if (!reprintMode)
                {
                    _lastNormalPrintCursorOrder = item.PrintOrder;
                    ScrollSequenceRowToTop(item.PrintOrder);
                    UpdateRemainingUnprintedStatus();
                }
                Log($"Gönderildi/Kilitli: {item.DisplayName} | Sıra {item.PrintOrder} | Yazıcı: {route.DisplayText} | {sent}/{items.Count}");
                // A 75 ms pause separates consecutive sends to the printer.
                await Task.Delay(75).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A ZplBuildException restores the starting status. Any other error marks the
                // label SuspectedUnknown, because it may or may not have printed.
                var isZplBuildError = ex is ZplBuildException;
                // The route's device is marked Error with the exception text before the label
                // state is rewritten.
                await SetRouteConnectionStateAsync(route, PrinterDeviceConnectionState.Error, ex.Message).ConfigureAwait(true);
                var current = GetOrCreateState(item, labelKey);
                var finalState = current with
                {
                    Status = isZplBuildError ? fromStatus : PrintLabelStatus.SuspectedUnknown,
                    LastError = ex.Message,
                    LastReason = isZplBuildError ? "ZPL hazırlama / sığdırma hatası" : "Gönderim sırasında hata/şüphe oluştu",
                    UpdatedAtUtc = DateTimeOffset.UtcNow,
                    PrinterPurpose = route.Purpose.ToString(),
                    PrinterSlot = route.Slot.ToString(),
                    PrinterName = route.DisplayName,
                    PrinterIp = route.IpAddress,
                    PrinterPort = route.Port
                };
                _printStates[labelKey] = finalState;
                ApplyStateToGrid(item.PrintOrder, finalState);
                await SavePrintStatesAsync().ConfigureAwait(true);
                await AppendAuditAsync(item, fromStatus, finalState, PrintAuditAction.Failed, finalState.LastReason, ex.Message, route: route).ConfigureAwait(true);
                await SaveActiveJobSnapshotAsync($"Yazdırma durduruldu: {item.PrintOrder} => {route.DisplayText}").ConfigureAwait(true);
                Log($"Yazdırma durduruldu: {item.DisplayName} | Yazıcı: {route.DisplayText} | {ex.Message}");
                MessageBox.Show(this, ex.Message, isZplBuildError ? "Barkod / ZPL sığdırma uyarısı" : "Yazdırma hatası", MessageBoxButtons.OK, isZplBuildError ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
                // The first failure stops the run. The remaining items keep their current states.
                break;
            }
        }

        Log($"Yazdırma tamamlandı. Gönderilen: {sent:N0}, Atlanan/Kilitli: {skipped:N0}");
        // Selection moves on only after a normal run that sent at least one label.
        if (!reprintMode && sentOrders.Count > 0)
        {
            AdvanceSelectionAfterSuccessfulPrint(sentOrders);
        }
    }

    /// <summary>
    /// Moves the cursor to the highest sent order and selects the next label that can be printed
    /// normally. The search wraps to the start of the plan when nothing printable follows.
    /// </summary>
    private void AdvanceSelectionAfterSuccessfulPrint(IReadOnlyCollection<int> sentOrders)
    {
        if (_importResult is null || sentOrders.Count == 0)
        {
            UpdateRemainingUnprintedStatus();
            return;
        }

        var lastSentOrder = sentOrders.Max();
        _lastNormalPrintCursorOrder = lastSentOrder;
        ScrollSequenceRowToTop(lastSentOrder);
        // Example: after sending 5, 6 and 7, orders above 7 are searched first. If none is
        // printable, the search starts again from order 1, including order 1 itself.
        var nextItem = ResolveNextPrintableItemFrom(lastSentOrder, includeStart: false)
            ?? ResolveNextPrintableItemFrom(1, includeStart: true);

        if (nextItem is null)
        {
            Log("Otomatik sıra ilerletme: yazdırılabilir sonraki etiket kalmadı.");
            UpdateRemainingUnprintedStatus();
            return;
        }

        // Selecting the next row changes the scroll position, so the last sent row is scrolled
        // back to the top afterwards.
        if (SelectSequenceRowByOrder(nextItem.PrintOrder, SequenceScrollMode.Preserve))
        {
            ScrollSequenceRowToTop(lastSentOrder);
            Log($"Otomatik sıra ilerletildi. Sıradaki hazır etiket: {nextItem.PrintOrder} - {nextItem.DisplayName}");
        }

        UpdateRemainingUnprintedStatus();
    }

    /// <summary>
    /// includeStart switches between &gt;= and &gt; against the anchor. Returns the lowest order
    /// whose status allows a normal print, or null.
    /// </summary>
    private PrintSequenceItem? ResolveNextPrintableItemFrom(int anchorOrder, bool includeStart)
    {
        if (_importResult is null || _importResult.SequencePlan.Items.Count == 0)
        {
            return null;
        }

        return _importResult.SequencePlan.Items
            .Where(x => includeStart ? x.PrintOrder >= anchorOrder : x.PrintOrder > anchorOrder)
            .OrderBy(x => x.PrintOrder)
            .FirstOrDefault(x => PrintStatusRules.CanNormalPrint(GetOrCreateState(x, BuildLabelKey(x)).Status));
    }
    /// <summary>
    /// Finds the grid row whose Sira equals printOrder with a linear scan. It selects the row,
    /// makes its first cell current, scrolls, previews it and updates the remaining count. Returns
    /// false when no row matches or the grid is empty.
    /// </summary>
    private bool SelectSequenceRowByOrder(int printOrder, SequenceScrollMode scrollMode = SequenceScrollMode.NearTop)
    {
        if (_sequenceGrid.Rows.Count == 0)
        {
            return false;
        }

        for (var i = 0; i < _sequenceGrid.Rows.Count; i++)
        {
            if (_sequenceGrid.Rows[i].DataBoundItem is ProductionSequenceGridRow row && row.Sira == printOrder)
            {
                _sequenceGrid.ClearSelection();
                _sequenceGrid.Rows[i].Selected = true;
                _sequenceGrid.CurrentCell = _sequenceGrid.Rows[i].Cells[0];
                ScrollSequenceGridToRowIndex(i, scrollMode);
                PreviewSelectedSequenceRow();
                UpdateRemainingUnprintedStatus();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// None, or an index outside the grid, leaves the scroll position alone. RowTop puts the row at
    /// the top. Every other mode leaves up to two rows above it: row 1 scrolls to 0, and row 10
    /// scrolls to 8.
    /// </summary>
    private void ScrollSequenceGridToRowIndex(int rowIndex, SequenceScrollMode scrollMode)
    {
        if (scrollMode == SequenceScrollMode.None || rowIndex < 0 || rowIndex >= _sequenceGrid.Rows.Count)
        {
            return;
        }

        _sequenceGrid.FirstDisplayedScrollingRowIndex = scrollMode == SequenceScrollMode.RowTop
            ? rowIndex
            : Math.Max(0, rowIndex - 2);
    }

    /// <summary>
    /// Scrolls the first row matching printOrder to the top without changing the selection. Nothing
    /// happens when no row matches.
    /// </summary>
    private void ScrollSequenceRowToTop(int printOrder)
    {
        for (var i = 0; i < _sequenceGrid.Rows.Count; i++)
        {
            if (_sequenceGrid.Rows[i].DataBoundItem is ProductionSequenceGridRow row && row.Sira == printOrder)
            {
                ScrollSequenceGridToRowIndex(i, SequenceScrollMode.RowTop);
                return;
            }
        }
    }

}
