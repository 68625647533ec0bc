/*
 * A dialog for matching the editor's 0,0 point to the physical label's 0,0 on one selected Zebra
 * printer: it loads the device list from the hardware store, fills the origin, DPI, media and
 * label-size fields, sends a test label over TCP and then verifies and locks the values in the
 * stored calibration. On load, LoadDocumentAsync fills the printer list and LoadSelectedDevice
 * chooses the field values from a pending test, a saved calibration or the selected template.
 * SendTestAsync builds a candidate profile from the fields, prints it, records it as the pending
 * test and saves. VerifyAndLockAsync can only run while the fields still equal that pending test.
 * Three flags are shared by all handlers: _loading stops change handlers from treating writes made
 * by code as user edits, _commandRunning blocks reentry and closing during awaits, and _editing
 * decides whether values may change and be locked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.Calibration;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.App;

public sealed class PrinterOriginCalibrationForm : Form
{
    private readonly HardwareDeviceStore _store;
    private readonly ZebraTcpPrinter _printer;
    private readonly ZplBuilder _zplBuilder;
    /// <summary>
    /// Awaited before every send; if it throws, the send is abandoned before the printer is
    /// contacted, so the device is not marked as failed.
    /// </summary>
    private readonly Func<System.Threading.Tasks.Task> _ensureLicenseAllowsPrintAsync;
    private readonly Action<string> _log;
    private readonly string _operatorName;
    /// <summary>
    /// When false the form is read-only: every command handler returns at once and UpdateView keeps
    /// all inputs and buttons disabled.
    /// </summary>
    private readonly bool _canModify;
    /// <summary>
    /// Root folder under which SaveTestSnapshot creates the origin-calibration folder for test ZPL
    /// and evidence files.
    /// </summary>
    private readonly string _runtimeRoot;
    /// <summary>
    /// Either template may be null; the label type combo picks between them, and a null template
    /// leaves label size and DPI as they are.
    /// </summary>
    private readonly LabelTemplate? _productTemplate;
    private readonly LabelTemplate? _boxTemplate;
    /// <summary>
    /// Clamped in the constructor to 0..30 and passed unchanged into every candidate profile.
    /// </summary>
    private readonly int _darkness;
    /// <summary>
    /// Clamped in the constructor to 1..14 and passed unchanged into every candidate profile.
    /// </summary>
    private readonly int _speed;

    /// <summary>
    /// Holds a default document until the Load event replaces it with the store's copy; all device
    /// objects shown come from this instance.
    /// </summary>
    private HardwareDevicesDocument _document = HardwareDevicesDocument.CreateDefault();
    /// <summary>
    /// Set while code writes to controls, so the SelectedIndexChanged and ValueChanged handlers
    /// skip their work and do not report a user change.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while the origin, DPI and media may be changed and then locked; set by
    /// LoadSelectedDevice and unlock, cleared after a successful verify.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// True while an async command is awaiting; it blocks a second command, cancels FormClosing and
    /// disables the selection combos.
    /// </summary>
    private bool _commandRunning;

    private readonly ComboBox _printerCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox _labelTypeCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox _dpiCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly ComboBox _mediaCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// Stored or template values are passed through Clamp before being assigned, so an offset of
    /// 150 mm is shown as 100 and -120 as -100.
    /// </summary>
    private readonly NumericUpDown _originX = CreateNumber(-100M, 100M, 0M, 2, 132);
    private readonly NumericUpDown _originY = CreateNumber(-100M, 100M, 0M, 2, 132);
    private readonly NumericUpDown _labelWidth = CreateNumber(5M, 300M, 50M, 2, 132);
    private readonly NumericUpDown _labelHeight = CreateNumber(5M, 300M, 30M, 2, 132);
    /// <summary>
    /// Zero decimal places, so the value is a whole number from 1 to 20 and the (int) cast in the
    /// copies handler loses nothing.
    /// </summary>
    private readonly NumericUpDown _copies = CreateNumber(1M, 20M, 1M, 0, 72);
    private readonly Label _identityLabel = CreateValueLabel();
    private readonly Label _statusLabel = CreateValueLabel();
    private readonly Label _auditLabel = CreateValueLabel();
    private readonly Label _directionLabel = CreateValueLabel();
    private readonly Label _messageLabel = CreateValueLabel();
    private readonly Button _testOneButton = new()
    {
        Text = "1 ADET TEST BAS",
        Width = 132,
        Height = 34,
        Font = new("Segoe UI", 9F, FontStyle.Bold)
    };

    private readonly Button _testCopiesButton = new()
    {
        Text = "ADET KADAR TEST BAS",
        Width = 174,
        Height = 34,
        Font = new("Segoe UI", 9F, FontStyle.Bold)
    };

    private readonly Button _unlockButton = new()
    {
        Text = "KALİBRASYONU YENİDEN AÇ",
        Width = 206,
        Height = 34
    };

    private readonly Button _verifyButton = new()
    {
        Text = "DOĞRULA VE KİLİTLE",
        Width = 174,
        Height = 34,
        Font = new("Segoe UI", 9F, FontStyle.Bold)
    };

    public PrinterOriginCalibrationForm(
        HardwareDeviceStore store,
        ZebraTcpPrinter printer,
        ZplBuilder zplBuilder,
        Func<System.Threading.Tasks.Task> ensureLicenseAllowsPrintAsync,
        Action<string> log,
        string operatorName,
        bool canModify,
        string runtimeRoot,
        LabelTemplate? productTemplate,
        LabelTemplate? boxTemplate,
        int darkness,
        int speed)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _printer = printer ?? throw new ArgumentNullException(nameof(printer));
        _zplBuilder = zplBuilder ?? throw new ArgumentNullException(nameof(zplBuilder));
        _ensureLicenseAllowsPrintAsync = ensureLicenseAllowsPrintAsync ?? throw new ArgumentNullException(nameof(ensureLicenseAllowsPrintAsync));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // A null, empty or blank operator name is replaced by a fixed placeholder, so audit
        // records and snapshots always carry a name.
        _operatorName = string.IsNullOrWhiteSpace(operatorName) ? "Bilinmeyen kullanıcı" : operatorName.Trim();
        _canModify = canModify;
        _runtimeRoot = runtimeRoot ?? throw new ArgumentNullException(nameof(runtimeRoot));
        _productTemplate = productTemplate;
        _boxTemplate = boxTemplate;
        _darkness = Math.Clamp(darkness, 0, 30);
        _speed = Math.Clamp(speed, 1, 14);

        Text = "Yazıcı Sıfır Noktası Kalibrasyonu";
        Width = 790;
        Height = 690;
        MinimumSize = new(760, 650);
        StartPosition = FormStartPosition.CenterParent;
        Font = new("Segoe UI", 9.5F);
        BackColor = Color.FromArgb(246, 248, 252);
        MinimizeBox = false;
        MaximizeBox = false;

        BuildUi();
        WireEvents();

        // ConfigureAwait(true) keeps the continuation on the UI thread, which every control update
        // after the await needs.
        Load += async (_, _) => await LoadDocumentAsync().ConfigureAwait(true);
        // Closing is refused while a send, unlock or verify is in progress, so a store save or
        // printer send is never cut off by the dialog going away.
        FormClosing += (_, e) => e.Cancel = _commandRunning;
    }

    /// <summary>
    /// Set only after an unlock or verify has been saved to the store; the caller can read it after
    /// the dialog closes to know calibration data changed.
    /// </summary>
    public bool CalibrationChanged { get; private set; }

    private void BuildUi()
    {
        _labelTypeCombo.Items.AddRange(["ÜRÜN", "KOLİ"]);
        // Box profile is preselected only when there is no product template and a box template
        // exists; in every other case, including both null, the product profile is chosen.
        _labelTypeCombo.SelectedIndex = _productTemplate is not null || _boxTemplate is null ? 0 : 1;
        // Items are boxed ints; SelectedDpi and SelectDpi depend on them being int rather than
        // strings.
        _dpiCombo.Items.AddRange([203, 300, 600]);
        _mediaCombo.Items.AddRange(["Gap/Web", "Continuous", "Mark"]);
        _mediaCombo.SelectedIndex = 0;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new(14),
            BackColor = BackColor
        };
        layout.RowStyles.Add(new(SizeType.Absolute, 74));
        layout.RowStyles.Add(new(SizeType.Absolute, 122));
        layout.RowStyles.Add(new(SizeType.Absolute, 158));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 54));
        Controls.Add(layout);

        var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(20, 34, 58), Padding = new(14, 8, 14, 8) };
        header.Controls.Add(new Label
        {
            Text = "TUVAL / BASKI 0 NOKTASI",
            Dock = DockStyle.Top,
            Height = 28,
            Font = new("Segoe UI", 13F, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        });
        header.Controls.Add(new Label
        {
            Text = "Editördeki 0,0 ile fiziksel etiketin 0,0 noktasını bir kez eşleştirir; tasarım elemanlarını oynatmaz.",
            Dock = DockStyle.Bottom,
            Height = 26,
            ForeColor = Color.FromArgb(205, 220, 245),
            TextAlign = ContentAlignment.MiddleLeft
        });
        layout.Controls.Add(header, 0, 0);

        var connection = new GroupBox { Text = "Fiziksel yazıcı ve kalibrasyon bağlamı", Dock = DockStyle.Fill, Padding = new(10) };
        var connectionGrid = CreateGrid(4, 2, 140);
        AddRow(connectionGrid, 0, "Fiziksel yazıcı", _printerCombo);
        AddRow(connectionGrid, 1, "Etiket profili", _labelTypeCombo);
        AddRow(connectionGrid, 2, "Kalıcı kimlik", _identityLabel);
        AddRow(connectionGrid, 3, "Durum", _statusLabel);
        connection.Controls.Add(connectionGrid);
        layout.Controls.Add(connection, 0, 1);

        var calibration = new GroupBox { Text = "Gerçek 0,0 kalibrasyonu", Dock = DockStyle.Fill, Padding = new(10) };
        var calibrationGrid = CreateGrid(5, 2, 160);
        AddRow(calibrationGrid, 0, "Fiziksel X / Y (mm)", MakeInline(_originX, new Label { Text = " / ", AutoSize = true, Padding = new(5, 7, 5, 0) }, _originY));
        AddRow(calibrationGrid, 1, "DPI", _dpiCombo);
        AddRow(calibrationGrid, 2, "Medya türü", _mediaCombo);
        AddRow(calibrationGrid, 3, "Etiket En / Boy (mm)", MakeInline(_labelWidth, new Label { Text = " / ", AutoSize = true, Padding = new(5, 7, 5, 0) }, _labelHeight));
        AddRow(calibrationGrid, 4, "Yön doğrulaması", _directionLabel);
        calibration.Controls.Add(calibrationGrid);
        layout.Controls.Add(calibration, 0, 2);

        var test = new GroupBox { Text = "Bağımsız fiziksel test", Dock = DockStyle.Fill, Padding = new(10) };
        var testLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4
        };
        testLayout.RowStyles.Add(new(SizeType.Absolute, 48));
        testLayout.RowStyles.Add(new(SizeType.Absolute, 46));
        testLayout.RowStyles.Add(new(SizeType.Absolute, 46));
        testLayout.RowStyles.Add(new(SizeType.Percent, 100));
        testLayout.Controls.Add(new InfoLabel("Test etiketi") { Dock = DockStyle.Fill, Text = "Test etiketi dış sınır, 0,0 nişanı, cetvel ve kullanılan X/Y bilgisini basar. Üretim kodu kullanmaz; kod sicili, iş ve sayaçları değiştirmez.", ForeColor = Color.FromArgb(55, 65, 82), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        var testButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
        testButtons.Controls.Add(_testOneButton);
        testButtons.Controls.Add(new Label { Text = "Test adedi", AutoSize = true, Padding = new(14, 8, 2, 0) });
        testButtons.Controls.Add(_copies);
        testButtons.Controls.Add(_testCopiesButton);
        testLayout.Controls.Add(testButtons, 0, 1);
        var calibrationButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
        calibrationButtons.Controls.Add(_unlockButton);
        calibrationButtons.Controls.Add(_verifyButton);
        testLayout.Controls.Add(calibrationButtons, 0, 2);
        var audit = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        audit.RowStyles.Add(new(SizeType.Percent, 50));
        audit.RowStyles.Add(new(SizeType.Percent, 50));
        _auditLabel.Dock = DockStyle.Fill;
        _messageLabel.Dock = DockStyle.Fill;
        audit.Controls.Add(_auditLabel, 0, 0);
        audit.Controls.Add(_messageLabel, 0, 1);
        testLayout.Controls.Add(audit, 0, 3);
        test.Controls.Add(testLayout);
        layout.Controls.Add(test, 0, 3);

        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new(0, 8, 0, 0) };
        var close = new Button { Text = "Kapat", Width = 110, Height = 34 };
        close.Click += (_, _) => Close();
        footer.Controls.Add(close);
        layout.Controls.Add(footer, 0, 4);

        // Enter clicks the verify button, but VerifyAndLockAsync still applies its own guards, so
        // this cannot lock a calibration that is not ready.
        AcceptButton = _verifyButton;
        CancelButton = close;
    }

    private void WireEvents()
    {
        // LoadDocumentAsync sets the index while _loading is true and calls LoadSelectedDevice
        // itself, so the initial selection loads the device once, not twice.
        _printerCombo.SelectedIndexChanged += (_, _) => { if (!_loading) LoadSelectedDevice(); };
        _labelTypeCombo.SelectedIndexChanged += (_, _) =>
        {
            if (_loading) return;
            // Switching between product and box profile updates the label size and possibly DPI
            // while keeping the operator's origin values.
            LoadTemplateContext(preserveOrigin: true);
            UpdateView();
        };
        // Any user edit of origin, DPI or media posts a warning; UpdateView then disables verify
        // unless the values still equal the pending test.
        EventHandler valueChanged = (_, _) =>
        {
            if (_loading) return;
            _messageLabel.Text = "Değer değişti. Doğrulamadan önce yeni test etiketi basılmalıdır.";
            _messageLabel.ForeColor = Color.DarkOrange;
            UpdateView();
        };
        _originX.ValueChanged += valueChanged;
        _originY.ValueChanged += valueChanged;
        _dpiCombo.SelectedIndexChanged += valueChanged;
        _mediaCombo.SelectedIndexChanged += valueChanged;
        _testOneButton.Click += async (_, _) => await SendTestAsync(1).ConfigureAwait(true);
        _testCopiesButton.Click += async (_, _) => await SendTestAsync((int)_copies.Value).ConfigureAwait(true);
        _unlockButton.Click += async (_, _) =>
        {
            if (!_canModify || _commandRunning) return;
            var device = GetSelectedDevice();
            if (device is null) return;
            // A cancelled dialog or a blank reason aborts before anything is changed, so every
            // unlock stored has a reason.
            var reason = Special.PromptTextDialog.ShowDialog(this, "Kalibrasyonu yeniden aç", "Yeniden doğrulama gerekçesi", "");
            if (string.IsNullOrWhiteSpace(reason)) return;

            // Set before the first await so a second click or a close attempt during the save is
            // refused.
            _commandRunning = true;
            UpdateView();
            try
            {
                // Records operator, reason and time on the in-memory calibration; the document is
                // only persisted by the save below.
                device.OriginCalibration.Unlock(_operatorName, reason, DateTimeOffset.UtcNow);
                _document.Touch();
                await _store.SaveAsync(_document).ConfigureAwait(true);
                CalibrationChanged = true;
                // Unlocking makes the fields editable again, and a new physical test is needed
                // before verify is enabled.
                _editing = true;
                _messageLabel.Text = "Kilidi açan kullanıcı ve gerekçe kaydedildi. Eski değerler korunur; yeni fiziksel doğrulama tamamlanmadan üretime uygulanmaz.";
                _messageLabel.ForeColor = Color.DarkOrange;
            }
            catch (Exception ex)
            {
                _messageLabel.Text = "Kalibrasyon kilidi açılamadı: " + ex.Message;
                _messageLabel.ForeColor = Color.Firebrick;
                // Reloading from the store drops the in-memory unlock that could not be saved, so
                // the form again shows what is actually persisted.
                await LoadDocumentAsync().ConfigureAwait(true);
            }
            finally
            {
                _commandRunning = false;
                UpdateView();
            }
        };
        _verifyButton.Click += async (_, _) => await VerifyAndLockAsync().ConfigureAwait(true);
    }

    private async System.Threading.Tasks.Task LoadDocumentAsync()
    {
        _loading = true;
        try
        {
            // If LoadAsync throws, _document and the printer list keep their previous contents and
            // LoadSelectedDevice below still runs on them.
            _document = await _store.LoadAsync().ConfigureAwait(true);
            _printerCombo.Items.Clear();
            // Devices are listed in slot order; undefined devices still appear, labelled as
            // undefined instead of showing an endpoint.
            foreach (var device in _document.Devices.OrderBy(x => x.Slot))
                _printerCombo.Items.Add(new PrinterItem(device.Slot, $"{device.EffectiveDisplayName} — {(device.IsDefined ? device.EndpointText : "tanımsız")}"));
            // The selection is made while _loading is true, so the combo handler skips it and the
            // call after the finally block does the load.
            if (_printerCombo.Items.Count > 0) _printerCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            _messageLabel.Text = "Donanım ayarı okunamadı: " + ex.Message;
            _messageLabel.ForeColor = Color.Firebrick;
        }
        finally { _loading = false; }
        // Runs after _loading has been reset, because LoadSelectedDevice sets and clears the flag
        // itself.
        LoadSelectedDevice();
    }

    /// <summary>
    /// Fields are filled from one of three sources in priority order: the pending physical test,
    /// then a saved calibration (Revision above zero), then the selected template's offsets.
    /// </summary>
    private void LoadSelectedDevice()
    {
        _loading = true;
        try
        {
            var device = GetSelectedDevice();
            // Returning inside the try still runs the finally block, but also skips the UpdateView
            // call at the end, so an empty list leaves the view as it was.
            if (device is null) return;
            device.Normalize();
            var calibration = device.OriginCalibration;
            _identityLabel.Text = device.DeviceId;

            // A pending test wins so the fields show exactly what was printed, which lets
            // PendingTestMatches succeed and verify be enabled without retyping.
            if (calibration.HasPendingPhysicalTest)
            {
                _originX.Value = Clamp(calibration.PendingOriginXMm!.Value, _originX);
                _originY.Value = Clamp(calibration.PendingOriginYMm!.Value, _originY);
                SelectDpi(calibration.PendingDpi!.Value);
                SelectMedia(calibration.PendingMediaType);
                // Editing stays off when the calibration is already verified and locked, even if a
                // pending test is recorded.
                _editing = _canModify && !calibration.IsVerifiedAndLocked;
            }
            else if (calibration.Revision > 0)
            {
                _originX.Value = Clamp(calibration.OriginXMm, _originX);
                _originY.Value = Clamp(calibration.OriginYMm, _originY);
                SelectDpi(calibration.Dpi);
                SelectMedia(calibration.MediaType);
                // A saved calibration stays read-only once verified; other states such as needing
                // reverification open it for editing when the user may modify.
                _editing = calibration.State != PrinterOriginCalibrationState.Verified && _canModify;
            }
            else
            {
                // With no calibration yet, the template's physical print offsets are the starting
                // candidate and DPI falls back to 203; media keeps its current selection.
                var template = GetSelectedTemplate();
                _originX.Value = Clamp(template?.PhysicalPrintOffsetXMm ?? 0M, _originX);
                _originY.Value = Clamp(template?.PhysicalPrintOffsetYMm ?? 0M, _originY);
                SelectDpi(template?.Dpi ?? 203);
                _editing = _canModify;
            }

            // Sets the label size from the template; DPI is then taken from the template unless a
            // physical test is pending.
            LoadTemplateContext(preserveOrigin: true);
            _messageLabel.Text = _canModify
                ? "Artı/eksi yönünü test etiketi üzerinde ölçün. Fiziksel test olmadan kilitleme yapılmaz."
                : "Bu ekran salt okunur. Kalibrasyon için yönetici hesabı gerekir.";
            _messageLabel.ForeColor = _canModify ? Color.FromArgb(55, 65, 82) : Color.Firebrick;
        }
        finally { _loading = false; }
        UpdateView();
    }

    private void LoadTemplateContext(bool preserveOrigin)
    {
        var template = GetSelectedTemplate();
        if (template is null) return;
        // Saves the previous flag and restores it instead of clearing it, because this method is
        // also called from LoadSelectedDevice while _loading is already true.
        var old = _loading;
        _loading = true;
        try
        {
            // Label width and height always follow the template; the user cannot edit them, and
            // they become part of the tested and locked context.
            _labelWidth.Value = Clamp(template.LabelWidthMm, _labelWidth);
            _labelHeight.Value = Clamp(template.LabelHeightMm, _labelHeight);
            if (!preserveOrigin)
            {
                _originX.Value = Clamp(template.PhysicalPrintOffsetXMm, _originX);
                _originY.Value = Clamp(template.PhysicalPrintOffsetYMm, _originY);
            }
            // While a test is pending the DPI it was printed with is kept, otherwise the fields
            // would no longer match the pending test and verify would stay disabled.
            if (GetSelectedDevice()?.OriginCalibration.HasPendingPhysicalTest != true)
                SelectDpi(template.Dpi);
        }
        finally { _loading = old; }
    }

    private async System.Threading.Tasks.Task SendTestAsync(int copies)
    {
        // Guards repeat the button state checks because this can also be reached while a command
        // is still finishing.
        if (_commandRunning || !_canModify) return;
        var device = GetSelectedDevice();
        if (device is null || !device.IsUsableForPrint)
        {
            MessageBox.Show(this, "Seçili fiziksel yazıcı aktif ve geçerli IP/Port ile tanımlı değil.", "Kalibrasyon", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _commandRunning = true;
        UpdateView();
        // The two flags split failures into three stages: before sending (profile or licence
        // refused), during sending (printer failure) and after sending (recording failed).
        var sending = false;
        var sent = false;
        try
        {
            // Validate throws on an invalid combination of fields, which lands in the catch with
            // sending still false, so the printer is never contacted.
            var profile = BuildCandidateProfile(device);
            // The chain is: build the boundary-grid test template, apply the candidate profile,
            // render ZPL with the test row, decorate it for the profile, then set the copy count.
            var baseTemplate = CalibrationTestLabelFactory.CreateTemplate(CalibrationTestPrintKind.OriginBoundaryGrid, profile);
            var template = CalibrationTemplateApplier.Apply(baseTemplate, profile);
            var row = CalibrationTestLabelFactory.CreateRow(CalibrationTestPrintKind.OriginBoundaryGrid);
            var zpl = _zplBuilder.Build(template, row);
            zpl = CalibrationZplDecorator.Apply(zpl, profile);
            zpl = CalibrationZplCopies.Apply(zpl, copies);

            await _ensureLicenseAllowsPrintAsync().ConfigureAwait(true);
            sending = true;
            await _printer.SendZplAsync(device.IpAddress, device.Port, zpl, ZebraTcpPrinterSettings.Default).ConfigureAwait(true);
            sent = true;

            var now = DateTimeOffset.UtcNow;
            // The profile's values are recorded as the pending test; VerifyAndLockAsync later
            // accepts only field values that equal them.
            device.OriginCalibration.RecordPhysicalTest(profile.XOffsetMm, profile.YOffsetMm, profile.Dpi, profile.MediaType, profile.LabelWidthMm, profile.LabelHeightMm, copies, _operatorName, now);
            device.LastConnectionState = PrinterDeviceConnectionState.Available;
            device.LastError = string.Empty;
            device.LastTestedAtUtc = now;
            device.UpdatedAtUtc = now;
            _document.Touch();
            await _store.SaveAsync(_document).ConfigureAwait(true);
            // The snapshot is written after the store save; if it throws, sent is true and the
            // message tells the operator the label went out but was not re-sent.
            SaveTestSnapshot(zpl, device, copies, now);

            _messageLabel.Text = $"{copies} adet bağımsız 0,0 test etiketi gönderildi. Fiziksel sonucu ölçüp doğrulayın.";
            _messageLabel.ForeColor = Color.ForestGreen;
            _log($"Tuval/Baskı 0 noktası test etiketi gönderildi: {device.EffectiveDisplayName} | Aday X/Y={_originX.Value:0.##}/{_originY.Value:0.##} | Adet={copies} | Üretim durumu değişmedi.");
            UpdateView();
        }
        catch (Exception ex)
        {
            // Only a failed send marks the printer; a refused profile or licence never contacted it.
            if (sending && !sent)
            {
                device.LastConnectionState = PrinterDeviceConnectionState.Failed;
                device.LastError = ex.Message;
                device.LastTestedAtUtc = DateTimeOffset.UtcNow;
                // A failed save here is ignored so the dialog reports the original printer error
                // rather than the save error.
                try { await _store.SaveAsync(_document).ConfigureAwait(true); } catch { }
            }

            _messageLabel.Text = (sent ? "Test yazıcıya gönderildi, ancak kanıt kaydı tamamlanamadı. Otomatik tekrar gönderilmedi: " : "Test baskısı gönderilemedi: ") + ex.Message;
            _messageLabel.ForeColor = Color.Firebrick;
            MessageBox.Show(this, ex.Message, "0,0 Test Baskısı", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _commandRunning = false;
            // Buttons are first switched on wholesale and then UpdateView narrows them to what the
            // current device and state allow.
            SetCommandButtonsEnabled(true);
            UpdateView();
        }
    }

    private async System.Threading.Tasks.Task VerifyAndLockAsync()
    {
        // Verify is only allowed while editing; after a successful lock _editing is false until
        // the calibration is unlocked again.
        if (_commandRunning || !_canModify || !_editing) return;
        var device = GetSelectedDevice();
        if (device is null) return;

        try
        {
            _commandRunning = true;
            UpdateView();
            // The calibration itself decides whether the current values may be locked; a refusal
            // throws and is handled by reloading from the store.
            device.OriginCalibration.VerifyAndLock(_originX.Value, _originY.Value, SelectedDpi(), SelectedMedia(), _labelWidth.Value, _labelHeight.Value, _operatorName, DateTimeOffset.UtcNow);
            device.UpdatedAtUtc = DateTimeOffset.UtcNow;
            _document.Touch();
            await _store.SaveAsync(_document).ConfigureAwait(true);
            CalibrationChanged = true;
            _editing = false;
            _messageLabel.Text = $"Kalibrasyon doğrulandı ve kilitlendi. Revizyon: {device.OriginCalibration.Revision}.";
            _messageLabel.ForeColor = Color.ForestGreen;
            _log($"Tuval/Baskı 0 noktası doğrulandı: {device.EffectiveDisplayName} | Rev={device.OriginCalibration.Revision} | X/Y={device.OriginCalibration.OriginXMm:0.##}/{device.OriginCalibration.OriginYMm:0.##}.");
            UpdateView();
        }
        catch (Exception ex)
        {
            // The reload comes before the message because LoadSelectedDevice overwrites the
            // message label; in the other order the error text would be replaced.
            await LoadDocumentAsync().ConfigureAwait(true);
            _messageLabel.Text = ex.Message;
            _messageLabel.ForeColor = Color.Firebrick;
            MessageBox.Show(this, ex.Message, "Doğrulama gerekli", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _commandRunning = false; UpdateView(); }
    }

    /// <summary>
    /// The profile name is "ORIGIN_" plus at most the first eight characters of DeviceId:
    /// "A1B2C3D4E5" gives "ORIGIN_A1B2C3D4", and a shorter id is used whole.
    /// </summary>
    private PrinterCalibrationProfile BuildCandidateProfile(PrinterDeviceDefinition device)
    {
        var profile = new PrinterCalibrationProfile(
            "ORIGIN_" + device.DeviceId[..Math.Min(8, device.DeviceId.Length)],
            device.IpAddress,
            device.Port,
            SelectedDpi(),
            _labelWidth.Value,
            _labelHeight.Value,
            _originX.Value,
            _originY.Value,
            0M,
            100M,
            _darkness,
            _speed,
            SelectedMedia(),
            "TEST_ONLY_NO_PRODUCTION_STATE");
        // Throws on invalid values before any ZPL is built or the licence is checked.
        profile.Validate();
        return profile;
    }

    private void SaveTestSnapshot(string zpl, PrinterDeviceDefinition device, int copies, DateTimeOffset timestamp)
    {
        var dir = Path.Combine(_runtimeRoot, "origin-calibration");
        Directory.CreateDirectory(dir);
        // Local time down to seven fractional second digits, so two tests in the same second still
        // get different file names.
        var stamp = timestamp.ToLocalTime().ToString("yyyyMMdd_HHmmss_fffffff", CultureInfo.InvariantCulture);
        var name = $"ORIGIN_TEST_{stamp}_{device.DeviceId[..Math.Min(8, device.DeviceId.Length)]}.zpl";
        var path = Path.Combine(dir, name);
        // UTF-8 encoding is passed explicitly so the ZPL bytes on disk do not depend on the
        // machine's default encoding.
        File.WriteAllText(path, zpl, System.Text.Encoding.UTF8);
        // The hash is computed from the bytes read back from disk, so it covers exactly what was
        // written, and it is stored as uppercase hex beside the file.
        File.WriteAllText(path + ".sha256", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))));
        // The LAST_ORIGIN_TEST files are overwritten by each test, while the time-stamped file and
        // its hash are kept.
        File.WriteAllText(Path.Combine(dir, "LAST_ORIGIN_TEST.zpl"), zpl, System.Text.Encoding.UTF8);
        // Field values are read from the controls at this moment; they are the ones sent, because
        // the controls are disabled while the command runs.
        File.WriteAllText(Path.Combine(dir, "LAST_ORIGIN_TEST_INFO.txt"),
            $"Time={timestamp:O}{Environment.NewLine}DeviceId={device.DeviceId}{Environment.NewLine}Printer={device.EffectiveDisplayName} ({device.EndpointText}){Environment.NewLine}CandidateXY={_originX.Value:0.##}/{_originY.Value:0.##}{Environment.NewLine}Dpi={SelectedDpi()}{Environment.NewLine}Media={SelectedMedia()}{Environment.NewLine}Label={_labelWidth.Value:0.##}x{_labelHeight.Value:0.##}{Environment.NewLine}Copies={copies}{Environment.NewLine}Operator={_operatorName}{Environment.NewLine}ProductionState=UNCHANGED{Environment.NewLine}File={path}{Environment.NewLine}", System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Recomputes status text and every enabled state from the selected device's calibration;
    /// handlers call it after any change instead of toggling controls themselves.
    /// </summary>
    private void UpdateView()
    {
        _printerCombo.Enabled = !_commandRunning;
        _labelTypeCombo.Enabled = !_commandRunning;
        var device = GetSelectedDevice();
        var calibration = device?.OriginCalibration;
        // With no selected device the command buttons are switched off and the status, audit and
        // direction labels keep their old text.
        if (device is null || calibration is null)
        {
            SetCommandButtonsEnabled(false);
            return;
        }
        calibration.Normalize();
        _statusLabel.Text = calibration.State switch
        {
            PrinterOriginCalibrationState.Verified => $"DOĞRULANDI VE KİLİTLİ — Revizyon {calibration.Revision}",
            PrinterOriginCalibrationState.PendingPhysicalVerification => "TEST YAPILDI — FİZİKSEL DOĞRULAMA BEKLİYOR",
            PrinterOriginCalibrationState.NeedsReverification => "YENİDEN DOĞRULAMA GEREKİYOR",
            _ => "DOĞRULANMADI — Varsayılan 0,0"
        };
        _statusLabel.ForeColor = calibration.State == PrinterOriginCalibrationState.Verified ? Color.ForestGreen : Color.DarkOrange;
        // A locked calibration whose context no longer matches the current DPI or label size is
        // flagged in red, overriding the state text above.
        if (calibration.IsVerifiedAndLocked && !calibration.CanApplyToContext(SelectedDpi(), _labelWidth.Value, _labelHeight.Value))
        {
            _statusLabel.Text = "ETİKET ÖLÇÜSÜ / DPI FARKLI — yeniden doğrulama gerekiyor";
            _statusLabel.ForeColor = Color.Firebrick;
        }
        _directionLabel.Text = calibration.DirectionVerification;
        _directionLabel.ForeColor = calibration.State == PrinterOriginCalibrationState.Verified ? Color.ForestGreen : Color.DarkOrange;
        _auditLabel.Text = calibration.VerifiedAtUtc is null
            ? "Henüz doğrulanmış fiziksel 0,0 kaydı yok."
            : $"Son doğrulama: {calibration.VerifiedAtUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm:ss} — {calibration.VerifiedBy} — {calibration.BuildContextKey()}";

        var editable = _canModify && _editing && !_commandRunning;
        _originX.Enabled = editable;
        _originY.Enabled = editable;
        _dpiCombo.Enabled = editable;
        _mediaCombo.Enabled = editable;
        // Label size is never editable here; it always comes from the selected template.
        _labelWidth.Enabled = false;
        _labelHeight.Enabled = false;
        // Unlock is offered only for a saved calibration (Revision above zero) that is not already
        // being edited.
        _unlockButton.Enabled = _canModify && !_editing && !_commandRunning && calibration.Revision > 0;
        // For example, after a test at X=1.50 a change to 1.60 disables verify until a new test is
        // printed or the value is set back to 1.50.
        var matchesPendingTest = calibration.PendingTestMatches(_originX.Value, _originY.Value, SelectedDpi(), SelectedMedia(), _labelWidth.Value, _labelHeight.Value);
        _verifyButton.Enabled = editable && matchesPendingTest;
        _testOneButton.Enabled = _canModify && device.IsUsableForPrint && !_commandRunning;
        _testCopiesButton.Enabled = _testOneButton.Enabled;
        _copies.Enabled = _testOneButton.Enabled;
    }

    /// <summary>
    /// Sets all four buttons without regard to device or calibration state; callers rely on
    /// UpdateView for the exact states.
    /// </summary>
    private void SetCommandButtonsEnabled(bool enabled)
    {
        _testOneButton.Enabled = enabled && _canModify;
        _testCopiesButton.Enabled = enabled && _canModify;
        _verifyButton.Enabled = enabled && _canModify;
        _unlockButton.Enabled = enabled && _canModify;
    }

    /// <summary>
    /// The combo stores only the slot, so the device is looked up again in the current _document
    /// each time.
    /// </summary>
    private PrinterDeviceDefinition? GetSelectedDevice() => _printerCombo.SelectedItem is PrinterItem item ? _document.FindDevice(item.Slot) : null;
    /// <summary>
    /// Index 1 is the box profile; any other index, including none, gives the product template.
    /// </summary>
    private LabelTemplate? GetSelectedTemplate() => _labelTypeCombo.SelectedIndex == 1 ? _boxTemplate : _productTemplate;
    /// <summary>
    /// Returns 203 when nothing is selected, matching the fallback used by SelectDpi.
    /// </summary>
    private int SelectedDpi() => _dpiCombo.SelectedItem is int dpi ? dpi : 203;
    private string SelectedMedia() => string.IsNullOrWhiteSpace(_mediaCombo.Text) ? "Gap/Web" : _mediaCombo.Text.Trim();
    /// <summary>
    /// A DPI not in the list, for example 400, selects 203 instead.
    /// </summary>
    private void SelectDpi(int dpi) => _dpiCombo.SelectedItem = _dpiCombo.Items.Contains(dpi) ? dpi : 203;
    /// <summary>
    /// Matches existing items case-insensitively, so "mark" selects "Mark"; a value that is not
    /// listed is appended and selected, so stored media is shown and saved unchanged.
    /// </summary>
    private void SelectMedia(string? media)
    {
        var value = string.IsNullOrWhiteSpace(media) ? "Gap/Web" : media.Trim();
        for (var i = 0; i < _mediaCombo.Items.Count; i++)
            if (string.Equals(_mediaCombo.Items[i]?.ToString(), value, StringComparison.OrdinalIgnoreCase)) { _mediaCombo.SelectedIndex = i; return; }
        _mediaCombo.Items.Add(value);
        _mediaCombo.SelectedItem = value;
    }

    /// <summary>
    /// The first column has the fixed label width and the second fills the rest; rows share the
    /// height equally, so four rows get 25 percent each.
    /// </summary>
    private static TableLayoutPanel CreateGrid(int rows, int columns, int labelWidth)
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = rows, ColumnCount = columns };
        grid.ColumnStyles.Add(new(SizeType.Absolute, labelWidth));
        grid.ColumnStyles.Add(new(SizeType.Percent, 100));
        for (var i = 0; i < rows; i++) grid.RowStyles.Add(new(SizeType.Percent, 100F / rows));
        return grid;
    }

    /// <summary>
    /// Puts a bold caption in column 0 and the value control, docked to fill, in column 1 of the
    /// given row.
    /// </summary>
    private static void AddRow(TableLayoutPanel grid, int row, string labelText, Control value)
    {
        grid.Controls.Add(new Label { Text = labelText, Dock = DockStyle.Fill, Font = new("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        value.Dock = DockStyle.Fill;
        grid.Controls.Add(value, 1, row);
    }

    /// <summary>
    /// Places the given controls side by side in one row without wrapping and without an outer
    /// margin.
    /// </summary>
    private static FlowLayoutPanel MakeInline(params Control[] controls)
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = Padding.Empty
        };
        panel.Controls.AddRange(controls);
        return panel;
    }

    /// <summary>
    /// The initializer sets Minimum and Maximum before Value, because NumericUpDown throws when
    /// Value is outside the range in effect at that moment.
    /// </summary>
    private static NumericUpDown CreateNumber(decimal min, decimal max, decimal value, int decimalPlaces, int width) => new()
    {
        Minimum = min,
        Maximum = max,
        Value = value,
        DecimalPlaces = decimalPlaces,
        Increment = decimalPlaces == 0 ? 1M : 0.1M,
        Width = width,
        ThousandsSeparator = false
    };

    private static Label CreateValueLabel() => new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true,
        ForeColor = Color.FromArgb(55, 65, 82)
    };

    /// <summary>
    /// NumericUpDown throws when given a Value outside its range, so every loaded value is limited
    /// first: 150 against a maximum of 100 becomes 100.
    /// </summary>
    private static decimal Clamp(decimal value, NumericUpDown control) => Math.Min(control.Maximum, Math.Max(control.Minimum, value));
    /// <summary>
    /// The combo shows Text through ToString, while Slot is the key for finding the device in the
    /// document.
    /// </summary>
    private sealed record PrinterItem(PrinterDeviceSlot Slot, string Text)
    {
        public override string ToString() => Text;
    }
}
