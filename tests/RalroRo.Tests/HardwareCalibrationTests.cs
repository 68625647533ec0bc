/*
 * Tests for the printer hardware windows and the print path, driven through reflection on private
 * fields and methods. Each test class instance has its own temp root, and HardwareDeviceStore is
 * created over it through DataPaths. Windows open on an STA thread with the pump as
 * synchronization context. Controls are filled, then private async methods run to completion
 * through Run and RunTask, and the saved documents and the ZPL caught by ZplListener are checked.
 * ModalAnswers closes message boxes and answers prompts from a timer, so clicks that open modal
 * windows do not block. Call and Click set the pump context again each time, so continuations come
 * back to the thread that PumpUntil drives.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.App;
using RalroRo.Printing.Zebra.App.Special;
using RalroRo.Printing.Zebra.Calibration;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Templates;

using static RalroRo.Tests.StaThread;
namespace RalroRo.Tests;

/// <summary>
/// Donanım windows as the program opens them: printer devices and routing (HardwareDevicesForm),
/// TUVAL / BASKI 0 NOKTASI (PrinterOriginCalibrationForm), the Medya / GAP dialog state of MainForm
/// and the print path's origin calibration and runtime settings. Windows run on an STA thread
/// (xvfb-run); every send goes to a TcpListener of the test on 127.0.0.1. Origin test prints run
/// behind the licence guard the form is given (no licence can pass here); the calibration dialog
/// and the gap command have no licence check in the first commit.
/// </summary>
[Collection("MainWindow")] // MainForm seeds the machine-wide data root
public sealed class HardwareCalibrationTests : IDisposable
{
    /// <summary>
    /// Reaches private and public members, both instance and static, of the windows under test.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private const string ProductCode = "01046602569019622152pc>HABCDEF1\u001D93lMeR";
    /// <summary>
    /// Box code for the imported row. The loaded-box test expects it right after "&gt;;" in the
    /// ZPL.
    /// </summary>
    private const string BoxCode = "00346602569098154770";

    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own root.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hw-cal-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        // An IOException is swallowed so that a file still held open does not fail a test that has
        // already passed.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Hardware_window_saves_two_printers_and_routing_the_top_bar_shows_it_and_a_moved_endpoint_needs_reverification()
    {
        // The store lives under this test's temp data root, never the machine folder.
        var store = new HardwareDeviceStore(DataPaths());
        RunOnSta(() =>
        {
            using var form = ShowHardwareForm(store);
            FillPrinter(form, 1, "Urun Yazicisi", "127.0.0.1", 9120, true);
            FillPrinter(form, 2, "Koli Yazicisi", "127.0.0.1", 9121, true);
            // Index 1 routes box labels to Yazıcı 2, as the saved routing shows.
            Get<ComboBox>(form, "_boxRouteCombo").SelectedIndex = 1;
            Assert.Equal("Ürün etiketleri Urun Yazicisi; koli etiketleri Koli Yazicisi üzerinden basılacak.", Get<Label>(form, "_routeInfoLabel").Text);
            // Calls the private save method directly and awaits it, instead of clicking the
            // button, so no message box is involved.
            Run(form, "SaveDocumentAsync");
            Assert.True(form.Saved);
        });

        Assert.True(File.Exists(store.FilePath));
        var saved = await store.LoadAsync();
        Assert.Equal((PrinterDeviceSlot.Printer1, PrinterDeviceSlot.Printer2), (saved.Routing.ProductPrinterSlot, saved.Routing.BoxPrinterSlot));
        Assert.Equal(new[] { "127.0.0.1:9120", "127.0.0.1:9121" }, saved.Devices.OrderBy(x => x.Slot).Select(x => x.EndpointText).ToArray());

        // A verified origin on Yazıcı 1; renaming keeps it, moving the port asks for re-verification.
        var now = DateTimeOffset.UtcNow;
        var calibration = saved.FindDevice(PrinterDeviceSlot.Printer1)!.OriginCalibration;
        // Recording a physical test first is what makes VerifyAndLock with the same values
        // succeed. The origin test shows that different values cannot be locked.
        calibration.RecordPhysicalTest(1m, 0.5m, 203, "Gap/Web", 25m, 25m, 1, "Admin", now);
        calibration.VerifyAndLock(1m, 0.5m, 203, "Gap/Web", 25m, 25m, "Admin", now);
        await store.SaveAsync(saved);
        RunOnSta(() =>
        {
            using var form = ShowHardwareForm(store);
            Get<TextBox>(form, "_printer1Name").Text = "Urun ZT411";
            // Only the name changes, and the next assertion shows the lock survives.
            Run(form, "SaveDocumentAsync");
        });
        Assert.True((await store.LoadAsync()).FindDevice(PrinterDeviceSlot.Printer1)!.OriginCalibration.IsVerifiedAndLocked);
        RunOnSta(() =>
        {
            using var form = ShowHardwareForm(store);
            // Moving the port from 9120 to 9122 changes the endpoint, so the lock is dropped and
            // re-verification is required.
            Get<NumericUpDown>(form, "_printer1Port").Value = 9122;
            Run(form, "SaveDocumentAsync");
        });
        var moved = (await store.LoadAsync()).FindDevice(PrinterDeviceSlot.Printer1)!;
        Assert.Equal(PrinterOriginCalibrationState.ReverificationRequired, moved.OriginCalibration.State);
        Assert.Contains("127.0.0.1:9120 değerinden 127.0.0.1:9122", moved.OriginCalibration.ReverificationReason);
        // The moved endpoint's connection state is reset to not connected.
        Assert.Equal(PrinterDeviceConnectionState.NotConnected, moved.LastConnectionState);

        // Top bar of the main window: routing text and Donanım → Donanım Ayar Dosyası Yolu.
        RunOnSta(() =>
        {
            using var main = new MainForm(UserSession.Administrator("Admin"));
            // Called with the first saved document, whose routing is product on Y1 and box on Y2.
            Call(main, "RefreshPrinterStatusPanel", saved);
            Assert.Equal("Ürün→Y1\nKoli→Y2", Get<Label>(main, "_printerRoutingLabel").Text);
            var hardwareMenu = main.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().Single(x => x.Text == "Donanım");
            hardwareMenu.DropDownItems.Cast<ToolStripItem>().Single(x => x.Text == "Donanım Ayar Dosyası Yolu").PerformClick();
            // The menu item copies the store's file path to the clipboard.
            Assert.Equal(Get<HardwareDeviceStore>(main, "_hardwareDeviceStore").FilePath, Clipboard.GetText());
        });
    }

    [Fact]
    public async Task Hardware_window_refuses_routing_to_an_empty_or_disabled_printer_and_saves_nothing()
    {
        var store = new HardwareDeviceStore(DataPaths());
        var boxes = new List<string>();
        RunOnSta(() =>
        {
            using var form = ShowHardwareForm(store);
            // Created after the form is shown, so its timer records and closes the message boxes
            // that the Kaydet clicks open.
            using var answers = new ModalAnswers();
            FillPrinter(form, 1, "Urun", "127.0.0.1", 9120, true);
            Get<ComboBox>(form, "_boxRouteCombo").SelectedIndex = 1;
            Click(Find<Button>(form, "Kaydet"));
            // Printer 2 is still empty, so saving is refused with a message box, which the message
            // at 557 names by slot.
            PumpUntil(() => answers.Seen.Count == 1);
            // Now printer 2 has a name and endpoint but is disabled, and the refusal at 558 names
            // it by that name.
            FillPrinter(form, 2, "Koli", "127.0.0.1", 9121, false);
            Click(Find<Button>(form, "Kaydet"));
            PumpUntil(() => answers.Seen.Count == 2);
            Assert.False(form.Saved);
            boxes.AddRange(answers.Seen);
        });

        Assert.Contains("Koli etiketi için seçilen Yazıcı 2 aktif ve IP/Port tanımlı değil", boxes[0]);
        Assert.Contains("Koli etiketi için seçilen Koli aktif ve IP/Port tanımlı değil", boxes[1]);
        // Both refusals leave the store without any configured device.
        Assert.Empty((await store.LoadAsync()).GetConfiguredDevices());
    }

    [Fact]
    public async Task Origin_window_test_prints_the_grid_keeps_zpl_and_sha256_locks_only_the_tested_values_and_reopens_with_a_reason()
    {
        using var printer = new ZplListener();
        var store = await StoreWithPrinter1(printer.Port);
        var runtime = Path.Combine(_root, "runtime");
        RunOnSta(() =>
        {
            // The program passes its licence check here; the test runs the code behind it.
            using var form = new PrinterOriginCalibrationForm(store, new ZebraTcpPrinter(), new ZplBuilder(), () => Task.CompletedTask, _ => { }, "Admin", true, runtime, Template25(), null, 22, 5);
            ShowOriginForm(form);
            var status = Get<Label>(form, "_statusLabel");
            var (x, y, verify) = (Get<NumericUpDown>(form, "_originX"), Get<NumericUpDown>(form, "_originY"), Get<Button>(form, "_verifyButton"));
            // A new device starts unverified at origin 0,0.
            Assert.Equal("DOĞRULANMADI — Varsayılan 0,0", status.Text);
            (x.Value, y.Value) = (1.25m, -0.5m);
            // A test with 2 copies appears as ^PQ2,0,1,N.
            Run(form, "SendTestAsync", 2);

            var zpl = printer.Next();
            Assert.Contains("X=1.25 Y=-0.5 DPI=203", zpl);
            Assert.Contains("^PQ2,0,1,N", zpl);
            Assert.Contains("~SD22", zpl);
            // Each test print keeps its ZPL in ORIGIN_TEST_*.zpl under the runtime folder.
            var file = Assert.Single(Directory.GetFiles(Path.Combine(runtime, "origin-calibration"), "ORIGIN_TEST_*.zpl"));
            Assert.Equal(zpl, File.ReadAllText(file));
            // The sidecar holds the uppercase hex SHA-256 of the file's bytes, which is what
            // Convert.ToHexString produces.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))), File.ReadAllText(file + ".sha256"));
            Assert.Equal("TEST YAPILDI — FİZİKSEL DOĞRULAMA BEKLİYOR", status.Text);

            Assert.True(verify.Enabled);
            x.Value = 1.3m;
            Assert.False(verify.Enabled); // other values than the tested ones are not lockable
            x.Value = 1.25m;
            // Locking takes revision 1 and disables the origin inputs.
            Run(form, "VerifyAndLockAsync");
            Assert.Equal("DOĞRULANDI VE KİLİTLİ — Revizyon 1", status.Text);
            Assert.False(x.Enabled);

            // The reply text is typed into the unlock prompt, and it becomes the unlock reason
            // saved below.
            using var answers = new ModalAnswers("Yeni etiket rulosu");
            Click(Get<Button>(form, "_unlockButton"));
            PumpUntil(() => status.Text == "YENİDEN DOĞRULAMA GEREKİYOR");
            Assert.True(x.Enabled);
            Assert.True(form.CalibrationChanged);
        });

        var saved = (await store.LoadAsync()).FindDevice(PrinterDeviceSlot.Printer1)!.OriginCalibration;
        // Unlocking keeps the values and revision 1 and only changes the state.
        Assert.Equal((PrinterOriginCalibrationState.ReverificationRequired, 1, 1.25m, -0.5m), (saved.State, saved.Revision, saved.OriginXMm, saved.OriginYMm));
        Assert.Equal(("Admin", "Yeni etiket rulosu", 1), (saved.UnlockHistory.Single().User, saved.UnlockHistory.Single().Reason, saved.UnlockHistory.Single().Revision));
    }

    [Fact]
    public async Task Origin_window_is_read_only_for_an_operator_and_a_refused_licence_sends_and_records_nothing()
    {
        using var printer = new ZplListener();
        var store = await StoreWithPrinter1(printer.Port);
        var runtime = Path.Combine(_root, "runtime");
        var boxes = new List<string>();
        RunOnSta(() =>
        {
            // The Operator account with false gives a read-only window. SendTestAsync is still
            // called, and the empty printer at 637 shows it sent nothing.
            using (var form = new PrinterOriginCalibrationForm(store, new ZebraTcpPrinter(), new ZplBuilder(), () => Task.CompletedTask, _ => { }, "Operator", false, runtime, Template25(), null, 18, 4))
            {
                ShowOriginForm(form);
                Assert.Equal("Bu ekran salt okunur. Kalibrasyon için yönetici hesabı gerekir.", Get<Label>(form, "_messageLabel").Text);
                foreach (var name in new[] { "_originX", "_originY", "_dpiCombo", "_mediaCombo", "_testOneButton", "_testCopiesButton", "_verifyButton", "_unlockButton" })
                    Assert.False(Get<Control>(form, name).Enabled, name);
                Run(form, "SendTestAsync", 1);
            }

            // The licence guard throws, and the window shows the failure in a message box and in
            // its message label.
            using (var form = new PrinterOriginCalibrationForm(store, new ZebraTcpPrinter(), new ZplBuilder(), () => throw new InvalidOperationException("Lisans doğrulaması başarısız; yazdırma başlatılmadı."), _ => { }, "Admin", true, runtime, Template25(), null, 18, 4))
            using (var answers = new ModalAnswers())
            {
                ShowOriginForm(form);
                Run(form, "SendTestAsync", 1);
                // Seen is copied while the answers object is still alive.
                boxes.AddRange(answers.Seen);
                Assert.StartsWith("Test baskısı gönderilemedi: Lisans doğrulaması başarısız", Get<Label>(form, "_messageLabel").Text);
            }
        });

        Assert.Contains("Lisans doğrulaması başarısız", Assert.Single(boxes));
        Assert.True(printer.IsEmpty);
        // No runtime folder means no ZPL copy was written.
        Assert.False(Directory.Exists(Path.Combine(runtime, "origin-calibration")));
        var device = (await store.LoadAsync()).FindDevice(PrinterDeviceSlot.Printer1)!;
        // A refused test leaves no pending physical test to lock.
        Assert.False(device.OriginCalibration.HasPendingPhysicalTest);
        // The printer was never contacted, so it is not marked as failed.
        Assert.NotEqual(PrinterDeviceConnectionState.Failed, device.LastConnectionState);
        Assert.Empty(device.LastError);
    }

    [Fact]
    public async Task Media_gap_dialog_prints_frame_grid_loaded_product_and_box_sends_the_gap_command_and_saves_the_profile()
    {
        using var printer = new ZplListener();
        var csv = Path.Combine(_root, "codes.csv");
        // Row 1 carries a product code and a box code; row 2 carries only the box code.
        File.WriteAllLines(csv, new[] { $"1;{ProductCode};;;{BoxCode};;19.05.2028;20.05.2026;LIC200", $"2;;;;{BoxCode};;;;" });
        var imported = await new ImportWizardService().LoadAsync(csv, new ImportWizardOptions(KoliIcerigi: 1));
        var boxes = new List<string>();
        RunOnSta(() =>
        {
            using var main = new MainForm(UserSession.Administrator("Admin"));
            using var dialog = new Form();
            using var answers = new ModalAnswers();
            // Sets the fields a loaded job would fill, so the loaded-product and loaded-box prints
            // have data.
            Set(main, "_currentJobId", "JOB-TEST");
            Set(main, "_importResult", imported);
            Set(main, "_productTemplate", Template25());
            Get<ComboBox>(main, "_dpiCombo").SelectedItem = 203;
            var state = NewDialogState(main, dialog, printer.Port);

            foreach (var kind in new[] { CalibrationTestPrintKind.Frame, CalibrationTestPrintKind.Grid, CalibrationTestPrintKind.LoadedProduct, CalibrationTestPrintKind.LoadedBox })
            {
                // Each kind sends one job marked with the product calibration profile.
                Run(state, "SendCalibrationTestAsync", kind);
                // No message box means the send raised no error.
                Assert.Empty(answers.Seen);
                var zpl = printer.Next();
                Assert.Contains("^FX CalibrationProfile=FAZ208_ÜRÜN_", zpl);
                if (kind == CalibrationTestPrintKind.LoadedProduct) Assert.Contains("pc>HABCDEF1_193lMeR^FS", zpl);
                if (kind == CalibrationTestPrintKind.LoadedBox) Assert.Contains(">;" + BoxCode, zpl);
            }

            // The handler is not awaited here, so the loop waits until the printer receives the
            // job.
            Call(state, "OnGapCalibrateClick", null, EventArgs.Empty);
            PumpUntil(() => !printer.IsEmpty);
            // The whole gap command is compared byte for byte, including each line break.
            Assert.Equal("^XA\n^CI28\n^FX JT-ZEBRA-FAZ208-MEDIA-GAP-CALIBRATE-COMMAND^FS\n^MNW\n~JC\n^XZ\n", printer.Next());

            // As after login: the design surface shows the product label with an element selected.
            Get<LabelDesignSurface>(main, "_surface").SetTemplate(Template25(), CalibrationTestLabelFactory.CreateRow(CalibrationTestPrintKind.Frame));
            Get<NumericUpDown>(state, "xNumber").Value = 1.5m;
            Get<NumericUpDown>(state, "labelTopNumber").Value = 0.8m;
            // X 1.5 becomes the product template's GlobalOffsetXMm, and label top 0.8 becomes
            // MediaLabelTopMm. A message box confirms the save.
            Call(state, "OnSaveProfileClick", null, EventArgs.Empty);
            PumpUntil(() => answers.Seen.Count == 1);
            Assert.Equal("ÜRÜN profili kaydedildi.", answers.Seen[0]);
            var saved = Get<LabelTemplate>(main, "_productTemplate");
            Assert.Equal((1.5m, 0.8m), (saved.GlobalOffsetXMm, saved.MediaLabelTopMm));
            boxes.AddRange(answers.Seen);
        });
        Assert.Equal("ÜRÜN profili kaydedildi.", Assert.Single(boxes));
    }

    [Fact]
    public void Product_datamatrix_calibration_label_builds_at_every_dpi_with_its_text_right_of_the_matrix()
    {
        // At 203 dpi the fixed 7-dot module made the matrix 21 mm wide, and labels under 34 mm put
        // the text inside the matrix area: the overlap check refused every size.
        foreach (var dpi in new[] { 203, 300, 600 })
            foreach (var (width, height) in new[] { (25m, 25m), (30m, 15m), (40m, 20m), (100m, 50m) })
            {
                // 3 DPIs times 4 sizes gives 12 label builds.
                var profile = new PrinterCalibrationProfile("T", "127.0.0.1", 9100, dpi, width, height);
                var template = CalibrationTemplateApplier.Apply(CalibrationTestLabelFactory.CreateTemplate(CalibrationTestPrintKind.LoadedProduct, profile), profile);
                var matrix = template.Elements.Single(x => x.Type == LabelElementType.DataMatrix);
                // The right edge is the matrix X plus its printed width for this code plus a 1 mm
                // gap. Every text element must start at or beyond it.
                var right = matrix.XMm + ZplGeometryCalculator.GetDataMatrixPrintedSizeMm(template, matrix, ProductCode) + 1m;
                Assert.All(template.Elements.Where(x => x.Type == LabelElementType.Text), text => Assert.True(text.XMm >= right, $"{width}x{height}@{dpi}"));
                // ^BX is the DataMatrix command, so each build still contains the matrix.
                Assert.Contains("^BX", new ZplBuilder().Build(template, CalibrationTestLabelFactory.CreateRow(CalibrationTestPrintKind.LoadedProduct)));
            }
    }

    [Fact]
    public void Print_path_sends_the_locked_origin_and_the_runtime_darkness_speed_direction_and_refuses_a_disabled_or_empty_route()
    {
        using var printer = new ZplListener();
        var now = DateTimeOffset.UtcNow;
        var document = HardwareDevicesDocument.CreateDefault();
        var product = document.GetOrCreateDevice(PrinterDeviceSlot.Printer1);
        (product.IpAddress, product.Port, product.IsEnabled) = ("127.0.0.1", printer.Port, true);
        product.OriginCalibration.RecordPhysicalTest(1.25m, -0.5m, 203, "Gap/Web", 25m, 25m, 1, "Admin", now);
        product.OriginCalibration.VerifyAndLock(1.25m, -0.5m, 203, "Gap/Web", 25m, 25m, "Admin", now);
        var box = document.GetOrCreateDevice(PrinterDeviceSlot.Printer2);
        (box.IpAddress, box.IsEnabled) = ("127.0.0.1", false);
        document.Routing.SetSlotForPurpose(PrinterDevicePurpose.BoxLabels, PrinterDeviceSlot.Printer2);

        RunOnSta(() =>
        {
            using var main = new MainForm(UserSession.Administrator("Admin"));
            var route = (ResolvedPrinterRoute)Call(main, "ResolvePrinterRouteForPurpose", PrinterDevicePurpose.ProductLabels, document, true)!;
            var profile = new PrinterCalibrationProfile("T", "127.0.0.1", 9100, 203, 25m, 25m);
            // The locked origin of the routed device is applied, and the ZPL carries it as
            // "firstHomeXY=1.25,-0.5".
            var template = (LabelTemplate)Call(main, "ApplyPrinterOriginCalibration", CalibrationTestLabelFactory.CreateTemplate(CalibrationTestPrintKind.LoadedProduct, profile), route, document)!;
            (Get<NumericUpDown>(main, "_darknessNumber").Value, Get<NumericUpDown>(main, "_speedNumber").Value) = (25, 6);
            Get<ComboBox>(main, "_directionCombo").SelectedItem = "R";
            var zpl = (string)Call(main, "ApplyRuntimePrintSettings", Get<ZplBuilder>(main, "_zplBuilder").Build(template, CalibrationTestLabelFactory.CreateRow(CalibrationTestPrintKind.LoadedProduct)), null)!;
            // Sends over TCP with default settings and pumps until the send finishes.
            RunTask(Get<ZebraTcpPrinter>(main, "_zebraPrinter").SendZplAsync(route.IpAddress, route.Port, zpl, ZebraTcpPrinterSettings.Default));

            var received = printer.Next();
            Assert.Contains("firstHomeXY=1.25,-0.5", received);
            Assert.Contains("speed=6;darkness=25;direction=R^FS", received);
            Assert.Contains("~SD25", received);
            Assert.Contains("^PR6", received);
            Assert.Contains("^FWR", received);

            // Reflection wraps the thrown exception in TargetInvocationException, so the message
            // is read from InnerException.
            var disabled = Assert.Throws<TargetInvocationException>(() => Call(main, "ResolvePrinterRouteForPurpose", PrinterDevicePurpose.BoxLabels, document, true));
            Assert.Equal("Koli etiketi Y2 yazıcısına yönlendirilmiş ancak cihaz pasif.", disabled.InnerException!.Message);
            box.IpAddress = "";
            // With the address cleared the device is still disabled, yet the missing-address
            // message wins, so the address check comes first.
            var empty = Assert.Throws<TargetInvocationException>(() => Call(main, "ResolvePrinterRouteForPurpose", PrinterDevicePurpose.BoxLabels, document, true));
            Assert.Equal("Koli etiketi Y2 yazıcısına yönlendirilmiş ancak adres tanımlı değil.", empty.InnerException!.Message);
        });
    }

    private static LabelTemplate Template25()
        => CalibrationTestLabelFactory.CreateTemplate(CalibrationTestPrintKind.Frame, new PrinterCalibrationProfile("T", "127.0.0.1", 9100, 203, 25m, 25m)).Clone(templateName: "PRODUCT");

    private async Task<HardwareDeviceStore> StoreWithPrinter1(int port)
    {
        var store = new HardwareDeviceStore(DataPaths());
        var document = await store.LoadAsync();
        var device = document.GetOrCreateDevice(PrinterDeviceSlot.Printer1);
        (device.IpAddress, device.Port, device.IsEnabled) = ("127.0.0.1", port, true);
        await store.SaveAsync(document);
        return store;
    }

    /// <summary>The Medya / GAP dialog's state as OpenMediaStartCalibrationAsync fills it: ÜRÜN, Gap, 25 x 25 mm.</summary>
    private static object NewDialogState(MainForm owner, Form form, int port)
    {
        // The private nested type is created with its non-public constructor, and its fields are
        // then set by name.
        var state = Activator.CreateInstance(typeof(MainForm).GetNestedType("CalibrationDialogState", Any)!, nonPublic: true)!;
        var typeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        typeCombo.Items.AddRange(new object[] { "ÜRÜN", "KOLİ" });
        typeCombo.SelectedIndex = 0;
        var media = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        media.Items.Add("Gap");
        media.SelectedIndex = 0;
        // The range −50 to 65535 lets a negative offset and any TCP port fit.
        NumericUpDown Number(decimal value) => new() { Minimum = -50, Maximum = 65535, DecimalPlaces = 2, Value = value };
        foreach (var (name, value) in new (string, object)[]
                 {
                     ("owner", owner), ("form", form), ("typeCombo", typeCombo), ("mediaCombo", media), ("ipText", new TextBox { Text = "127.0.0.1" }),
                     ("portNumber", Number(port)), ("widthNumber", Number(25)), ("heightNumber", Number(25)), ("xNumber", Number(0)), ("yNumber", Number(0)), ("labelTopNumber", Number(0))
                 })
            Set(state, name, value);
        return state;
    }

    private static HardwareDevicesForm ShowHardwareForm(HardwareDeviceStore store)
    {
        var form = new HardwareDevicesForm(store);
        // The reference from construction is kept, so a new document object shows that loading
        // happened.
        var initial = Get<HardwareDevicesDocument>(form, "_document");
        form.Show();
        // Showing the window loads the file (its Load event); only that load fills the controls.
        PumpUntil(() => Get<HardwareDevicesDocument>(form, "_document") != initial);
        return form;
    }

    private static void ShowOriginForm(PrinterOriginCalibrationForm form)
    {
        form.Show();
        // The printer list filling up marks the end of the window's load.
        PumpUntil(() => Get<ComboBox>(form, "_printerCombo").Items.Count > 0);
    }

    private static void FillPrinter(HardwareDevicesForm form, int slot, string name, string ip, int port, bool enabled)
    {
        Get<TextBox>(form, $"_printer{slot}Name").Text = name;
        Get<TextBox>(form, $"_printer{slot}Ip").Text = ip;
        Get<NumericUpDown>(form, $"_printer{slot}Port").Value = port;
        Get<CheckBox>(form, $"_printer{slot}Enabled").Checked = enabled;
    }

    private ApplicationDataPaths DataPaths()
    {
        // The program's root is the machine data folder; the test points the private root constructor at its temp folder.
        var ctor = typeof(ApplicationDataPaths).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null)!;
        return (ApplicationDataPaths)ctor.Invoke(new object[] { Path.Combine(_root, "data-root") });
    }

    /// <summary>
    /// Mono's Control constructor puts a WindowsFormsSynchronizationContext in place of the pump,
    /// so an await after a dialog the window creates would resume on another thread; the windows
    /// here keep the pump, which is in place before the first window loads.
    /// </summary>
    private static void RunOnSta(Action action) => StaThread.RunOnSta(() =>
    {
        // Stops Control constructors from installing their own context, so the pump set on the
        // next line stays in place. The finally block restores it for other tests.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(Pump.Value);
        try { action(); }
        finally { WindowsFormsSynchronizationContext.AutoInstall = true; }
    });

    private static object? Call(object target, string method, params object?[] args)
    {
        SynchronizationContext.SetSynchronizationContext(Pump.Value);
        // The method is looked up by name alone. A Type target means a static call with no
        // instance.
        return target.GetType().GetMethod(method, Any)!.Invoke(target is Type ? null : target, args);
    }

    /// <summary>Runs a private async member of a window to its end on this thread.</summary>
    private static void Run(object target, string method, params object?[] args) => RunTask((Task)Call(target, method, args)!);

    private static void RunTask(Task task)
    {
        // Pumps the message loop until the task finishes, then GetResult rethrows any failure as
        // the original exception.
        PumpUntil(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    private static void Click(Button button)
    {
        // Async click handlers resume on the pump that PumpUntil drives.
        SynchronizationContext.SetSynchronizationContext(Pump.Value);
        button.PerformClick();
    }

    /// <summary>
    /// Reads a field of the object's runtime type, non-public ones included, and casts it to T.
    /// </summary>
    private static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any)!.GetValue(target)!;

    private static void Set(object target, string field, object value) => target.GetType().GetField(field, Any)!.SetValue(target, value);

    private static T Find<T>(Control root, string text) where T : Control
        => AllControls(root).OfType<T>().Single(x => x.Text == text);

    private static IEnumerable<Control> AllControls(Control root)
        => root.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));

    /// <summary>
    /// Answers the modal windows a click opens, from a timer of this thread's message loop: a
    /// PromptTextDialog gets the given text and OK, a message box is noted (its text) and closed.
    /// </summary>
    private sealed class ModalAnswers : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on its thread's message loop, so it keeps firing while a modal
        /// window runs its own loop. It checks every 50 ms.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        public List<string> Seen { get; } = new();

        public ModalAnswers(string? reply = null)
        {
            _timer.Tick += (_, _) =>
            {
                // The list is copied first because closing a form changes OpenForms.
                foreach (var form in Application.OpenForms.Cast<Form>().Where(x => x.Modal && x.Visible).ToList())
                {
                    if (form is PromptTextDialog prompt)
                    {
                        // With no reply given, the prompt gets an empty string.
                        AllControls(prompt).OfType<TextBox>().Single(x => x.Name == "RalroRoPromptValue").Text = reply ?? string.Empty;
                        prompt.DialogResult = DialogResult.OK;
                    }
                    else if (form.GetType().Name.Contains("MessageBox"))
                    {
                        // Uses the form's private msgbox_text field when it has one, otherwise the
                        // window title.
                        Seen.Add(form.GetType().GetField("msgbox_text", Any)?.GetValue(form) as string ?? form.Text);
                        form.Close();
                    }
                }
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }

    /// <summary>Printer stand-in of the test: raw TCP on 127.0.0.1, one job per connection, nothing read back.</summary>
    private sealed class ZplListener : IDisposable
    {
        /// <summary>
        /// Port 0 gets a free port, which Port exposes after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly BlockingCollection<string> _jobs = new();

        public ZplListener()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        // Each connection is one job, read to the end once the sender closes it.
                        using var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                        using var reader = new StreamReader(client.GetStream(), System.Text.Encoding.UTF8);
                        _jobs.Add(await reader.ReadToEndAsync().ConfigureAwait(false));
                    }
                }
                catch (Exception) { } // the listener was stopped
            });
        }

        public int Port { get; }
        /// <summary>
        /// True when no job is waiting. Tests use it to show nothing was sent.
        /// </summary>
        public bool IsEmpty => _jobs.Count == 0;
        /// <summary>
        /// Waits up to 10 seconds for the next job, then throws a TimeoutException.
        /// </summary>
        public string Next() => _jobs.TryTake(out var job, 10_000) ? job : throw new TimeoutException("Yazıcıya iş gelmedi.");
        /// <summary>
        /// Stopping the listener makes the pending accept throw, which ends the loop.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
