/*
 * Holds two calibration helpers of the main form: one writes the ZPL a calibration test sent to
 * disk, the other opens the modal Medya / GAP dialog. The dialog reads the hardware file fresh,
 * keeps its controls in one CalibrationDialogState whose handlers serve the type combo and the
 * test buttons, and refills the printer address from the routing whenever the label type changes.
 * Closing is refused while the state reports a calibration command still running.
 */
using System.Globalization;
using RalroRo.Printing.Zebra.Calibration;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Labels;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Keeps what a calibration test sent: a stamped file per test plus LAST_CALIBRATION_ZPL.zpl and
    /// its info file, under runtime/calibration-zpl. A disk error is only logged.
    /// </summary>
    private void SaveCalibrationZplSnapshot(string zpl, CalibrationTestPrintKind kind, PrinterCalibrationProfile profile)
    {
        // Any disk error ends up in the catch below and is only logged, so a failed snapshot never
        // interrupts the test print itself.
        try
        {
            var dir = Path.Combine(_dataPaths.RuntimeRoot, "calibration-zpl");
            Directory.CreateDirectory(dir);
            // Local time to the second with the invariant culture, so the file name is
            // CAL_<kind>_<yyyyMMdd_HHmmss>.zpl; two tests of the same kind in the same second
            // write the same file.
            var stamp = DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var path = Path.Combine(dir, $"CAL_{kind}_{stamp}.zpl");
            // The stamped file keeps a history of every test, while the fixed
            // LAST_CALIBRATION_ZPL.zpl name below is overwritten so the newest test is always
            // found under one name.
            File.WriteAllText(path, zpl, System.Text.Encoding.UTF8);
            File.WriteAllText(Path.Combine(dir, "LAST_CALIBRATION_ZPL.zpl"), zpl, System.Text.Encoding.UTF8);
            // Time uses the round-trip "O" format with the local offset; sizes and offsets are
            // written with at most two decimals in the current culture.
            var info =
                $"Time={DateTimeOffset.Now:O}{Environment.NewLine}" +
                $"Kind={kind}{Environment.NewLine}" +
                $"Profile={profile.ProfileName}{Environment.NewLine}" +
                $"Printer={profile.PrinterIpAddress}:{profile.PrinterPort}{Environment.NewLine}" +
                $"Dpi={profile.Dpi}{Environment.NewLine}" +
                $"LabelSizeMm={profile.LabelWidthMm:0.##}x{profile.LabelHeightMm:0.##}{Environment.NewLine}" +
                $"OffsetMm={profile.XOffsetMm:0.##}/{profile.YOffsetMm:0.##}{Environment.NewLine}" +
                $"LabelTopMm={profile.LabelTopMm:0.##}{Environment.NewLine}" +
                $"Media={profile.MediaType}{Environment.NewLine}" +
                $"File={path}{Environment.NewLine}";
            File.WriteAllText(Path.Combine(dir, "LAST_CALIBRATION_ZPL_INFO.txt"), info, System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Log("Kalibrasyon ZPL kaydı uyarısı: " + ex.Message);
        }
    }

    /// <summary>
    /// Medya / GAP başlangıç kontrolü: label size, print X/Y and label top of the ÜRÜN or KOLİ
    /// profile, test prints (frame, grid, loaded product, loaded box) and the gap calibrate command,
    /// sent to the address in the window (the routed printer of the chosen type by default).
    /// </summary>
    private async Task OpenMediaStartCalibrationAsync()
    {
        // Loading through this method also replaces the form's hardware cache, so the endpoint
        // shown follows the routing as saved right now; ConfigureAwait(true) keeps the dialog
        // creation on the UI thread.
        var document = await LoadHardwareDocumentForPrintAsync().ConfigureAwait(true);
        using var form = new Form
        {
            Text = "Medya / GAP Başlangıç Kontrolü",
            Width = 640,
            Height = 520,
            MinimumSize = new Size(600, 500),
            StartPosition = FormStartPosition.CenterParent,
            Font = new Font("Segoe UI", 9.5f),
            MinimizeBox = false,
            MaximizeBox = false
        };
        // Width and height start from the main window's label size, while the print offsets and
        // label top start at zero within ±50 mm and the port at 9100.
        var state = new CalibrationDialogState
        {
            owner = this,
            form = form,
            typeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList },
            ipText = new TextBox(),
            portNumber = NumberBox(1, 65535, 9100, 0, 90),
            mediaCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList },
            widthNumber = NumberBox(5, 200, _labelWidthNumber.Value, 2, 90),
            heightNumber = NumberBox(5, 200, _labelHeightNumber.Value, 2, 90),
            xNumber = NumberBox(-50, 50, 0, 2, 90),
            yNumber = NumberBox(-50, 50, 0, 2, 90),
            labelTopNumber = NumberBox(-50, 50, 0, 2, 90)
        };
        // Index 0 is ÜRÜN and index 1 is KOLİ; the selection at 389 relies on this order.
        state.typeCombo.Items.AddRange(new object[] { "ÜRÜN", "KOLİ" });
        state.mediaCombo.Items.AddRange(new object[] { "Gap", "Mark", "Continuous" });
        state.mediaCombo.SelectedIndex = 0;

        // The address follows the printer routed to the chosen label type.
        void FillEndpoint()
        {
            // Only a Box type goes to the box printer; every other type uses the product printer's
            // route.
            var purpose = state.GetSelectedLabelType() == LabelType.Box ? PrinterDevicePurpose.BoxLabels : PrinterDevicePurpose.ProductLabels;
            // Not strict, so a missing or disabled printer still yields an address to show instead
            // of throwing.
            var route = ResolvePrinterRouteForPurpose(purpose, document, strictMode: false);
            state.ipText.Text = route.IpAddress;
            // The route port is clamped into the box range 1–65535 so an out-of-range stored port
            // cannot throw when assigned.
            state.portNumber.Value = ClampDecimal(route.Port, state.portNumber.Minimum, state.portNumber.Maximum);
        }

        // The initial type is chosen before the handlers are attached, so the template and
        // endpoint are loaded once by the explicit calls below rather than by the change events.
        state.typeCombo.SelectedIndex = _activeLabelType == LabelType.Box ? 1 : 0;
        state.LoadSelectedTemplate();
        FillEndpoint();
        // Subscribed in this order, so on a type change OnTypeChanged runs first and the endpoint
        // is refilled after it.
        state.typeCombo.SelectedIndexChanged += state.OnTypeChanged;
        state.typeCombo.SelectedIndexChanged += (_, _) => FillEndpoint();

        var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        var row = 0;
        foreach (var (label, control) in new (string, Control)[]
                 {
                     ("Etiket türü", state.typeCombo),
                     ("Yazıcı IP", state.ipText),
                     ("Port", state.portNumber),
                     ("Medya", state.mediaCombo),
                     ("Genişlik (mm)", state.widthNumber),
                     ("Yükseklik (mm)", state.heightNumber),
                     ("Baskı X (mm)", state.xNumber),
                     ("Baskı Y (mm)", state.yNumber),
                     ("Label Top (mm)", state.labelTopNumber)
                 })
        {
            AddPositionRow(grid, row++, 0, label, control);
        }

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(8) };
        void AddButton(string text, EventHandler onClick)
        {
            var button = new Button { Text = text, AutoSize = true, Height = 32, Margin = new Padding(4) };
            button.Click += onClick;
            buttons.Controls.Add(button);
        }

        AddButton("Profili Kaydet", state.OnSaveProfileClick);
        AddButton("Çerçeve Test", state.OnFrameTestClick);
        AddButton("Cetvel / Grid Test", state.OnGridTestClick);
        AddButton("Yüklü Ürün Test", state.OnLoadedProductTestClick);
        AddButton("Yüklü Koli Test", state.OnLoadedBoxTestClick);
        AddButton("GAP Kalibre (^MNW + ~JC)", state.OnGapCalibrateClick);
        AddButton("Kapat", (_, _) => form.Close());

        // The Fill button panel is added before the Top grid, so the grid is docked first and the
        // buttons take the space left under it.
        form.Controls.Add(buttons);
        form.Controls.Add(grid);
        // The Kapat button also closes through FormClosing, so it too is ignored while a
        // calibration command runs.
        form.FormClosing += (_, e) => e.Cancel = state.calibrationCommandRunning;
        form.ShowDialog(this);
    }
}
