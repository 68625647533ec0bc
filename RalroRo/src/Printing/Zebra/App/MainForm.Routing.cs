/*
 * Decides which printer each label kind goes to and keeps the printer status display in step with
 * the hardware file. A label kind maps to a purpose, the purpose to a routing slot, and the slot
 * to a device; when no device is defined at all, the top-bar address serves as a legacy route.
 * Strict resolution is used before sending and throws on any unusable route, while display code
 * uses the lenient form. _hardwareDocumentCache is shared state: loading for print, refreshing the
 * status panel and loading defaults all replace it, and grid and summary texts read from it.
 */
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Printing;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Only Box items go to the box printer purpose; every other item kind is printed as a product
    /// label.
    /// </summary>
    private static PrinterDevicePurpose GetPrinterPurposeForKind(PrintSequenceItemKind kind) =>
        kind == PrintSequenceItemKind.Box ? PrinterDevicePurpose.BoxLabels : PrinterDevicePurpose.ProductLabels;

    private static string GetPurposeDisplay(PrinterDevicePurpose purpose) =>
        purpose == PrinterDevicePurpose.BoxLabels ? "Koli" : "Ürün";

    /// <summary>The top-bar address counts as a printer unless it is blank, loopback or localhost.</summary>
    private bool TryGetLegacyEndpoint(out string ip, out int port)
    {
        ip = _ipText.Text.Trim();
        port = (int)_portNumber.Value;
        return !(string.IsNullOrWhiteSpace(ip) || ip == "127.0.0.1" || ip.Equals("localhost", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads the hardware file fresh before a print, so routing changed in the Donanım window since
    /// the last refresh is used, and keeps it as the cache the grid and status icons show.
    /// </summary>
    private async Task<HardwareDevicesDocument> LoadHardwareDocumentForPrintAsync()
    {
        // Each print reloads the file and overwrites the cache, so the grid and icons show the
        // same routing the send uses.
        var document = await _hardwareDeviceStore.LoadAsync().ConfigureAwait(true);
        _hardwareDocumentCache = document;
        return document;
    }

    private ResolvedPrinterRoute ResolvePrinterRouteForItem(PrintSequenceItem item, HardwareDevicesDocument document, bool strictMode)
        => ResolvePrinterRouteForPurpose(GetPrinterPurposeForKind(item.Kind), document, strictMode);

    /// <summary>
    /// The routed slot's device is used when it can print. With no printer defined at all, the
    /// top-bar address is the legacy route. In strict mode (before a send) every other case throws,
    /// so a label is never sent to a disabled, empty or wrong printer; otherwise a route is still
    /// returned for display.
    /// </summary>
    private ResolvedPrinterRoute ResolvePrinterRouteForPurpose(PrinterDevicePurpose purpose, HardwareDevicesDocument document, bool strictMode)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A missing routing section is replaced inside the document itself, so later lookups and
        // any save of this document see the default routing.
        document.Routing ??= new PrinterRoutingSettings();
        var slot = document.Routing.GetSlotForPurpose(purpose);
        var device = document.FindDevice(slot);
        if (device is not null && device.IsUsableForPrint)
        {
            // Routes to a usable device are never marked as legacy, and the device address is
            // trimmed before use.
            return new ResolvedPrinterRoute(purpose, slot, device.EffectiveDisplayName, device.IpAddress.Trim(), device.Port, false);
        }

        // A null device list or null entries count as no device defined; only in that case may the
        // top-bar address be used.
        var anyDefined = document.Devices?.Any(x => x is not null && x.IsDefined) == true;
        if (!anyDefined)
        {
            if (TryGetLegacyEndpoint(out var ip, out var port))
            {
                return new ResolvedPrinterRoute(purpose, slot, "Manuel Yazıcı", ip, port, true);
            }

            if (strictMode)
            {
                throw new InvalidOperationException($"{GetPurposeDisplay(purpose)} etiketi için yazıcı tanımlı değil. Donanım > Yazıcı Cihazları ve Yönlendirme ile yazıcı tanımlayın.");
            }

            // Lenient mode still returns the top-bar values, even blank or loopback, under the
            // "Yazıcı yok" name so the screen has something to show.
            return new ResolvedPrinterRoute(purpose, slot, "Yazıcı yok", ip, port, true);
        }

        // Reached when at least one device is defined but the routed slot's device cannot print;
        // the top bar is never used in this case.
        if (strictMode)
        {
            // Missing or undefined device is checked first, then disabled; a defined and enabled
            // device that is still not usable is reported as an invalid port.
            var reason = device is null || !device.IsDefined
                ? "adres tanımlı değil"
                : !device.IsEnabled ? "cihaz pasif" : "port geçersiz";
            throw new InvalidOperationException($"{GetPurposeDisplay(purpose)} etiketi Y{(int)slot} yazıcısına yönlendirilmiş ancak {reason}.");
        }

        // For display a device-less slot is named "Yazıcı N" with port 9100, and the route is not
        // marked legacy, so it still shows as a slot.
        return new ResolvedPrinterRoute(purpose, slot, device?.EffectiveDisplayName ?? $"Yazıcı {(int)slot}", device?.IpAddress ?? string.Empty, device?.Port ?? 9100, false);
    }

    /// <summary>
    /// Checks every purpose the items need before anything is built or sent; the message lists each
    /// failing route on its own line.
    /// </summary>
    private bool TryValidateRoutesForItems(IReadOnlyList<PrintSequenceItem> items, HardwareDevicesDocument document, out string message)
    {
        var errors = new List<string>();
        // Each purpose is checked once however many items share it, so a mixed product and box
        // list needs at most two checks.
        foreach (var purpose in items.Select(x => GetPrinterPurposeForKind(x.Kind)).Distinct())
        {
            try
            {
                // Only InvalidOperationException is collected; any other exception from resolving
                // leaves this method.
                ResolvePrinterRouteForPurpose(purpose, document, strictMode: true);
            }
            catch (InvalidOperationException ex)
            {
                errors.Add(ex.Message);
            }
        }

        // Joined with new lines, so the message is empty exactly when the method returns true.
        message = string.Join(Environment.NewLine, errors);
        return errors.Count == 0;
    }

    /// <summary>
    /// Records the connection state of the route's device in the hardware file and repaints the
    /// status icons. A legacy route has no device entry, so only the icons are repainted. A failed
    /// save is logged and never stops a print.
    /// </summary>
    private async Task SetRouteConnectionStateAsync(ResolvedPrinterRoute route, PrinterDeviceConnectionState state, string? error = null)
    {
        // A legacy route has no device slot to write to, so only the icons are repainted from the
        // cached document.
        if (route.IsLegacyFallback)
        {
            RefreshPrinterStatusPanel(_hardwareDocumentCache);
            return;
        }

        try
        {
            // The file is reloaded instead of using the cache, so changes saved since the last
            // load are kept when this state is written back.
            var document = await _hardwareDeviceStore.LoadAsync().ConfigureAwait(true);
            var device = document.FindDevice(route.Slot);
            if (device is not null)
            {
                // One timestamp for both fields keeps the test time and the update time equal.
                var now = DateTimeOffset.UtcNow;
                device.LastConnectionState = state;
                // A null error clears any earlier error text instead of leaving it in place.
                device.LastError = error ?? string.Empty;
                device.LastTestedAtUtc = now;
                device.UpdatedAtUtc = now;
                document.Touch();
                await _hardwareDeviceStore.SaveAsync(document).ConfigureAwait(true);
            }

            // The panel is repainted from the reloaded document even when the slot has no device
            // and nothing was saved.
            RefreshPrinterStatusPanel(document);
        }
        catch (Exception ex)
        {
            Log("Yazıcı durum kaydı güncellenemedi: " + ex.Message);
        }
    }

    private async Task RefreshPrinterStatusPanelAsync()
    {
        try
        {
            RefreshPrinterStatusPanel(await _hardwareDeviceStore.LoadAsync().ConfigureAwait(true));
        }
        catch (Exception ex)
        {
            Log("Yazıcı durumu okunamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// One icon per printer slot (Y1, Y2) coloured by its last connection state, with name,
    /// address, state, last error and the labels routed to it in the tooltip.
    /// </summary>
    private void RefreshPrinterStatusPanel(HardwareDevicesDocument document)
    {
        // Whatever document is shown becomes the cache, so later grid and summary texts match the
        // icons.
        _hardwareDocumentCache = document;
        document.Routing ??= new PrinterRoutingSettings();
        _printerStatusPanel.SuspendLayout();
        try
        {
            // The controls are copied to a list first because removing them while enumerating the
            // collection itself is not allowed; each old icon is disposed.
            foreach (Control old in _printerStatusPanel.Controls.Cast<Control>().ToList())
            {
                _printerStatusPanel.Controls.Remove(old);
                old.Dispose();
            }

            // Only the two slots Y1 and Y2 get icons.
            foreach (var slot in new[] { PrinterDeviceSlot.Printer1, PrinterDeviceSlot.Printer2 })
            {
                var device = document.FindDevice(slot);
                var state = device?.LastConnectionState ?? PrinterDeviceConnectionState.Undefined;
                var icon = new Label
                {
                    Text = "Y" + (int)slot,
                    Width = 36,
                    Height = 32,
                    Margin = new Padding(1),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.White,
                    BackColor = device is { IsDefined: true, IsEnabled: true } ? GetConnectionStateColor(state) : Color.FromArgb(175, 180, 190)
                };
                // Lists every purpose routed to this slot, so a slot carrying both shows "Ürün,
                // Koli" and a slot carrying none shows "-".
                var routed = string.Join(", ", new[] { PrinterDevicePurpose.ProductLabels, PrinterDevicePurpose.BoxLabels }
                    .Where(x => document.Routing.GetSlotForPurpose(x) == slot)
                    .Select(GetPurposeDisplay));
                _printerStatusToolTip.SetToolTip(icon,
                    $"{device?.EffectiveDisplayName ?? "Yazıcı " + (int)slot}{Environment.NewLine}" +
                    $"Adres: {(device is { IsDefined: true } ? device.EndpointText : "tanımsız")}{(device is { IsDefined: true, IsEnabled: false } ? " (pasif)" : string.Empty)}{Environment.NewLine}" +
                    $"Durum: {GetConnectionStateText(state)}{Environment.NewLine}" +
                    $"Yönlendirme: {(routed.Length == 0 ? "-" : routed)}" +
                    (string.IsNullOrWhiteSpace(device?.LastError) ? string.Empty : Environment.NewLine + "Son hata: " + device!.LastError));
                _printerStatusPanel.Controls.Add(icon);
            }
        }
        finally
        {
            _printerStatusPanel.ResumeLayout(true);
        }

        // Two lines, e.g. "Ürün→Y1" and "Koli→Y2", or the legacy name when the top-bar address is
        // used.
        _printerRoutingLabel.Text = $"Ürün→{GetSlotRouteText(document, PrinterDevicePurpose.ProductLabels)}\nKoli→{GetSlotRouteText(document, PrinterDevicePurpose.BoxLabels)}";
        // The grid's printer column is refreshed from the document just set as the cache.
        RefreshSequenceGridPrinterRoutes();
    }

    /// <summary>
    /// Offline and Undefined share the last grey colour; only the state text tells them apart.
    /// </summary>
    private static Color GetConnectionStateColor(PrinterDeviceConnectionState state)
    {
        if (state == PrinterDeviceConnectionState.Connected) return Color.FromArgb(46, 150, 80);
        if (state == PrinterDeviceConnectionState.Testing) return Color.FromArgb(52, 120, 210);
        if (state == PrinterDeviceConnectionState.NotConnected) return Color.FromArgb(222, 140, 30);
        if (state == PrinterDeviceConnectionState.Error) return Color.FromArgb(200, 55, 55);
        return Color.FromArgb(120, 126, 138);
    }

    private static string GetConnectionStateText(PrinterDeviceConnectionState state)
    {
        if (state == PrinterDeviceConnectionState.Connected) return "Hazır";
        if (state == PrinterDeviceConnectionState.Testing) return "Test ediliyor / bağlanıyor";
        if (state == PrinterDeviceConnectionState.NotConnected) return "Uyarı";
        if (state == PrinterDeviceConnectionState.Error) return "Hata";
        if (state == PrinterDeviceConnectionState.Offline) return "Test edilmedi";
        return "Tanımsız";
    }

    private string GetSlotRouteText(HardwareDevicesDocument document, PrinterDevicePurpose purpose)
    {
        var route = ResolvePrinterRouteForPurpose(purpose, document, strictMode: false);
        // A legacy route shows its name ("Manuel Yazıcı" or "Yazıcı yok") because it has no slot
        // of its own to show.
        return route.IsLegacyFallback ? route.DisplayName : "Y" + (int)route.Slot;
    }

    /// <summary>Printer text of a grid row, e.g. "Y2 Koli Yazıcısı", or the manual/no-printer text.</summary>
    private string GetRouteDisplayForItem(PrintSequenceItemKind kind)
    {
        // Reads the cached document; resolving throws ArgumentNullException if no document has
        // been cached yet.
        var route = ResolvePrinterRouteForPurpose(GetPrinterPurposeForKind(kind), _hardwareDocumentCache, strictMode: false);
        return route.IsLegacyFallback ? route.DisplayName : $"Y{(int)route.Slot} {route.DisplayName}";
    }

    private string BuildRoutingSummaryText(HardwareDevicesDocument document) =>
        $"Ürün→{GetSlotRouteText(document, PrinterDevicePurpose.ProductLabels)}, Koli→{GetSlotRouteText(document, PrinterDevicePurpose.BoxLabels)}";

    private string BuildSnapshotPrinterName(HardwareDevicesDocument document, PrinterDevicePurpose purpose) =>
        ResolvePrinterRouteForPurpose(purpose, document, strictMode: false).DisplayName;

    private string BuildSnapshotPrinterEndpoint(HardwareDevicesDocument document, PrinterDevicePurpose purpose)
    {
        var route = ResolvePrinterRouteForPurpose(purpose, document, strictMode: false);
        // A route with a blank address gives an empty endpoint instead of a bare ":port".
        return string.IsNullOrWhiteSpace(route.IpAddress) ? string.Empty : $"{route.IpAddress}:{route.Port}";
    }

    /// <summary>
    /// At start: the saved top-bar address is restored; when the hardware file defines no printer
    /// yet and that address is a real printer, it becomes Yazıcı 1 (CreateFromLegacyEndpoint) and
    /// is saved; otherwise the top bar shows the product printer's address.
    /// </summary>
    private async Task LoadHardwareDefaultsIntoLegacyEndpointAsync()
    {
        try
        {
            // A blank saved address leaves the top-bar text unchanged, while the saved port is
            // always restored, clamped to the box range.
            if (!string.IsNullOrWhiteSpace(_editorSettings.PrinterIpAddress))
            {
                _ipText.Text = _editorSettings.PrinterIpAddress.Trim();
            }

            _portNumber.Value = ClampDecimal(_editorSettings.PrinterPort, _portNumber.Minimum, _portNumber.Maximum);

            var document = await _hardwareDeviceStore.LoadAsync().ConfigureAwait(true);
            // The top-bar address becomes Yazıcı 1 only while the file has no configured device
            // and that address is not blank or loopback.
            if (document.GetConfiguredDevices().Count == 0 && TryGetLegacyEndpoint(out var ip, out var port))
            {
                document = HardwareDevicesDocument.CreateFromLegacyEndpoint(ip, port);
                await _hardwareDeviceStore.SaveAsync(document).ConfigureAwait(true);
                Log($"Üst çubuktaki yazıcı adresi Yazıcı 1 olarak donanım dosyasına aktarıldı: {ip}:{port}");
            }

            // A defined product printer overrides the restored address, so the top bar shows where
            // product labels actually go.
            var product = document.FindDeviceForPurpose(PrinterDevicePurpose.ProductLabels);
            if (product is { IsDefined: true })
            {
                _ipText.Text = product.IpAddress;
                _portNumber.Value = ClampDecimal(product.Port, _portNumber.Minimum, _portNumber.Maximum);
            }

            _hardwareDocumentCache = document;
            Log("Yazıcı yönlendirme: " + BuildRoutingSummaryText(document));
        }
        catch (Exception ex)
        {
            // On any failure the error is logged and the top-bar values set above stay as they
            // are.
            Log("Donanım ayarları okunamadı: " + ex.Message);
        }
    }

    private async Task OpenHardwareDevicesFormAsync()
    {
        using var form = new HardwareDevicesForm(_hardwareDeviceStore);
        // A dialog that saved and was then closed without OK still counts, so the routing is
        // reloaded after any save.
        if (form.ShowDialog(this) != DialogResult.OK && !form.Saved)
        {
            return;
        }

        // The defaults are reloaded first so the cache is fresh before the status panel and log
        // text are built from it.
        await LoadHardwareDefaultsIntoLegacyEndpointAsync().ConfigureAwait(true);
        await RefreshPrinterStatusPanelAsync().ConfigureAwait(true);
        Log("Donanım ayarları güncellendi: " + BuildRoutingSummaryText(_hardwareDocumentCache));
    }

    private async Task OpenPrinterOriginCalibrationAsync()
    {
        // The calibration window gets the current templates and the current darkness and speed
        // values, and sends through the license check passed in.
        using var form = new PrinterOriginCalibrationForm(
            _hardwareDeviceStore,
            _zebraPrinter,
            _zplBuilder,
            EnsureLicenseAllowsPrintBeforeSendAsync,
            Log,
            _session.UserName,
            _session.Role == ApplicationRole.Administrator,
            _dataPaths.RuntimeRoot,
            _productTemplate,
            _boxTemplate,
            (int)_darknessNumber.Value,
            (int)_speedNumber.Value);
        form.ShowDialog(this);
        if (form.CalibrationChanged)
        {
            Log("Yazıcı sıfır noktası kalibrasyonu değişti; sonraki baskılar yeni kalibrasyonla hazırlanır.");
        }

        // The icons are repainted after every calibration session, whether or not the calibration
        // changed.
        await RefreshPrinterStatusPanelAsync().ConfigureAwait(true);
    }
}
