/*
 * Builds the main window's menu bar and handles the few menu actions implemented here: opening the
 * AI window, the About and update dialogs, and the dual-printer box scenario report. Each item is
 * a lambda that calls a handler on this form; the async ones use ConfigureAwait(true) so the rest
 * of the handler resumes on the UI thread and can touch controls. Most lambdas read fields such as
 * _dataPaths, the stores or _activeLabelType only when clicked. The profile labels copy _session
 * values once, while the menu is built. Some actions appear under more than one menu, such as
 * licence status, gateway health, origin calibration and the connection test.
 */
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Licensing;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Scenarios;
using RalroRo.Printing.Zebra.Storage;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Creates every top-level menu and its items, then adds them to a new MenuStrip docked at the
    /// top; the caller must place the returned strip on the form. It also assigns _recentFilesMenu
    /// and the two box-order items, which are reached through fields.
    /// </summary>
    private MenuStrip BuildApplicationMenu()
    {
        var menuStrip = new MenuStrip
        {
            Dock = DockStyle.Top,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold)
        };
        // Set after the initializer, so the strip paints on white instead of its default
        // background.
        menuStrip.BackColor = Color.White;

        var fileMenu = new ToolStripMenuItem("Dosya");
        fileMenu.DropDownItems.Add("Dosya Yükle...", null, async (_, _) => await LoadFileAsync().ConfigureAwait(true));
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        // _dataPaths.Root is read at click time, so the folder opened is whatever root the form
        // holds then.
        fileMenu.DropDownItems.Add("Kalıcı Veri Klasörünü Aç", null, (_, _) => OpenDataFolder(_dataPaths.Root));
        fileMenu.DropDownItems.Add("Son Açılış / Recovery Raporu", null, async (_, _) => await ShowStartupBootJournalAsync().ConfigureAwait(true));
        fileMenu.DropDownItems.Add("Aktif İşi Güvenli Devam Aç...", null, async (_, _) => await TryRecoverActiveJobAsync(true).ConfigureAwait(true));
        fileMenu.DropDownItems.Add("Aktif İş Snapshot Bilgisi", null, async (_, _) => await ShowActiveJobSnapshotInfoAsync().ConfigureAwait(true));
        // The null-conditional passes null to OpenDataFolder when no active-job store exists yet,
        // instead of throwing here.
        fileMenu.DropDownItems.Add("Aktif İş Klasörünü Aç", null, (_, _) => OpenDataFolder(_activeJobStore?.JobsRoot));
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        fileMenu.DropDownItems.Add("Çıkış", null, (_, _) => Close());

        _recentFilesMenu = new ToolStripMenuItem("Geçmiş");
        // The history list is not filled at build time; RefreshRecentFilesMenu runs each time the
        // dropdown is about to open, so it shows the history as it stands at that moment.
        _recentFilesMenu.DropDownOpening += (_, _) => RefreshRecentFilesMenu();

        var positionMenu = new ToolStripMenuItem("Konum Ayarları");
        positionMenu.DropDownItems.Add("Konum Panelini Aç / Kapat", null, (_, _) => TogglePositionPanel());
        positionMenu.DropDownItems.Add(new ToolStripSeparator());
        positionMenu.DropDownItems.Add("Ürün Konum Dosyası Aç...", null, async (_, _) => await OpenTemplateFileAsync(LabelType.Product).ConfigureAwait(true));
        positionMenu.DropDownItems.Add("BOX Konum Dosyası Aç...", null, async (_, _) => await OpenTemplateFileAsync(LabelType.Box).ConfigureAwait(true));
        // _activeLabelType is captured through this and read when clicked, so the item opens the
        // template for whichever label type is active then, not the one active at startup.
        positionMenu.DropDownItems.Add("Aktif Konum Dosyası Aç...", null, async (_, _) => await OpenTemplateFileAsync(_activeLabelType).ConfigureAwait(true));
        positionMenu.DropDownItems.Add(new ToolStripSeparator());
        positionMenu.DropDownItems.Add("Konumları Kaydet", null, async (_, _) => await SaveTemplatesAsync().ConfigureAwait(true));
        positionMenu.DropDownItems.Add("Varsayılanı Yükle", null, async (_, _) => await LoadBundledDefaultsAsync(confirm: true).ConfigureAwait(true));
        positionMenu.DropDownItems.Add("Template Klasörünü Aç", null, (_, _) => OpenTemplatesFolder());

        var printMenu = new ToolStripMenuItem("Yazdırma");
        printMenu.DropDownItems.Add("Seçili Satırı Yazdır", null, async (_, _) => await PrintSelectedRowsNormalAsync().ConfigureAwait(true));
        printMenu.DropDownItems.Add("Seçili Koli Grubunu Yazdır", null, async (_, _) => await PrintCurrentBoxGroupAsync().ConfigureAwait(true));
        printMenu.DropDownItems.Add("Kapsam Seçerek Yazdır...", null, async (_, _) => await PrintSequenceAsync().ConfigureAwait(true));
        printMenu.DropDownItems.Add(new ToolStripSeparator());
        // CheckOnClick is off, so clicking does not flip the check mark by itself; the items only
        // call SetKoliPrintOrderModeFromUserAsync with their mode. Both are kept in fields, unlike
        // the other items, so they stay reachable after the menu is built.
        _koliFirstMenuItem = new ToolStripMenuItem("Koli 1. sırada bas") { CheckOnClick = false };
        _koliAfterMenuItem = new ToolStripMenuItem("Koli üründen sonra bas") { CheckOnClick = false };
        _koliFirstMenuItem.Click += async (_, _) => await SetKoliPrintOrderModeFromUserAsync(KoliPrintOrderMode.FirstThenProducts).ConfigureAwait(true);
        _koliAfterMenuItem.Click += async (_, _) => await SetKoliPrintOrderModeFromUserAsync(KoliPrintOrderMode.ProductsThenBox).ConfigureAwait(true);
        printMenu.DropDownItems.Add(_koliFirstMenuItem);
        printMenu.DropDownItems.Add(_koliAfterMenuItem);
        printMenu.DropDownItems.Add(new ToolStripSeparator());
        printMenu.DropDownItems.Add("Son N Gönderimi Şüpheli İşaretle...", null, async (_, _) => await MarkLastNSuspectAsync().ConfigureAwait(true));
        printMenu.DropDownItems.Add(new ToolStripSeparator());
        printMenu.DropDownItems.Add("Seçili Satırı Gönderilmedi Yap", null, async (_, _) => await ResetSelectedRowsToReadyAsync().ConfigureAwait(true));
        printMenu.DropDownItems.Add("Tüm Yazdırılanları Kaldır", null, async (_, _) => await ResetAllPrintedRowsToReadyAsync().ConfigureAwait(true));
        printMenu.DropDownItems.Add("Tüm İşi Sıfırla", null, async (_, _) => await ResetWholeJobToReadyAsync().ConfigureAwait(true));
        printMenu.DropDownItems.Add(new ToolStripSeparator());
        printMenu.DropDownItems.Add("Seçili Audit Geçmişini Göster", null, async (_, _) => await ShowSelectedAuditAsync().ConfigureAwait(true));
        // As with the other folder items, a missing store yields a null path rather than an
        // exception in the lambda.
        printMenu.DropDownItems.Add("Audit Klasörünü Aç", null, (_, _) => OpenDataFolder(_printAuditStore?.Root));
        printMenu.DropDownItems.Add("Print-State Klasörünü Aç", null, (_, _) => OpenDataFolder(_printStateStore?.Root));
        printMenu.DropDownItems.Add("Koli Sırası Tablo / Önizleme / Kapsam Raporu", null, async (_, _) => await ShowKoliOrderBehaviorReportAsync().ConfigureAwait(true));
        printMenu.DropDownItems.Add(new ToolStripSeparator());
        printMenu.DropDownItems.Add("Bağlantı Test", null, async (_, _) => await TestConnectionAsync().ConfigureAwait(true));
        // The same calibration handler is also wired in the hardware menu, so both entries lead to
        // one code path.
        printMenu.DropDownItems.Add("TUVAL / BASKI 0 NOKTASI...", null, async (_, _) => await OpenPrinterOriginCalibrationAsync().ConfigureAwait(true));

        var profileMenu = BuildProfileMenu();
        var hardwareMenu = BuildHardwareMenu();
        var ralroRoAiMenu = new ToolStripMenuItem("RalroRo AI")
        {
            Name = "RalroRoAiOpen",
            ToolTipText = "Yetkili merkezi RalroRo AI penceresini aç",
            AccessibleName = "RalroRoAiOpen",
        };
        ralroRoAiMenu.Click += (_, _) => OpenRalroRoAiWindow();

        // The licence menu follows the help menu; it holds the licence actions the help menu
        // lacks (gateway test, end-to-end report, last validation report, fingerprint copy).
        menuStrip.Items.Add(profileMenu);
        // Top-level items appear in the order they are added: profile, AI window, help, licence,
        // hardware, file, history, positions, print.
        menuStrip.Items.Add(ralroRoAiMenu);
        menuStrip.Items.Add(BuildHelpMenu());
        menuStrip.Items.Add(BuildLicenseMenu());
        menuStrip.Items.Add(hardwareMenu);
        menuStrip.Items.Add(fileMenu);
        menuStrip.Items.Add(_recentFilesMenu);
        menuStrip.Items.Add(positionMenu);
        menuStrip.Items.Add(printMenu);
        return menuStrip;
    }

    /// <summary>
    /// Opens the AI window modally with a context built here; any exception from building the
    /// context, creating the window or showing it is caught and reported in a warning box, so the
    /// main form stays usable.
    /// </summary>
    private void OpenRalroRoAiWindow()
    {
        try
        {
            var ctx = new RalroRo.Ai.Desktop.RalroRoAiDesktopContext
            {
                ApiBaseUrl = Environment.GetEnvironmentVariable("JT_AI_GATEWAY_URL") is { Length: > 0 } gatewayUrl ? gatewayUrl : "https://ai-gateway.example",
                Surface = RalroRo.Mes.Contracts.RalroRoAiSurface.Etiketleme,
                Workspace = "RALRORO_ETIKETLEME",
                TrackId = string.Empty,
                WindowTitle = "RalroRo AI — Etiketleme",
                ClientName = "RalroRo Etiketleme AI",
                AppVersion = typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "5.8.299",
            };
            // ShowDialog does not dispose the form when it closes, so the using declaration
            // releases it once the dialog returns.
            using var f = new RalroRo.Ai.Desktop.RalroRoAiWinFormsForm(ctx);
            f.ShowDialog(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "RalroRo AI açılamadı: " + ex.Message + Environment.NewLine + Environment.NewLine + "Merkezi lisans/sunucu profilindeki HTTPS adresini kontrol edin.", "RalroRo AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Builds the profile menu; the user name, role and login time are copied into disabled items
    /// when the menu is built, so they show session values as of that moment.
    /// </summary>
    private ToolStripMenuItem BuildProfileMenu()
    {
        var profileMenu = new ToolStripMenuItem("Profil");
        profileMenu.DropDownItems.Add("Kullanıcı: " + _session.UserName).Enabled = false;
        profileMenu.DropDownItems.Add("Rol: " + _session.Role).Enabled = false;
        // The UTC start time is converted to local time and shown as day.month.year with a 24-hour
        // clock and seconds.
        profileMenu.DropDownItems.Add("Giriş: " + _session.StartedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")).Enabled = false;
        profileMenu.DropDownItems.Add(new ToolStripSeparator());
        profileMenu.DropDownItems.Add("Şifre Değiştir...", null, async (_, _) => await ChangeCurrentPasswordAsync().ConfigureAwait(true));
        profileMenu.DropDownItems.Add("Şifre Reset Talepleri Klasörünü Aç", null, (_, _) => OpenDataFolder(_dataPaths.ProfilesRoot));
        profileMenu.DropDownItems.Add("Profil Klasörünü Aç", null, (_, _) => OpenDataFolder(_dataPaths.ProfilesRoot));
        profileMenu.DropDownItems.Add(new ToolStripSeparator());
        profileMenu.DropDownItems.Add("Oturumu Kapat / Programı Kapat", null, (_, _) => Close());
        return profileMenu;
    }

    /// <summary>
    /// Builds the licence menu; each item hands off to a handler on this form, and the folder items
    /// open _dataPaths.LicenseRoot as it is at click time.
    /// </summary>
    private ToolStripMenuItem BuildLicenseMenu()
    {
        var licenseMenu = new ToolStripMenuItem("Lisans");
        licenseMenu.DropDownItems.Add("Lisans Durumu", null, async (_, _) => await ShowLicenseStatusAsync().ConfigureAwait(true));
        licenseMenu.DropDownItems.Add("Lisans Başvurusu Aç (Manuel / Online)", null, async (_, _) => await OpenLicenseActivationWindowAsync().ConfigureAwait(true));
        licenseMenu.DropDownItems.Add("Lisans Dosyası İçeri Al", null, async (_, _) => await ImportLicenseFromMenuAsync().ConfigureAwait(true));
        licenseMenu.DropDownItems.Add(new ToolStripSeparator());
        licenseMenu.DropDownItems.Add("Online Gateway Test", null, async (_, _) => await ShowLicenseGatewayHealthAsync().ConfigureAwait(true));
        licenseMenu.DropDownItems.Add("Online Uçtan Uca Akış Raporu", null, async (_, _) => await ShowLicenseEndToEndFlowReportAsync().ConfigureAwait(true));
        licenseMenu.DropDownItems.Add("Son Lisans Validation Raporu", null, async (_, _) => await ShowLastLicenseValidationReportAsync().ConfigureAwait(true));
        licenseMenu.DropDownItems.Add(new ToolStripSeparator());
        licenseMenu.DropDownItems.Add("Lisans Klasörünü Aç", null, (_, _) => OpenDataFolder(_dataPaths.LicenseRoot));
        licenseMenu.DropDownItems.Add("Lisans Rapor Klasörünü Aç", null, (_, _) => OpenDataFolder(_dataPaths.LicenseRoot));
        licenseMenu.DropDownItems.Add("Makine Parmak İzini Kopyala", null, (_, _) => CopyLicenseFingerprint());
        return licenseMenu;
    }

    private ToolStripMenuItem BuildHelpMenu()
    {
        var helpMenu = new ToolStripMenuItem("Yardım");
        helpMenu.DropDownItems.Add("Hakkında", null, (_, _) => ShowAboutStandardDialog());
        helpMenu.DropDownItems.Add("Lisans Bilgisi", null, async (_, _) => await ShowLicenseStatusAsync().ConfigureAwait(true));
        helpMenu.DropDownItems.Add("Güncelleme", null, (_, _) => ShowProductUpdateDialog());
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add("Onayı Kontrol Et", null, async (_, _) => await ShowLicenseGatewayHealthAsync().ConfigureAwait(true));
        helpMenu.DropDownItems.Add("Lisansı Yenile / Başvuru Aç", null, async (_, _) => await OpenLicenseActivationWindowAsync().ConfigureAwait(true));
        helpMenu.DropDownItems.Add("Lisans Dosyasını İçeri Al", null, async (_, _) => await ImportLicenseFromMenuAsync().ConfigureAwait(true));
        helpMenu.DropDownItems.Add("Lisans Dosyasını Göster", null, (_, _) => OpenDataFolder(_dataPaths.LicenseRoot));
        return helpMenu;
    }

    /// <summary>
    /// Shows product and version details in one information box. Nothing here catches exceptions,
    /// so a failure from the catalog lookup or from building the info text escapes the click
    /// handler.
    /// </summary>
    private void ShowAboutStandardDialog()
    {
        var profile = RalroRo.Licensing.Core.ProductCatalog.ResolveOrThrow(
            "ZebraLabelEditor",
            "WindowsStandalone",
            "ETIKET_YAZDIRMA");
        // Version is trimmed to three parts as in the AI window context, with the same literal
        // fallback when the assembly has no version.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "5.8.299";
        var info = RalroRo.Licensing.Core.ApplicationProductInfo.FromProfile(
            profile,
            version,
            AppContext.BaseDirectory,
            _dataPaths.Root);
        // The box holds the short summary, a blank line, a "Daha Fazla Göster" line, then the
        // technical details.
        var text = info.ToAboutSummaryText() + Environment.NewLine + Environment.NewLine +
                   "Daha Fazla Göster" + Environment.NewLine + info.ToTechnicalDetailsText();
        MessageBox.Show(this, text, "Yardım > Hakkında", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ShowProductUpdateDialog()
    {
        // Passes the data paths to the update form; using disposes it after the modal dialog
        // closes.
        using var form = new ZebraProductUpdateForm(_dataPaths);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Builds the hardware menu. The two routing items open the same devices form, and the last
    /// item copies the device settings file path to the clipboard and logs it.
    /// </summary>
    private ToolStripMenuItem BuildHardwareMenu()
    {
        var hardwareMenu = new ToolStripMenuItem("Donanım");
        hardwareMenu.DropDownItems.Add("TUVAL / BASKI 0 NOKTASI...", null, async (_, _) => await OpenPrinterOriginCalibrationAsync().ConfigureAwait(true));
        hardwareMenu.DropDownItems.Add(new ToolStripSeparator());
        hardwareMenu.DropDownItems.Add("Yazıcı Cihazları ve Yönlendirme...", null, async (_, _) => await OpenHardwareDevicesFormAsync().ConfigureAwait(true));
        hardwareMenu.DropDownItems.Add("Ürün/Koli Yazıcı Yönlendirmesi...", null, async (_, _) => await OpenHardwareDevicesFormAsync().ConfigureAwait(true));
        hardwareMenu.DropDownItems.Add("Medya / GAP Başlangıç Kontrolü...", null, async (_, _) => await OpenMediaStartCalibrationAsync().ConfigureAwait(true));
        hardwareMenu.DropDownItems.Add("Tanımlı Yazıcıları Test Et", null, async (_, _) => await TestConnectionAsync().ConfigureAwait(true));
        hardwareMenu.DropDownItems.Add("Yazıcı Durum İkonlarını Yenile", null, async (_, _) => await RefreshPrinterStatusPanelAsync().ConfigureAwait(true));
        hardwareMenu.DropDownItems.Add("Çift Yazıcı / Koli Sırası / Reprint Senaryo Raporu", null, async (_, _) => await ShowDualPrinterKoliScenarioReportAsync().ConfigureAwait(true));
        hardwareMenu.DropDownItems.Add(new ToolStripSeparator());
        hardwareMenu.DropDownItems.Add("Donanım Ayar Klasörünü Aç", null, (_, _) => OpenDataFolder(_dataPaths.ConfigRoot));
        hardwareMenu.DropDownItems.Add("Donanım Ayar Dosyası Yolu", null, (_, _) =>
        {
            Clipboard.SetText(_hardwareDeviceStore.FilePath);
            Log("Donanım ayar dosyası yolu panoya kopyalandı: " + _hardwareDeviceStore.FilePath);
        });
        return hardwareMenu;
    }

    /// <summary>
    /// Loads the hardware document and runs DualPrinterKoliScenarioProbe on the imported rows, or
    /// on sample rows when nothing is imported. The report is saved to a timestamped text file
    /// under RuntimeRoot and shown in a message box whose title and icon depend on report.Passed.
    /// Any failure along the way is logged and shown as an error instead of propagating.
    /// </summary>
    private async System.Threading.Tasks.Task ShowDualPrinterKoliScenarioReportAsync()
    {
        try
        {
            var document = await _hardwareDeviceStore.LoadAsync().ConfigureAwait(true);
            // The freshly loaded document replaces the shared cache, so the cache and the status
            // panel refreshed below match what the probe was run against.
            _hardwareDocumentCache = document;
            // The NumericUpDown value is a decimal and the cast truncates it, so a box content of
            // 12 yields 12 sample rows for one box when no file has been imported.
            var rows = _importResult?.ImportedRows ?? DualPrinterKoliScenarioProbe.CreateSampleImportedRows((int)_koliIcerigiNumber.Value);
            // The mode text records whether the report came from sample data or from the imported
            // file, by its file name only.
            var mode = _importResult is null ? "Örnek senaryo: 1 koli / seçili koli içeriği kadar ürün" : "Aktif iş: " + Path.GetFileName(_importResult.DataFilePath);
            // An empty or whitespace job id is replaced with a fixed placeholder, so the probe
            // always receives a non-empty id.
            var jobId = string.IsNullOrWhiteSpace(_currentJobId) ? "scenario-job" : _currentJobId;
            var report = DualPrinterKoliScenarioProbe.Run(rows, (int)_koliIcerigiNumber.Value, document, jobId, mode);
            // The local time in yyyyMMdd_HHmmss form is part of the name, so runs in different
            // seconds write separate files.
            var path = Path.Combine(_dataPaths.RuntimeRoot, $"FAZ38F_DualPrinterKoliScenario_{DateTimeOffset.Now:yyyyMMdd_HHmmss}.txt");
            await AtomicFileWriter.WriteTextAsync(path, report.ToReportText()).ConfigureAwait(true);
            // The status panel is refreshed before the modal box opens, so the icons already show
            // the loaded devices while the report is on screen.
            RefreshPrinterStatusPanel(document);
            var title = report.Passed ? "Çift Yazıcı/Koli Senaryo PASS" : "Çift Yazıcı/Koli Senaryo Uyarı";
            MessageBox.Show(this, report.ToReportText(), title, MessageBoxButtons.OK, report.Passed ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            Log("FAZ38F senaryo raporu üretildi: " + path);
        }
        catch (Exception ex)
        {
            Log("FAZ38F senaryo raporu üretilemedi: " + ex.Message);
            MessageBox.Show(this, ex.Message, "FAZ38F senaryo raporu", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

}
