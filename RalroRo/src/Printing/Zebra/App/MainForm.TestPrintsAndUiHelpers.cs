/*
 * Sends one-off test labels to a Zebra printer and holds the form's small UI-building, layout and
 * lookup helpers. Both test paths run the same order: take a source guard, bind the payload, load
 * the hardware document, resolve a strict printer route, apply origin calibration, build ZPL and
 * inject runtime print settings, save a snapshot, check the license, mark the route Connecting,
 * run the guard, send over TCP, then mark it Connected. Neither path changes print state; the
 * special path also writes an audit entry recording NotPrinted to NotPrinted when an audit store
 * exists. The preview path is skipped while the shared _printFlowRunning flag is set.
 */
using System.Drawing;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.App.Special;
using RalroRo.Printing.Zebra.Calibration;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Templates;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Encoding;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    private sealed partial record SpecialCharacterItem(
        string Display,
        string TextValue,
        string StandaloneValue,
        string Symbol,
        string Description,
        string Preview)
    {
        /// <summary>
        /// Returns Display so list and combo controls show the display text rather than the
        /// record's generated text.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>
    /// Box barcode tests use the first imported box row and every other kind uses the first product
    /// row; with no import result or an empty row list it throws ZplBuildException with a message
    /// for the operator.
    /// </summary>
    private ILabelRow? LoadedCalibrationRow(CalibrationTestPrintKind kind)
    {
        var row = kind == CalibrationTestPrintKind.BoxBarcode
            ? (ILabelRow?)_importResult?.ImportedRows.BoxRows.FirstOrDefault()
            : _importResult?.ImportedRows.ProductRows.FirstOrDefault();
        return row ?? throw new ZplBuildException("Barkod testi için dosyadan gerçek ürün / koli yükleyin.");
    }

    /// <summary>
    /// Prints one test label for a given template and row without touching production print state;
    /// any failure before or during the send propagates to the caller.
    /// </summary>
    private async Task PrintSpecialTestLabelCoreAsync(LabelType labelType, LabelTemplate template, ILabelRow row)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(row);
        // The guard is captured before any await and invoked only just before the send, so the
        // check it carries runs after the hardware load, license check and connection-state awaits
        // have finished.
        var sourceGuard = CaptureLoadedPrintSource(row);
        LoadedPrintSource.EnsureBoundPayload(template, row);

        HardwareDevicesDocument document = await LoadHardwareDocumentForPrintAsync().ConfigureAwait(true);
        // Box labels go to the box-label printer purpose; every other label type goes to the
        // product-label purpose.
        PrinterDevicePurpose purpose = labelType == LabelType.Box ? PrinterDevicePurpose.BoxLabel : PrinterDevicePurpose.ProductLabel;
        ResolvedPrinterRoute route = ResolvePrinterRouteForPurpose(purpose, document, strictMode: true);
        LabelTemplate calibratedTemplate = ApplyPrinterOriginCalibration(template, route, document);
        // The saved profile for this label type supplies speed, darkness and direction, which are
        // inserted after the ^CI28 line of the built ZPL.
        string zpl = ApplyRuntimePrintSettings(_zplBuilder.Build(calibratedTemplate, row), GetProfile(labelType));
        // The hash covers the final ZPL including the runtime settings, so the snapshot file name,
        // the audit entry and the log line all carry the same value.
        string zplHash = PrintHashHelper.Sha256Short(zpl);
        // The snapshot is written before the license check and the send, so a file exists even
        // when either of them fails; snapshot errors are only logged.
        SaveSpecialTestZplSnapshot(zpl, labelType, route, zplHash, calibratedTemplate, row);
        await EnsureLicenseAllowsPrintBeforeSendAsync().ConfigureAwait(true);
        await SetRouteConnectionStateAsync(route, PrinterDeviceConnectionState.Connecting).ConfigureAwait(true);
        sourceGuard();
        await _zebraPrinter.SendZplAsync(route.IpAddress, route.Port, zpl, ZebraTcpPrinterSettings.Default).ConfigureAwait(true);
        // Reached only when the send returned without throwing; the audit entry below is likewise
        // written only after a successful send.
        await SetRouteConnectionStateAsync(route, PrinterDeviceConnectionState.Connected).ConfigureAwait(true);
        await AppendSpecialTestAuditAsync(labelType, template, row, route, zplHash).ConfigureAwait(true);
        Log($"ÖZEL/Çıktı TEST baskı gönderildi: {GetLabelTypeDisplay(labelType)} | Yazıcı: {route.DisplayText} | Hash: {zplHash} | Gerçek yazdırıldı/print-state sayılmadı.");
    }

    /// <summary>
    /// Records the test print in the audit store; it does nothing when no store is configured.
    /// </summary>
    private async Task AppendSpecialTestAuditAsync(LabelType labelType, LabelTemplate template, ILabelRow row, ResolvedPrinterRoute route, string zplHash)
    {
        if (_printAuditStore is null)
            return;

        // With a current job id such as "J42" this gives "J42_SPECIAL_TEST"; with an empty or
        // whitespace id it is just "SPECIAL_TEST".
        string selectedJobId = string.IsNullOrWhiteSpace(_currentJobId) ? "SPECIAL_TEST" : _currentJobId + "_SPECIAL_TEST";
        string rawCode = PrintHashHelper.GetRawCode(row);
        // PrintOrder 0 and NotPrinted as both the from and to status mark the entry as a test with
        // no state change; the raw code is stored only as a short hash, and the millisecond UTC
        // stamp in LabelKey separates repeated tests.
        await _printAuditStore.AppendAsync(new PrintAuditEntry
        {
            JobId = selectedJobId,
            LabelKey = $"TEST-{labelType}-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}",
            PrintOrder = 0,
            Kind = labelType == LabelType.Box ? PrintSequenceItemKind.Box : PrintSequenceItemKind.Product,
            DisplayName = template.TemplateName,
            SourceNo = row.No,
            Action = PrintAuditAction.TestPrint,
            FromStatus = PrintLabelStatus.NotPrinted,
            ToStatus = PrintLabelStatus.NotPrinted,
            OperatorName = _session.UserName,
            Reason = "ÖZEL/Çıktı test baskı; gerçek üretim yazdırıldı sayılmaz.",
            ErrorMessage = string.Empty,
            PrinterPurpose = route.Purpose.ToString(),
            PrinterSlot = route.Slot.ToString(),
            PrinterName = route.DisplayName,
            PrinterIp = route.IpAddress,
            PrinterPort = route.Port,
            RawCodeHash = PrintHashHelper.Sha256Short(rawCode),
            ZplHash = zplHash,
            ReprintCount = 0
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Writes the sent ZPL and a small key=value info block under the runtime root so a test print
    /// can be inspected afterwards.
    /// </summary>
    private void SaveSpecialTestZplSnapshot(string zpl, LabelType labelType, ResolvedPrinterRoute route, string zplHash, LabelTemplate template, ILabelRow row)
    {
        try
        {
            string dir = Path.Combine(_dataPaths.RuntimeRoot, "special-test-zpl");
            Directory.CreateDirectory(dir);
            // Local time at one-second resolution; the hash in the file name keeps different ZPL
            // apart within one second, while identical ZPL in the same second overwrites the same
            // file.
            string stamp = DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string kind = labelType == LabelType.Box ? "KOLI" : "URUN";
            string path = Path.Combine(dir, $"TEST_{kind}_{stamp}_{zplHash}.zpl");
            File.WriteAllText(path, zpl, System.Text.Encoding.UTF8);
            // The LAST_ files are overwritten on every test, whereas the timestamped file and the
            // audit log accumulate.
            File.WriteAllText(Path.Combine(dir, "LAST_SPECIAL_TEST_ZPL.zpl"), zpl, System.Text.Encoding.UTF8);
            string info =
                $"Time={DateTimeOffset.Now:O}{Environment.NewLine}" +
                $"Kind={kind}{Environment.NewLine}" +
                $"Template={template.TemplateName}{Environment.NewLine}" +
                $"LabelType={labelType}{Environment.NewLine}" +
                $"RowNo={row.No}{Environment.NewLine}" +
                $"Printer={route.DisplayText}{Environment.NewLine}" +
                $"Hash={zplHash}{Environment.NewLine}" +
                $"ProductionState=TEST_ONLY_NOT_PRINTED_STATE{Environment.NewLine}" +
                $"File={path}{Environment.NewLine}";
            File.WriteAllText(Path.Combine(dir, "LAST_SPECIAL_TEST_ZPL_INFO.txt"), info, System.Text.Encoding.UTF8);
            // Appends rather than overwrites, with a "---" line separating entries.
            File.AppendAllText(Path.Combine(dir, "TEST_PRINT_AUDIT.log"), info + "---" + Environment.NewLine, System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // Any failure while writing is only logged, so the test print carries on.
            Log("ÖZEL test ZPL snapshot kaydedilemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Skips the preview print while another print flow holds the shared flag; otherwise it holds
    /// the flag for the whole run.
    /// </summary>
    private async Task PrintCurrentPreviewAsync()
    {
        if (_printFlowRunning)
        {
            Log("Başka bir yazdırma akışı devam ediyor; önizleme test baskısı başlatılmadı.");
            return;
        }

        // Set before the first await and cleared in finally, so a thrown send or license error
        // still releases the flag while the exception propagates to the caller.
        _printFlowRunning = true;
        try
        {
            await PrintCurrentPreviewCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            _printFlowRunning = false;
        }
    }

    /// <summary>
    /// Sends the label currently shown on the design surface as a test print; it writes no audit
    /// entry and no print-state record.
    /// </summary>
    private async Task PrintCurrentPreviewCoreAsync()
    {
        // Without both a template and a row on the surface there is nothing to build, so it only
        // logs.
        if (_surface.Template is null || _surface.Row is null)
        {
            Log("Önizleme satırı yok.");
            return;
        }

        ILabelRow sourceRow = _surface.Row;
        // Clone is used so the binding and calibration steps work on the copy returned, not on the
        // surface's own template object.
        LabelTemplate template = _surface.Template.Clone();
        Action sourceGuard = CaptureLoadedPrintSource(sourceRow);
        LoadedPrintSource.EnsureBoundPayload(template, sourceRow);
        HardwareDevicesDocument document = await LoadHardwareDocumentForPrintAsync().ConfigureAwait(true);
        // A selected sequence item decides the printer purpose by its kind; without one, the
        // active label type decides, with Box going to the box printer and anything else to the
        // product printer.
        PrinterDevicePurpose purpose = _currentSequenceItem is not null ? GetPrinterPurposeForKind(_currentSequenceItem.Kind) : (_activeLabelType == LabelType.Box ? PrinterDevicePurpose.BoxLabel : PrinterDevicePurpose.ProductLabel);
        ResolvedPrinterRoute route = ResolvePrinterRouteForPurpose(purpose, document, strictMode: true);
        LabelTemplate calibratedTemplate = ApplyPrinterOriginCalibration(template, route, document);
        // The print profile is chosen from the template's label type, which need not match the
        // source used for the printer purpose above.
        string zpl = ApplyRuntimePrintSettings(_zplBuilder.Build(calibratedTemplate, sourceRow), GetProfile(template.LabelType));

        // The last-ZPL snapshot is keyed to a sequence item, so it is written only when one is
        // selected.
        if (_currentSequenceItem is not null)
        {
            SaveLastZplSnapshot(zpl, _currentSequenceItem, route, PrintHashHelper.Sha256Short(zpl), calibratedTemplate);
        }

        await EnsureLicenseAllowsPrintBeforeSendAsync().ConfigureAwait(true);
        await SetRouteConnectionStateAsync(route, PrinterDeviceConnectionState.Connecting).ConfigureAwait(true);
        sourceGuard();
        await _zebraPrinter.SendZplAsync(route.IpAddress, route.Port, zpl, ZebraTcpPrinterSettings.Default).ConfigureAwait(true);
        await SetRouteConnectionStateAsync(route, PrinterDeviceConnectionState.Connected).ConfigureAwait(true);
        Log("Seçili önizleme etiketi yazıcıya gönderildi. Yazıcı: " + route.DisplayText + ". Bu test baskısı print-state kilidi üretmez.");
    }

    /// <summary>
    /// Legacy fallback routes get the template back unchanged; otherwise the device defined for the
    /// route's slot, possibly null, is handed to the calibration applicator.
    /// </summary>
    private static LabelTemplate ApplyPrinterOriginCalibration(LabelTemplate template, ResolvedPrinterRoute route, HardwareDevicesDocument document)
    {
        if (route.IsLegacyFallback)
            return template;
        PrinterDeviceDefinition? device = document.FindDevice(route.Slot);
        return Calibration.PrinterOriginCalibrationApplicator.Apply(template, device).Template;
    }

    /// <summary>
    /// Values come from the saved profile when one is given and from the UI controls otherwise; for
    /// example speed 4 and darkness 7 produce "~SD07" and "^PR4". The ZPL is returned unchanged
    /// when it has no ^CI28 command.
    /// </summary>
    private string ApplyRuntimePrintSettings(string zpl, ZebraLabelPrintProfile? profile = null)
    {
        int speed = profile?.PrintSpeedIps ?? (int)_speedNumber.Value;
        int darkness = profile?.Darkness ?? (int)_darknessNumber.Value;
        // An empty profile direction passes the ?? chain, so the whitespace check below is what
        // turns it into "N".
        string direction = profile?.PrintDirection ?? _directionCombo.SelectedItem?.ToString() ?? "N";
        if (string.IsNullOrWhiteSpace(direction))
            direction = "N";

        const string runtimeCodePageMarker = "^CI28";
        // The marker line carries the resolved values as a ^FX comment and then the ~SD darkness,
        // ^PR speed and ^FW direction commands that put them into effect.
        string runtimeMarker = $"^FX JT-ZEBRA-FAZ208-RUNTIME-PROFILE={(profile is null ? "UI-ACTIVE" : GetLabelTypeDisplay(profile.LabelType) + "-SAVED-PROFILE")};speed={speed};darkness={darkness};direction={direction}^FS{Environment.NewLine}~SD{darkness:00}{Environment.NewLine}^PR{speed}{Environment.NewLine}^FW{direction}{Environment.NewLine}";
        // Ordinal search finds only the first ^CI28, so the marker goes after that line alone.
        int codePageIndex = zpl.IndexOf(runtimeCodePageMarker, StringComparison.Ordinal);
        if (codePageIndex < 0)
            return zpl;
        int codePageLineEnd = zpl.IndexOf('\n', codePageIndex);
        // When ^CI28 sits on the last line with no newline, the marker is appended on a new line
        // at the end.
        if (codePageLineEnd < 0)
            return zpl + Environment.NewLine + runtimeMarker;
        // Inserting one past the '\n' puts the marker at the start of the next line; with CRLF
        // endings the '\n' is the final character of the line, so the marker still starts a clean
        // line.
        return zpl.Insert(codePageLineEnd + 1, runtimeMarker);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Each entry is prefixed with the local time as HH:mm:ss and ends with a newline.
    /// </summary>
    private void Log(string message)
    {
        _logText.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
    }

    /// <summary>
    /// The buttons may not exist yet, so each is updated only when present.
    /// </summary>
    private void SetPreviewButtonState(LabelType activeType)
    {
        if (_productPreviewButton is not null) _productPreviewButton.IsActive = activeType == LabelType.Product;
        if (_boxPreviewButton is not null) _boxPreviewButton.IsActive = activeType == LabelType.Box;
    }

    private static EliteButton MakeButton(string text, EventHandler onClick, int width)
    {
        // The minimum width is capped at 90: width 140 gives a 90x28 minimum, while width 70 keeps
        // a 70x28 minimum.
        var button = new EliteButton { Text = text, Width = width, Height = 30, MinimumSize = new Size(Math.Min(width, 90), 28), Margin = new Padding(3, 1, 3, 1) };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Adds a bold caption label followed by the control to a flow row, with the control's margin
    /// reset so it lines up with the caption.
    /// </summary>
    private static void AddFormatField(FlowLayoutPanel row, string label, Control control)
    {
        row.Controls.Add(new Label { Text = label, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 7, 2, 0), Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
        control.Margin = new Padding(0, 4, 8, 0);
        row.Controls.Add(control);
    }

    private static Label InlineLabel(string text)
    {
        return new Label { Text = text, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 13, 2, 0), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
    }

    /// <summary>
    /// Places the caption in the given column and the control in the next one, adding a 38-pixel
    /// absolute row style when the grid has no style at this row index.
    /// </summary>
    private static void AddPositionRow(TableLayoutPanel grid, int row, int column, string label, Control control)
    {
        if (grid.RowStyles.Count <= row)
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        grid.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, column, row);
        control.Dock = DockStyle.Fill;
        grid.Controls.Add(control, column + 1, row);
    }

    private static NumericUpDown NumberBox(decimal min, decimal max, decimal value, int decimals, int width)
    {
        // NumericUpDown throws when Value lies outside Minimum..Maximum, so callers must pass a
        // value within range.
        var number = new NumericUpDown { Minimum = min, Maximum = max, Value = value, DecimalPlaces = decimals, Width = width };
        WireNumericSelectAll(number);
        return number;
    }

    /// <summary>
    /// Selection is deferred with BeginInvoke so it runs after the control's own focus and click
    /// handling, which would otherwise replace the selection.
    /// </summary>
    private static void WireNumericSelectAll(NumericUpDown box)
    {
        // Sayı kutularına tıklayınca içerik otomatik seçili olsun.
        box.Enter += (_, _) => box.BeginInvoke(() => box.Select(0, box.Text.Length));
        box.GotFocus += (_, _) => box.BeginInvoke(() => box.Select(0, box.Text.Length));
        box.Click += (_, _) => box.BeginInvoke(() => box.Select(0, box.Text.Length));
        box.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                box.BeginInvoke(() => box.Select(0, box.Text.Length));
        };
        box.KeyDown += (_, e) =>
        {
            // When Tab or Enter leaves this box while another control is the form's active one,
            // focus is re-applied to that control after the key has been processed.
            if ((e.KeyCode == Keys.Tab || e.KeyCode == Keys.Enter) && !ReferenceEquals(box, box.FindForm()?.ActiveControl))
                box.BeginInvoke(() => box.FindForm()?.ActiveControl?.Focus());
        };
    }

    /// <summary>
    /// When min exceeds max the result is always min, because the outer Max wins.
    /// </summary>
    private static decimal ClampDecimal(decimal value, decimal min, decimal max)
    {
        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// Converts to a visible debug form and then shortens anything over 36 characters to the first
    /// 18, "..." and the last 10, so a 50-character value becomes 31 characters.
    /// </summary>
    private static string ShortCode(string value)
    {
        value = ZplFieldDataEncoder.ToVisibleDebugString(value);
        return value.Length <= 36 ? value : value[..18] + "..." + value[^10..];
    }

    private static void SetSplitterDistanceSafe(SplitContainer split, int desiredDistance)
    {
        // Windows Forms bazen layout aşamasında henüz gerçek genişliği 0 görür.
        // Bu durumda SplitterDistance'i zorlamak program açılışını çökertebilir.
        // Önce panel minimumları gerçek kullanılabilir alandan hesaplanır, sonra geçerli pozisyon verilir.
        try
        {
            if (split.IsDisposed || !split.IsHandleCreated)
                return;

            // Worked case: width 400 and splitter width 4 give usable 396, a panel minimum of
            // min(96, 131) = 96 and an allowed range of 96..300, so a desired distance of 50
            // becomes 96.
            int availableWidth = Math.Max(split.ClientSize.Width, split.Width);
            int splitterWidth = Math.Max(1, split.SplitterWidth);
            int usableWidth = availableWidth - splitterWidth;
            if (usableWidth < 12)
                return;

            // The minimum scales down on narrow controls: usable 30 gives 9, so both panels plus
            // the splitter still fit.
            int safePanelMin = Math.Max(1, Math.Min(96, usableWidth / 3 - 1));
            TrySetPanelMinSizes(split, safePanelMin);
            int minDistance = safePanelMin;
            int maxDistance = usableWidth - safePanelMin;
            if (maxDistance < minDistance)
                return;

            int safeDistance = Math.Min(maxDistance, Math.Max(minDistance, desiredDistance));
            if (split.SplitterDistance != safeDistance)
                split.SplitterDistance = safeDistance;
        }
        catch (ObjectDisposedException)
        {
            // Form kapanırken durumu sessizce geç.
        }
        catch (InvalidOperationException)
        {
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Sets both panel minimums to the same value and ignores disposal, state and argument errors
    /// that WinForms can raise during layout.
    /// </summary>
    private static void TrySetPanelMinSizes(SplitContainer split, int safePanelMin)
    {
        try
        {
            if (split.IsDisposed)
                return;

            safePanelMin = Math.Max(1, safePanelMin);
            if (split.Panel1MinSize != safePanelMin)
                split.Panel1MinSize = safePanelMin;
            if (split.Panel2MinSize != safePanelMin)
                split.Panel2MinSize = safePanelMin;
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Walks up from the executable folder to the first folder containing "templates" and falls
    /// back to the executable folder when none is found.
    /// </summary>
    private string ResolveAppRoot()
    {
        // EXE publish klasöründe templates olabilir; Debug/net8.0-windows çalışmasında
        // proje kökü bir üst/üstü klasördedir. templates klasörünü içeren köke kadar çıkarız.
        string current = AppContext.BaseDirectory;
        while (!string.IsNullOrWhiteSpace(current))
        {
            if (Directory.Exists(Path.Combine(current, "templates")))
                return current;
            string? parent = Directory.GetParent(current)?.FullName;
            // The loop ends at the filesystem root, where the parent equals the current path or is
            // null and becomes an empty string.
            if (string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
                break;
            current = parent ?? string.Empty;
        }
        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// The async void handler does not catch errors from InitializeAsync; they surface on the UI
    /// thread.
    /// </summary>
    private async void MainForm_Load(object? sender, EventArgs e)
    {
        await InitializeAsync().ConfigureAwait(true);
    }

    internal static TabPage CreateTab(string title)
    {
        return new TabPage(title) { Padding = new Padding(8), BackColor = Color.FromArgb(248, 249, 252) };
    }

    internal static Label CreateTopGroupLabel(string text)
    {
        return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
    }

    internal static LabelDesignSurface CreatePreviewSurface()
    {
        return new LabelDesignSurface { Dock = DockStyle.Fill, ZoomPercent = 185, ShowGrid = false, BackColor = Color.FromArgb(42, 42, 42), Margin = new Padding(0) };
    }

    internal static Control CreateCenteredLabelFrame(string title, LabelDesignSurface surface)
    {
        var group = new GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(8), Margin = new Padding(5) };
        // 1.4142 approximates the square root of 2, the ISO A-series ratio that matches the "A5"
        // caption.
        var stage = new AspectRatioPanel
        {
            Dock = DockStyle.Fill,
            AspectRatio = 1.4142F,
            Caption = "A5",
            CardPadding = 4,
            CaptionHeight = 24,
            BackColor = Color.FromArgb(238, 241, 247)
        };
        stage.Controls.Add(surface);
        group.Controls.Add(stage);
        return group;
    }

    /// <summary>
    /// Counters show their formatted start value; custom, fixed and remark items prefer the manual
    /// text; every other kind prefers the sample value, each falling back to the raw value when the
    /// preferred one is empty.
    /// </summary>
    internal static string GetDataPoolDisplayValue(RalroRo.Printing.Zebra.PrintEngine.Profiles.OutputDataPoolItem item)
    {
        return item.Kind switch
        {
            RalroRo.Printing.Zebra.PrintEngine.Profiles.OutputDataPoolItemKind.Counter => RalroRo.Printing.Zebra.PrintEngine.Profiles.CounterDefinition.FormatCounter(item.CounterStartValue, item.CounterFormat),
            RalroRo.Printing.Zebra.PrintEngine.Profiles.OutputDataPoolItemKind.Custom or RalroRo.Printing.Zebra.PrintEngine.Profiles.OutputDataPoolItemKind.FixedText or RalroRo.Printing.Zebra.PrintEngine.Profiles.OutputDataPoolItemKind.RemarkText => !string.IsNullOrEmpty(item.ManualText) ? item.ManualText : item.RawValue,
            _ => !string.IsNullOrEmpty(item.SampleValue) ? item.SampleValue : item.RawValue
        };
    }

    /// <summary>
    /// The last argument is the fallback, not a key: with ("A", "B", "-") it returns A's value if
    /// non-empty, else B's, else "-"; a single argument is returned as-is and no arguments give an
    /// empty string.
    /// </summary>
    internal static string FirstNonEmpty(IReadOnlyDictionary<string, string> fields, params string[] namesAndFallback)
    {
        foreach (string name in namesAndFallback.Take(Math.Max(0, namesAndFallback.Length - 1)))
        {
            if (fields.TryGetValue(name, out string? value) && !string.IsNullOrEmpty(value))
                return value;
        }
        return namesAndFallback.LastOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// These symbols are control or spacing characters rather than visible glyphs.
    /// </summary>
    private static bool IsActionControlSymbol(SpecialCharacterItem item) => item.Symbol is "GS" or "FNC1" or "TAB" or "CR" or "LF" or "NBSP";

    /// <summary>
    /// Any target other than Product, Box or Both shows "Kullanma".
    /// </summary>
    internal static string ColumnTargetDisplayText(ExcelColumnTarget target)
    {
        return target switch
        {
            ExcelColumnTarget.Product => "Ürün",
            ExcelColumnTarget.Box => "Koli",
            ExcelColumnTarget.Both => "Ürün + Koli",
            _ => "Kullanma"
        };
    }

    /// <summary>
    /// Builds the label key for the item and returns its existing print-state record or a new one.
    /// </summary>
    private PrintStateRecord EnsureSequenceState(PrintSequenceItem item)
    {
        return GetOrCreateState(item, BuildLabelKey(item));
    }
}
