/*
 * Edits the settings for two printer slots and chooses which slot prints product labels and which
 * prints box labels, keeping them in a document held by a store. The constructor builds the
 * controls and wires the route-refresh events. On Load, the document is read from the store and
 * copied into the controls. While the user edits, any change to a printer's checkbox, name, IP or
 * port rebuilds the captions of both route combo boxes and keeps their current selections. On
 * save, the control values are written back into the same `_document` instance, then routing is
 * applied and checked, the document is stamped with `Touch`, and it is handed to the store. Only a
 * save that completes sets `Saved` and closes the form with `DialogResult.OK`.
 */
using System.Diagnostics;
using RalroRo.Printing.Zebra.Hardware;

namespace RalroRo.Printing.Zebra.App;

public sealed class HardwareDevicesForm : Form
{
    /// <summary>
    /// Supplies `FilePath`, `LoadAsync` and `SaveAsync`. The constructor rejects null, so every
    /// later use can assume it is set.
    /// </summary>
    private readonly HardwareDeviceStore _store;
    /// <summary>
    /// Starts as a default document so the route helpers have something to read before Load runs.
    /// It is replaced only when a load succeeds.
    /// </summary>
    private HardwareDevicesDocument _document = HardwareDevicesDocument.CreateDefault();

    /// <summary>
    /// Slot 1 controls. `GetSlotDisplayName` and `GetSlotEndpointText` read these live controls,
    /// not the document, so the route captions follow unsaved edits.
    /// </summary>
    private readonly CheckBox _printer1Enabled = new() { Text = "Aktif", AutoSize = true };
    private readonly TextBox _printer1Name = new() { Width = 180 };
    private readonly TextBox _printer1Ip = new() { Width = 150 };
    private readonly NumericUpDown _printer1Port = CreatePortBox();
    private readonly Label _printer1Status = CreateStatusLabel();

    private readonly CheckBox _printer2Enabled = new() { Text = "Aktif", AutoSize = true };
    private readonly TextBox _printer2Name = new() { Width = 180 };
    private readonly TextBox _printer2Ip = new() { Width = 150 };
    private readonly NumericUpDown _printer2Port = CreatePortBox();
    private readonly Label _printer2Status = CreateStatusLabel();

    /// <summary>
    /// Both route combos are drop-down lists. Their only items are the two `PrinterSlotComboItem`
    /// entries that `FillRouteCombo` adds.
    /// </summary>
    private readonly ComboBox _productRouteCombo = CreateRouteComboBox();
    private readonly ComboBox _boxRouteCombo = CreateRouteComboBox();
    private readonly Label _routeInfoLabel = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(90, 90, 90), AutoEllipsis = true };
    private readonly Label _filePathLabel = new() { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9F), ForeColor = Color.FromArgb(80, 80, 80) };

    public HardwareDevicesForm(HardwareDeviceStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));

        Text = "Donanım - Yazıcı Cihazları ve Yönlendirme";
        Width = 860;
        Height = 590;
        MinimumSize = new Size(800, 540);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(244, 246, 250);

        // `BuildUi` must run before `RegisterRouteRefreshEvents`, because the handlers are
        // attached to controls that `BuildUi` places. `ConfigureAwait(true)` resumes on the UI
        // thread so the loaded values can be written into the controls.
        BuildUi();
        RegisterRouteRefreshEvents();
        Load += async (_, _) => await LoadDocumentAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Becomes true only after `SaveAsync` returns without throwing. A cancelled or failed dialog
    /// leaves it false.
    /// </summary>
    public bool Saved { get; private set; }

    private void BuildUi()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(12)
        };
        // Row heights: title 54, the device grid takes all remaining height, routing 106, file
        // path 48, buttons 54.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 106F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
        Controls.Add(root);

        var title = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Yazıcı cihazları: IP/Port + ürün/koli yazıcı yönlendirme",
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            ForeColor = Color.FromArgb(35, 35, 35)
        };
        root.Controls.Add(title, 0, 0);

        var deviceGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };
        deviceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        deviceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

        deviceGrid.Controls.Add(BuildPrinterGroup("Yazıcı 1", _printer1Enabled, _printer1Name, _printer1Ip, _printer1Port, _printer1Status), 0, 0);
        deviceGrid.Controls.Add(BuildPrinterGroup("Yazıcı 2", _printer2Enabled, _printer2Name, _printer2Ip, _printer2Port, _printer2Status), 1, 0);
        root.Controls.Add(deviceGrid, 0, 1);

        root.Controls.Add(BuildRoutingGroup(), 0, 2);

        _filePathLabel.Text = "Ayar dosyası: " + _store.FilePath;
        root.Controls.Add(_filePathLabel, 0, 3);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 8, 0, 0)
        };

        // Because the flow panel runs right to left, the first button added (Save) sits at the far
        // right and the folder button at the left.
        var saveButton = new Button { Text = "Kaydet", Width = 120, Height = 34, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        var cancelButton = new Button { Text = "Vazgeç", Width = 110, Height = 34 };
        var folderButton = new Button { Text = "Klasörü Aç", Width = 120, Height = 34 };

        saveButton.Click += async (_, _) => await SaveDocumentAsync().ConfigureAwait(true);
        cancelButton.Click += (_, _) => Close();
        folderButton.Click += (_, _) => OpenHardwareFolder();

        buttons.Controls.Add(saveButton);
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(folderButton);
        root.Controls.Add(buttons, 0, 4);

        // Enter triggers Save and Escape triggers Cancel.
        AcceptButton = saveButton;
        CancelButton = cancelButton;
    }

    private static GroupBox BuildPrinterGroup(string title, CheckBox enabled, TextBox name, TextBox ip, NumericUpDown port, Label status)
    {
        var group = new GroupBox
        {
            Text = title,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
            Padding = new Padding(12)
        };

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 7
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        group.Controls.Add(grid);

        // The checkbox goes in the value column of row 0, so the label column of that row stays
        // empty.
        grid.Controls.Add(enabled, 1, 0);
        AddRow(grid, 1, "Yazıcı adı", name);
        AddRow(grid, 2, "IP adresi", ip);
        AddRow(grid, 3, "Port", port);
        AddRow(grid, 4, "Son durum", status);

        // Rows 1 to 4 hold the labelled fields. The info button sits in row 5 across both columns,
        // and row 6 absorbs the leftover height.
        var infoButton = InfoButton.Create("Yazıcı bağlantısı", "IP boş ise cihaz tanımsız kabul edilir. Port varsayılan 9100. Bağlantı, seçtiğiniz yazıcının protokolüyle eşleşmelidir.");
        grid.Controls.Add(infoButton, 0, 5);
        grid.SetColumnSpan(infoButton, 2);

        return group;
    }

    private GroupBox BuildRoutingGroup()
    {
        var group = new GroupBox
        {
            Text = "Ürün / Koli Yazıcı Yönlendirme",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
            Padding = new Padding(10)
        };

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 2
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        group.Controls.Add(grid);

        var productLabel = new Label { Text = "Ürün etiketi", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        grid.Controls.Add(productLabel, 0, 0);
        grid.Controls.Add(_productRouteCombo, 1, 0);

        var boxLabel = new Label { Text = "Koli etiketi", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        grid.Controls.Add(boxLabel, 2, 0);
        grid.Controls.Add(_boxRouteCombo, 3, 0);

        // Changing a selection only rewrites the summary text. It does not touch the document
        // until Save.
        _productRouteCombo.SelectedIndexChanged += (_, _) => UpdateRouteInfoText();
        _boxRouteCombo.SelectedIndexChanged += (_, _) => UpdateRouteInfoText();

        _routeInfoLabel.Text = "Ürün ve koli aynı yazıcıya veya ayrı yazıcılara yönlendirilebilir. Seçilen slotun IP/Port tanımı varsa baskı motoru sonraki fazda bu route bilgisini kullanacaktır.";
        grid.Controls.Add(_routeInfoLabel, 0, 1);
        grid.SetColumnSpan(_routeInfoLabel, 4);

        return group;
    }

    private static void AddRow(TableLayoutPanel grid, int row, string labelText, Control control)
    {
        var label = new Label
        {
            Text = labelText,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
        };

        // Docking left keeps each control at its own fixed width instead of stretching it across
        // the value column.
        control.Dock = DockStyle.Left;
        grid.Controls.Add(label, 0, row);
        grid.Controls.Add(control, 1, row);
    }

    private async Task LoadDocumentAsync()
    {
        try
        {
            // If the load throws, `_document` stays at its default and the controls keep their
            // initial values. The error is shown and the form stays open.
            var document = await _store.LoadAsync().ConfigureAwait(true);
            // Assigned before the controls are filled. Setting their values fires the refresh
            // handlers, and those take their fallback routing from `_document`.
            _document = document;
            LoadDeviceToControls(document.GetOrCreateDevice(PrinterDeviceSlot.Printer1), _printer1Enabled, _printer1Name, _printer1Ip, _printer1Port, _printer1Status);
            LoadDeviceToControls(document.GetOrCreateDevice(PrinterDeviceSlot.Printer2), _printer2Enabled, _printer2Name, _printer2Ip, _printer2Port, _printer2Status);
            LoadRoutingToControls();
            _filePathLabel.Text = "Ayar dosyası: " + _store.FilePath;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Donanım ayarları okunamadı: " + ex.Message, "Donanım", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task SaveDocumentAsync()
    {
        try
        {
            // Order matters: device fields first, then routing, then validation, then `Touch`,
            // then the write. If any step throws, the in-memory `_document` already holds the
            // edits, the message is shown, and the form stays open so Save can be retried.
            ApplyControlsToDevice(_document.GetOrCreateDevice(PrinterDeviceSlot.Printer1), _printer1Enabled, _printer1Name, _printer1Ip, _printer1Port);
            ApplyControlsToDevice(_document.GetOrCreateDevice(PrinterDeviceSlot.Printer2), _printer2Enabled, _printer2Name, _printer2Ip, _printer2Port);
            ApplyRoutingFromControls();
            ValidateSelectedRoutesForSave();
            _document.Touch();

            await _store.SaveAsync(_document).ConfigureAwait(true);

            Saved = true;
            // Setting `DialogResult` on a modal form ends the dialog, and `Close` covers the case
            // where it is shown modeless.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Donanım ayarları kaydedilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void RegisterRouteRefreshEvents()
    {
        // One shared handler means every keystroke in a name or IP box rebuilds both combos' items
        // while keeping their current selections.
        EventHandler refresh = (_, _) => RefreshRouteComboItems(true);
        _printer1Enabled.CheckedChanged += refresh;
        _printer2Enabled.CheckedChanged += refresh;
        _printer1Name.TextChanged += refresh;
        _printer2Name.TextChanged += refresh;
        _printer1Ip.TextChanged += refresh;
        _printer2Ip.TextChanged += refresh;
        _printer1Port.ValueChanged += refresh;
        _printer2Port.ValueChanged += refresh;
    }

    private void LoadRoutingToControls()
    {
        // `NormalizeForSave` runs before `Routing` is read. `preserveSelection` is false so the
        // stored routing, not the empty combos, decides what is selected.
        _document.NormalizeForSave();
        RefreshRouteComboItems(preserveSelection: false);
        SelectRouteSlot(_productRouteCombo, _document.Routing.ProductPrinterSlot);
        SelectRouteSlot(_boxRouteCombo, _document.Routing.BoxPrinterSlot);
        UpdateRouteInfoText();
    }

    private void ApplyRoutingFromControls()
    {
        // `Routing` may be null, so it is created on demand. A combo with no selection falls back
        // to Printer1.
        _document.Routing ??= new PrinterRoutingSettings();
        _document.Routing.ProductPrinterSlot = GetSelectedRouteSlot(_productRouteCombo, PrinterDeviceSlot.Printer1);
        _document.Routing.BoxPrinterSlot = GetSelectedRouteSlot(_boxRouteCombo, PrinterDeviceSlot.Printer1);
        _document.Routing.Validate();
    }

    private void ValidateSelectedRoutesForSave()
    {
        _document.NormalizeForSave();

        // If no device counts as configured, the route check is skipped and any routing is saved.
        // For example, both IP boxes left blank still save.
        var configuredDevices = _document.GetConfiguredDevices().ToList();
        if (configuredDevices.Count == 0)
        {
            return;
        }

        // Product is checked first, so when both routes fail the user sees only the product-label
        // message.
        EnsureRouteSlotUsable(PrinterDevicePurpose.ProductLabel, _document.Routing.ProductPrinterSlot, "Ürün etiketi");
        EnsureRouteSlotUsable(PrinterDevicePurpose.BoxLabel, _document.Routing.BoxPrinterSlot, "Koli etiketi");
    }

    private void EnsureRouteSlotUsable(PrinterDevicePurpose purpose, PrinterDeviceSlot slot, string purposeText)
    {
        // The slot fails if `FindDevice` returns null or the device is not `IsUsableForPrint`. The
        // message names the slot using the live name text box.
        var device = _document.FindDevice(slot);
        if (device is not null && device.IsUsableForPrint)
        {
            return;
        }

        var slotName = GetSlotDisplayName(slot);
        throw new InvalidOperationException($"{purposeText} için seçilen {slotName} aktif ve IP/Port tanımlı değil. Önce ilgili yazıcıyı tanımlayın veya yönlendirmeyi tanımlı yazıcıya alın.");
    }

    private void RefreshRouteComboItems(bool preserveSelection)
    {
        // With `preserveSelection` true, the current combo selection wins, falling back to the
        // document routing and then Printer1. The selections are read before `FillRouteCombo`,
        // because clearing the items discards them.
        var productSelected = preserveSelection ? GetSelectedRouteSlot(_productRouteCombo, _document.Routing?.ProductPrinterSlot ?? PrinterDeviceSlot.Printer1) : (_document.Routing?.ProductPrinterSlot ?? PrinterDeviceSlot.Printer1);
        var boxSelected = preserveSelection ? GetSelectedRouteSlot(_boxRouteCombo, _document.Routing?.BoxPrinterSlot ?? PrinterDeviceSlot.Printer1) : (_document.Routing?.BoxPrinterSlot ?? PrinterDeviceSlot.Printer1);

        FillRouteCombo(_productRouteCombo);
        FillRouteCombo(_boxRouteCombo);

        SelectRouteSlot(_productRouteCombo, productSelected);
        SelectRouteSlot(_boxRouteCombo, boxSelected);
        UpdateRouteInfoText();
    }

    private void FillRouteCombo(ComboBox combo)
    {
        // `BeginUpdate`/`EndUpdate` suppress redraw while the items are swapped. The `finally`
        // block makes sure drawing resumes even if adding an item throws.
        combo.BeginUpdate();
        try
        {
            combo.Items.Clear();
            // Each combo always ends up with exactly two items, Printer1 then Printer2. That is
            // why index 0 in `SelectRouteSlot` means Printer1.
            combo.Items.Add(CreateRouteOption(PrinterDeviceSlot.Printer1));
            combo.Items.Add(CreateRouteOption(PrinterDeviceSlot.Printer2));
        }
        finally
        {
            combo.EndUpdate();
        }
    }

    private PrinterSlotComboItem CreateRouteOption(PrinterDeviceSlot slot)
    {
        var label = GetSlotDisplayName(slot);
        var endpoint = GetSlotEndpointText(slot);
        // Example: name A, IP x, port 9100, enabled gives "A - x:9100". When unchecked, the
        // passive suffix from `GetSlotEndpointText` is appended. A blank IP gives the name
        // followed by the undefined suffix.
        return new PrinterSlotComboItem(slot, string.IsNullOrWhiteSpace(endpoint) ? label + " - tanımsız" : label + " - " + endpoint);
    }

    private string GetSlotDisplayName(PrinterDeviceSlot slot)
    {
        // A blank or whitespace name falls back to the fixed slot title. Any other name is
        // trimmed.
        var text = slot == PrinterDeviceSlot.Printer1 ? _printer1Name.Text : _printer2Name.Text;
        return string.IsNullOrWhiteSpace(text) ? (slot == PrinterDeviceSlot.Printer1 ? "Yazıcı 1" : "Yazıcı 2") : text.Trim();
    }

    private string GetSlotEndpointText(PrinterDeviceSlot slot)
    {
        var ip = slot == PrinterDeviceSlot.Printer1 ? _printer1Ip.Text.Trim() : _printer2Ip.Text.Trim();
        // The port box is limited to 1–65535, so the cast to `int` cannot overflow.
        var port = slot == PrinterDeviceSlot.Printer1 ? (int)_printer1Port.Value : (int)_printer2Port.Value;
        var enabled = slot == PrinterDeviceSlot.Printer1 ? _printer1Enabled.Checked : _printer2Enabled.Checked;
        // A blank IP makes the slot undefined whatever the port and checkbox say, and the caller
        // then shows the undefined caption.
        if (string.IsNullOrWhiteSpace(ip))
        {
            return string.Empty;
        }

        return enabled ? ip + ":" + port.ToString() : ip + ":" + port.ToString() + " (pasif)";
    }

    private static void SelectRouteSlot(ComboBox combo, PrinterDeviceSlot slot)
    {
        // Linear search by slot. If no item matches, the first item is selected. An empty combo is
        // left unchanged.
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is PrinterSlotComboItem item && item.Slot == slot)
            {
                combo.SelectedIndex = i;
                return;
            }
        }

        if (combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
    }

    private static PrinterDeviceSlot GetSelectedRouteSlot(ComboBox combo, PrinterDeviceSlot fallback)
    {
        // A null or foreign `SelectedItem` returns the caller's fallback, so an empty combo never
        // throws here.
        return combo.SelectedItem is PrinterSlotComboItem item ? item.Slot : fallback;
    }

    private void UpdateRouteInfoText()
    {
        var productSlot = GetSelectedRouteSlot(_productRouteCombo, PrinterDeviceSlot.Printer1);
        var boxSlot = GetSelectedRouteSlot(_boxRouteCombo, PrinterDeviceSlot.Printer1);

        // When both routes target one slot, a single sentence names it. Otherwise the product slot
        // and box slot are named separately.
        if (productSlot == boxSlot)
        {
            _routeInfoLabel.Text = "Ürün ve koli etiketleri aynı hedefe gidecek: " + GetSlotDisplayName(productSlot) + ".";
            return;
        }

        _routeInfoLabel.Text = "Ürün etiketleri " + GetSlotDisplayName(productSlot) + "; koli etiketleri " + GetSlotDisplayName(boxSlot) + " üzerinden basılacak.";
    }

    private static void LoadDeviceToControls(
        PrinterDeviceDefinition device,
        CheckBox enabled,
        TextBox name,
        TextBox ip,
        NumericUpDown port,
        Label status)
    {
        // The device is normalized before being read. `ClampPort` is needed because assigning a
        // `NumericUpDown` value outside Minimum/Maximum throws.
        device.Normalize();
        enabled.Checked = device.IsEnabled;
        // The box shows `EffectiveDisplayName`. On save it is written back as `DisplayName`, so
        // the shown name becomes the stored one.
        name.Text = device.EffectiveDisplayName;
        ip.Text = device.IpAddress;
        port.Value = ClampPort(device.Port);
        status.Text = BuildStatusText(device);
        status.ForeColor = GetStatusColor(device.LastConnectionState);
    }

    private static void ApplyControlsToDevice(
        PrinterDeviceDefinition device,
        CheckBox enabled,
        TextBox name,
        TextBox ip,
        NumericUpDown port)
    {
        // Captured before the fields are overwritten, so a change of endpoint can be detected
        // below.
        var oldEndpoint = device.EndpointText;
        device.DisplayName = name.Text.Trim();
        device.IpAddress = ip.Text.Trim();
        device.Port = (int)port.Value;
        device.IsEnabled = enabled.Checked;
        // Stamped on every save for both slots, even when nothing changed.
        device.UpdatedAtUtc = DateTimeOffset.UtcNow;
        device.Normalize();

        // An undefined device has its test state and error cleared, and the calibration check
        // below is skipped.
        if (!device.IsDefined)
        {
            device.LastConnectionState = PrinterDeviceConnectionState.Unknown;
            device.LastError = string.Empty;
            device.LastTestedAtUtc = null;
            return;
        }

        // The comparison ignores case. When the endpoint differs, the old test result no longer
        // applies, so the state is reset to `NotConnected`. Calibration is flagged for
        // reverification only if there was a previous endpoint and its revision is above 0. A
        // first-time definition (old endpoint blank) does not flag it.
        if (!string.Equals(oldEndpoint, device.EndpointText, StringComparison.OrdinalIgnoreCase))
        {
            device.LastConnectionState = PrinterDeviceConnectionState.NotConnected;
            device.LastError = string.Empty;
            device.LastTestedAtUtc = null;

            if (!string.IsNullOrWhiteSpace(oldEndpoint) && device.OriginCalibration.Revision > 0)
            {
                device.OriginCalibration.MarkReverificationRequired("Yazıcı bağlantı noktası " + oldEndpoint + " değerinden " + device.EndpointText + " değerine değişti.");
            }
        }
    }

    private static string BuildStatusText(PrinterDeviceDefinition device)
    {
        // The default arm covers `Unknown` and any other state, and splits on whether the device
        // is defined.
        var connectionText = device.LastConnectionState switch
        {
            PrinterDeviceConnectionState.Connected => "Bağlı / hazır",
            PrinterDeviceConnectionState.Testing => "Bağlanıyor / test ediliyor",
            PrinterDeviceConnectionState.NotConnected => string.IsNullOrWhiteSpace(device.LastError) ? "Bağlı değil" : "Bağlı değil: " + device.LastError,
            PrinterDeviceConnectionState.Error => string.IsNullOrWhiteSpace(device.LastError) ? "Hata" : "Hata: " + device.LastError,
            _ => device.IsDefined ? "Henüz test edilmedi" : "Tanımsız"
        };

        // Only the Verified text includes the calibration revision number.
        var calibrationText = device.OriginCalibration.State switch
        {
            PrinterOriginCalibrationState.Verified => "0,0 doğrulandı (r" + device.OriginCalibration.Revision + ")",
            PrinterOriginCalibrationState.TestPrinted => "0,0 test sonucu bekliyor",
            PrinterOriginCalibrationState.NeedsReverification => "0,0 yeniden doğrulanmalı",
            _ => "0,0 doğrulanmadı"
        };

        // Two lines: connection status, then calibration. The status label auto-sizes to show
        // both.
        return connectionText + Environment.NewLine + calibrationText;
    }

    private static Color GetStatusColor(PrinterDeviceConnectionState state)
    {
        return state switch
        {
            PrinterDeviceConnectionState.Connected => Color.ForestGreen,
            PrinterDeviceConnectionState.Testing => Color.RoyalBlue,
            PrinterDeviceConnectionState.NotConnected => Color.Firebrick,
            PrinterDeviceConnectionState.Error => Color.Firebrick,
            _ => Color.FromArgb(90, 90, 90)
        };
    }

    private void OpenHardwareFolder()
    {
        // `GetDirectoryName` can return null or empty, for example for a root path. In that case
        // the button does nothing.
        var dir = Path.GetDirectoryName(_store.FilePath);
        if (string.IsNullOrWhiteSpace(dir))
        {
            return;
        }

        // The folder is created first (nothing happens if it exists), so it can be opened even
        // before the first save writes the file.
        Directory.CreateDirectory(dir);
        try
        {
            // `UseShellExecute` is needed so a folder path opens in the shell's file browser
            // rather than being run as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = dir,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Klasör açılamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static NumericUpDown CreatePortBox()
    {
        // Minimum and Maximum are assigned before Value in the initializer, so 9100 is already in
        // range when it is set.
        return new NumericUpDown
        {
            Minimum = 1,
            Maximum = 65535,
            Value = 9100,
            Width = 100,
            ThousandsSeparator = false
        };
    }

    private static Label CreateStatusLabel()
    {
        return new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            ForeColor = Color.FromArgb(90, 90, 90),
            Padding = new Padding(0, 7, 0, 0)
        };
    }

    private static ComboBox CreateRouteComboBox()
    {
        return new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 205
        };
    }


    /// <summary>
    /// The ComboBox displays each item through `ToString`. `Text` is private, so callers can only
    /// read `Slot`.
    /// </summary>
    private sealed class PrinterSlotComboItem
    {
        public PrinterSlotComboItem(PrinterDeviceSlot slot, string text)
        {
            Slot = slot;
            Text = text;
        }

        public PrinterDeviceSlot Slot { get; }

        private string Text { get; }

        public override string ToString()
        {
            return Text;
        }
    }
    /// <summary>
    /// Maps a stored port into the port box's range: 0 or negative becomes 9100, 70000 becomes
    /// 65535, and 515 stays 515.
    /// </summary>
    private static decimal ClampPort(int port)
    {
        if (port < 1)
        {
            return 9100;
        }

        if (port > 65535)
        {
            return 65535;
        }

        return port;
    }
}
