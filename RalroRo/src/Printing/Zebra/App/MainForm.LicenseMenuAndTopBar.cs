/*
 * Part of the main form that refreshes the printer column of the sequence grid, wires the licence,
 * profile and startup-report menu actions, and builds the top toolbar. Each licence action creates
 * its own fingerprint, storage, verifier, gateway and report-store objects rooted at
 * _dataPaths.LicenseRoot, so no licence state is shared between calls. Results are shown in modal
 * message boxes and written through Log. Awaits use ConfigureAwait(true) so the code after them,
 * which touches controls and dialogs, runs on the UI thread. The toolbar builder also attaches the
 * handlers for the box print-order checkboxes and the box sizing numbers.
 */
using System.ComponentModel;
using RalroRo.MerkeziLisans;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Licensing;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Startup;
using RalroRo.Printing.Zebra.Storage;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
#region Sequence Grid Printer Column

    /// <summary>
    /// Grid'deki yazıcı bilgisini güncel sıralama planına göre yeniler.
    /// </summary>
    private void RefreshSequenceGridPrinterRoutes()
    {
        // Each grid row is matched to a plan item by PrintOrder equal to its Sira. If several
        // items share that order, FirstOrDefault takes the first one. Rows with no matching item
        // keep their previous Yazici text.
        foreach (var gridRow in _sequenceRows)
        {
            // With no import loaded this breaks on the first row, so no row is changed. The grid
            // is still refreshed below.
            if (_importResult is null)
                break;

            var item = _importResult.SequencePlan.Items
                .FirstOrDefault(x => x.PrintOrder == gridRow.Sira);

            if (item is not null)
                gridRow.Yazici = GetRouteDisplayForItem(item.Kind);
        }

        // Forces a repaint so the Yazici values set above appear in the grid.
        _sequenceGrid.Refresh();

        if (_importResult is not null)
            _summaryLabel.Text = _summaryLabel.Text;
    }

#endregion

      /// <summary>Licence gateway address; JT_LICENSE_GATEWAY_URL overrides the fixed default.</summary>
      private static string LicenseGatewayBaseUrl =>
          Environment.GetEnvironmentVariable(LicenseProductProfile.LicenseServerUrlEnv)?.Trim() is { Length: > 0 } url ? url : "https://www.ralroro.com";

      /// <summary>
      /// Builds the chain used for the print-time check. The verifier uses the machine fingerprint,
      /// storage and the report store share the licence root, and the startup gate combines all
      /// three before being wrapped in the runtime guard.
      /// </summary>
      private ZebraRuntimeLicenseGuard CreateRuntimeLicenseGuard()
      {
          var fingerprintService = new MachineFingerprintService();
          var storage = new LicenseStorageService(_dataPaths.LicenseRoot);
          var verifier = new LicenseVerifier(fingerprintService);
          var reportStore = new LicenseValidationReportStore(_dataPaths.LicenseRoot);
          var startupGate = new LicenseStartupGate(storage, verifier, reportStore);

          return new ZebraRuntimeLicenseGuard(startupGate);
      }

      /// <summary>Print spool'a göndermeden önce yayın lisansını tekrar doğrular.</summary>
      private async Task EnsureLicenseAllowsPrintBeforeSendAsync()
      {
          // The check runs again before every send rather than once at startup. It uses
          // CancellationToken.None, so it cannot be cancelled from here.
          var result = await _runtimeLicenseGuard.EnsureCanPrintAsync(CancellationToken.None).ConfigureAwait(true);
          if (!result.Success)
          {
              // Throwing instead of returning stops the caller's print path before anything is
              // spooled. The guard's message is appended so the user sees the reason.
              throw new InvalidOperationException("Lisans doğrulaması başarısız; yazdırma başlatılmadı. " + result.Message);
          }
      }


      /// <summary>
      /// Builds the display text and the pass/fail result from the central-licence bridge. It also
      /// loads and verifies the local licence and saves a report tagged "MenuMerkeziLicenseStatus".
      /// The report is saved before the dialog opens.
      /// </summary>
      private async Task ShowLicenseStatusAsync()
      {
          var fingerprintService = new MachineFingerprintService();
          var storage = new LicenseStorageService(_dataPaths.LicenseRoot);
          var verifier = new LicenseVerifier(fingerprintService);
          var reportStore = new LicenseValidationReportStore(_dataPaths.LicenseRoot);

          var centralText = await ZebraMerkeziLisansBridge.BuildDisplayTextAsync(storage, verifier, fingerprintService).ConfigureAwait(true);
          MerkeziLisansResult centralResult = await ZebraMerkeziLisansBridge.EvaluateLocalAsync(storage, verifier, fingerprintService).ConfigureAwait(true);
          var license = await storage.LoadAsync().ConfigureAwait(true);
          var result = verifier.Verify(license);
          await reportStore.SaveAsync(verifier.BuildReport(license, result, "MenuMerkeziLicenseStatus")).ConfigureAwait(true);
          // The icon follows centralResult.CanRun, not the local verification result computed
          // above.
          MessageBox.Show(this, centralText, "Lisans Durumu", MessageBoxButtons.OK, centralResult.CanRun ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
      }


      private async Task ShowLicenseGatewayHealthAsync()
      {
          // The gateway address comes from LicenseGatewayBaseUrl, which the end-to-end probe below
          // uses too, so both always talk to the same gateway.
          var gatewayBase = LicenseGatewayBaseUrl;
          // The client is rooted at the licence folder, and the health check is sent to
          // gatewayBase.
          var client = new LicenseGatewayClient(_dataPaths.LicenseRoot);
          var result = await client.CheckHealthAsync(gatewayBase).ConfigureAwait(true);
          var fingerprintService = new MachineFingerprintService();
          var fingerprint = fingerprintService.GetFingerprint();
          // Each empty or whitespace field of the health result is shown as "-". The expected
          // scope line is a fixed literal, not read from the result.
          var text =
              "Gateway: " + gatewayBase + Environment.NewLine +
              "Başarılı: " + (result.Success ? "Evet" : "Hayır") + Environment.NewLine +
              "Endpoint: " + (string.IsNullOrWhiteSpace(result.Endpoint) ? "-" : result.Endpoint) + Environment.NewLine +
              "Servis: " + (string.IsNullOrWhiteSpace(result.Service) ? "-" : result.Service) + Environment.NewLine +
              "Versiyon: " + (string.IsNullOrWhiteSpace(result.Version) ? "-" : result.Version) + Environment.NewLine +
              "Zaman: " + (string.IsNullOrWhiteSpace(result.TimeUtc) ? "-" : result.TimeUtc) + Environment.NewLine + Environment.NewLine +
              "Beklenen kapsam: " + "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA" + Environment.NewLine +
              "Makine: " + fingerprint + Environment.NewLine + Environment.NewLine +
              result.Message + Environment.NewLine + Environment.NewLine +
              "Bu test lisans, aktif iş, print-state, audit, geçmiş veya template verisini değiştirmez.";
          MessageBox.Show(this, text, "Lisans Gateway Uyumluluk", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
          // Writes OK or FAIL and the endpoint to the log, whether or not the check succeeded.
          Log("Lisans gateway uyumluluk testi: " + (result.Success ? "OK" : "FAIL") + " " + result.Endpoint);
      }

      /// <summary>
      /// Loads the stored licence and runs the probe's read-only flow against the same gateway
      /// address used by the health check. The store's LatestPath is logged as the report location.
      /// </summary>
      private async Task ShowLicenseEndToEndFlowReportAsync()
      {
          var fingerprintService = new MachineFingerprintService();
          var storage = new LicenseStorageService(_dataPaths.LicenseRoot);
          var verifier = new LicenseVerifier(fingerprintService);
          var gateway = new LicenseGatewayClient(_dataPaths.LicenseRoot);
          var reportStore = new LicenseValidationReportStore(_dataPaths.LicenseRoot);
          var probe = new LicenseEndToEndProbe(gateway, verifier, fingerprintService, reportStore);
          var license = await storage.LoadAsync().ConfigureAwait(true);
          var report = await probe.RunReadOnlyProbeAsync(LicenseGatewayBaseUrl, license).ConfigureAwait(true);
          MessageBox.Show(this, report.ToDisplayText(), "Lisans Uçtan Uca Akış Raporu", MessageBoxButtons.OK, report.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
          Log("Lisans uçtan uca read-only akış raporu oluşturuldu: " + reportStore.LatestPath);
      }

      private async Task ShowLastLicenseValidationReportAsync()
      {
          var reportStore = new LicenseValidationReportStore(_dataPaths.LicenseRoot);
          var report = await reportStore.LoadLatestAsync().ConfigureAwait(true);
          // A null result means no validation report has been stored yet. An information box is
          // shown instead of a report.
          if (report is null)
          {
              MessageBox.Show(this, "Henüz lisans validation raporu yok.", "Lisans Validation", MessageBoxButtons.OK, MessageBoxIcon.Information);
              return;
          }

          MessageBox.Show(this, report.ToDisplayText(), "Son Lisans Validation Raporu", MessageBoxButtons.OK, report.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
      }

      /// <summary>
      /// The activation form receives the storage, verifier, gateway and fingerprint objects it
      /// works with, plus a mode description to display. The using statement disposes the form
      /// after the dialog closes.
      /// </summary>
      private async Task OpenLicenseActivationWindowAsync()
      {
          var fingerprintService = new MachineFingerprintService();
          var storage = new LicenseStorageService(_dataPaths.LicenseRoot);
          var verifier = new LicenseVerifier(fingerprintService);
          var gateway = new LicenseGatewayClient(_dataPaths.LicenseRoot);
          using var form = new LicenseActivationForm(storage, verifier, gateway, fingerprintService, "Lisans modu: manuel request JSON, online başvuru/indirme ve dosya içeri alma aynı ekranda kullanılabilir.");
          // An OK close alone is not enough; the form must also report LicenseAccepted before
          // anything is logged.
          if (form.ShowDialog(this) == DialogResult.OK && form.LicenseAccepted)
          {
              Log("Lisans doğrulandı/güncellendi. Print-state, audit, geçmiş, aktif iş ve template verisine dokunulmadı.");
              await Task.CompletedTask.ConfigureAwait(true);
          }
      }

      /// <summary>
      /// Imports a licence file that the user picks. The file is imported and verified, a
      /// validation report is always saved, and only a verified licence is passed to the install
      /// transaction.
      /// </summary>
      private async Task ImportLicenseFromMenuAsync()
      {
          var fingerprintService = new MachineFingerprintService();
          var storage = new LicenseStorageService(_dataPaths.LicenseRoot);
          var verifier = new LicenseVerifier(fingerprintService);

          using var dialog = new OpenFileDialog
          {
              Title = "Lisans Dosyası Seç",
              Filter = "License Files (*.lic)|*.lic|JSON Files (*.json)|*.json|All Files (*.*)|*.*",
              Multiselect = false
          };

          // If the user cancels the picker, the method returns before storage or the report store
          // is used.
          if (dialog.ShowDialog(this) != DialogResult.OK)
          {
              return;
          }

          try
          {
              var license = await storage.ImportFromFileAsync(dialog.FileName).ConfigureAwait(true);
              var result = verifier.Verify(license);
              var reportStore = new LicenseValidationReportStore(_dataPaths.LicenseRoot);
              // The report is tagged "MenuExternalLicenseImportValidation" and records the chosen
              // path. It is saved for both successful and failed verification.
              await reportStore.SaveAsync(verifier.BuildReport(license, result, "MenuExternalLicenseImportValidation", dialog.FileName)).ConfigureAwait(true);

              if (result.Success)
              {
                  // Only a successful verification reaches the install step. A failed licence only
                  // produces the report and the warning below.
                  await ZebraLicenseInstallTransaction.InstallAsync(storage, verifier, fingerprintService, license).ConfigureAwait(true);
                  Log("Lisans dosyası doğrulanarak içeri alındı ve Merkezi_Lisans formatına aynalandı. Operasyonel veri korunuyor.");
              }

              MessageBox.Show(
                  this,
                  result.Success
                      ? "Lisans doğrulandı, kaydedildi ve Merkezi_Lisans formatına bağlandı."
                      : "Lisans doğrulanamadı; yerel license.lic üzerine yazılmadı. " + result.Message,
                  "Lisans İçeri Al",
                  MessageBoxButtons.OK,
                  result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
          }
          catch (Exception ex)
          {
              // Any exception from import, verification, report saving or install is written to
              // the technical error log under the storage root with this code. The user sees a
              // generic error box.
              ZebraLicenseInstallTransaction.AppendTechnicalError(storage.Root, "MENU_LICENSE_IMPORT_ERROR", ex);
              MessageBox.Show(
                  this,
                  "Lisans güvenli biçimde içe aktarılamadı. Önceki lisans durumu korundu. Ayrıntılar teknik loga yazıldı.",
                  "Lisans İçeri Al",
                  MessageBoxButtons.OK,
                  MessageBoxIcon.Error);
          }
      }

      /// <summary>
      /// Any exception, such as a clipboard failure, is logged rather than thrown. The fingerprint
      /// itself is also written to the log.
      /// </summary>
      private void CopyLicenseFingerprint()
      {
          try
          {
              var svc = new MachineFingerprintService();
              var fingerprint = svc.GetFingerprint();
              Clipboard.SetText(fingerprint);
              Log("Makine parmak izi panoya kopyalandı: " + fingerprint);
          }
          catch (Exception ex)
          {
              Log("Makine parmak izi kopyalama hatası: " + ex.Message);
          }
      }

      private async Task ChangeCurrentPasswordAsync()
      {
          // Without a user account store, only a warning is shown.
          if (_userAccountStore is null) { MessageBox.Show(this, "Profil deposu hazır değil.", "Profil", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
          // The dialog is opened for the current session user. Its current and new passwords are
          // passed to the store unchanged.
          using var dialog = new ChangePasswordDialog(_session.UserName);
          if (dialog.ShowDialog(this) != DialogResult.OK) return;
          var result = await _userAccountStore.ChangePasswordAsync(_session.UserName, dialog.CurrentPassword, dialog.NewPassword).ConfigureAwait(true);
          // On failure, the store's own message is shown as a warning and nothing is logged.
          if (!result.Success) { MessageBox.Show(this, result.Message, "Şifre Değiştir", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
          Log("Profil şifresi değiştirildi. Aktif iş, print-state, audit, geçmiş, template ve lisans verisine dokunulmadı.");
          MessageBox.Show(this, result.Message, "Şifre Değiştir", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }

      private async Task ShowStartupBootJournalAsync()
      {
          if (_startupJournal is null) { MessageBox.Show(this, "Açılış rapor servisi hazır değil.", "Açılış Raporu", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
          // A null journal, or null Entries, is treated as an empty list.
          var journal = await _startupJournal.LoadAsync().ConfigureAwait(true);
          // Keeps at most the first 18 entries in stored order. Each one is formatted as time |
          // stage | user | message, with the time written as dd.MM.yyyy HH:mm:ss.
          var lines = (journal?.Entries ?? [])
              .Take(18)
              .Select(x => $"{x.Utc:dd.MM.yyyy HH:mm:ss} | {x.Stage} | {x.UserName} | {x.Message}")
              .ToList();
          // A placeholder line is added when there are no entries. A blank line and the journal
          // file path always follow.
          if (lines.Count == 0) lines.Add("Açılış raporu henüz boş.");
          lines.Add(string.Empty);
          lines.Add("Dosya: " + _startupJournal.Path);
          MessageBox.Show(this, string.Join(Environment.NewLine, lines), "Son Açılış / Recovery Raporu", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }

      private async Task AppendStartupAsync(StartupBootStage stage, string message)
      {
          // When no journal service exists, this is a silent no-op.
          if (_startupJournal is null) return;
          // Every append exception is swallowed so that journal problems never interrupt the
          // calling startup step.
          try { await _startupJournal.AppendAsync(stage, message, _session.UserName).ConfigureAwait(true); } catch { /* açılış günlüğü ana akışı bloklamaz */ }
      }

    /// <summary>
    /// Üst araç çubuğunu ve yazıcı durum panelini oluşturur.
    /// </summary>
    private Control BuildTopBar()
    {
        // A white root panel. Its Paint handler draws a one-pixel grey border around the client
        // area on every repaint.
        var root = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(4, 2, 4, 2),
            Margin = new Padding(0)
        };

        root.Paint += (_, e) => ControlPaint.DrawBorder(
            e.Graphics,
            root.ClientRectangle,
            Color.FromArgb(210, 215, 225),
            ButtonBorderStyle.Solid);

        // Two columns: the action buttons take the remaining width, and the printer status panel
        // gets a fixed 92 pixels.
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.White,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
        root.Controls.Add(row);

        // Buttons are placed left to right in the order they are added. WrapContents is false, so
        // they stay on one line.
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.White,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };

        row.Controls.Add(actions, 0, 0);

        actions.Controls.Add(MakeButton("Dosya Yükle", async (_, _) => await LoadFileAsync().ConfigureAwait(true), 132));

            _productPreviewButton = MakeButton("Ürün Önizle", (_, _) => ShowSample(LabelType.Product), 122);
            _boxPreviewButton = MakeButton("BOX Önizle", (_, _) => ShowSample(LabelType.Box), 116);
            actions.Controls.Add(_productPreviewButton);
            actions.Controls.Add(_boxPreviewButton);

        actions.Controls.Add(MakeButton("Kaydet", async (_, _) => await SaveTemplatesAsync().ConfigureAwait(true), 100));
        actions.Controls.Add(MakeButton("Bağlantı Test", async (_, _) => await TestConnectionAsync().ConfigureAwait(true), 132));
        actions.Controls.Add(MakeButton("TUVAL / BASKI 0 NOKTASI", async (_, _) => await OpenPrinterOriginCalibrationAsync().ConfigureAwait(true), 184));
        // The print button starts disabled. This method does not enable it.
        _sequencePrintButton = MakeButton("Yazdır", async (_, _) => await PrintSequenceAsync().ConfigureAwait(true), 110);
        _sequencePrintButton.Enabled = false;
        actions.Controls.Add(_sequencePrintButton);
        actions.Controls.Add(MakeKoliToolbarControl());

        // The status panel is a field that is configured here and placed in the right-hand column.
        _printerStatusPanel.Dock = DockStyle.Fill;
        _printerStatusPanel.Margin = new Padding(1);
        _printerStatusPanel.Padding = new Padding(1);
        _printerStatusPanel.FlowDirection = FlowDirection.LeftToRight;
        _printerStatusPanel.WrapContents = false;
        _printerStatusPanel.BackColor = Color.White;
        row.Controls.Add(_printerStatusPanel, 1, 0);

        _printerRoutingLabel.Visible = false;


        // _updatingKoliPrintOrderUi suppresses these handlers while the UI is being set from code,
        // so programmatic changes do not re-enter the mode setter.
        _koliFirstCheck.CheckedChanged += async (_, _) =>
        {
            if (_updatingKoliPrintOrderUi) return;
            // Checking this box switches the mode to FirstOfContainer.
            if (_koliFirstCheck.Checked)
            {
                await SetKoliPrintOrderModeFromUserAsync(KoliPrintOrderMode.FirstOfContainer).ConfigureAwait(true);
                return;
            }

            // If this box is cleared while the other box is also clear, the mode is not changed.
            // Instead the UI is reset from the stored _koliPrintOrderMode.
            if (!_koliAfterCheck.Checked)
                SetKoliPrintOrderUi(_koliPrintOrderMode);
        };

        // This handler mirrors the one above: checking the box selects AfterQuota, and clearing
        // both boxes resets the UI from the stored mode.
        _koliAfterCheck.CheckedChanged += async (_, _) =>
        {
            if (_updatingKoliPrintOrderUi) return;
            if (_koliAfterCheck.Checked)
            {
                await SetKoliPrintOrderModeFromUserAsync(KoliPrintOrderMode.AfterQuota).ConfigureAwait(true);
                return;
            }

            if (!_koliFirstCheck.Checked)
                SetKoliPrintOrderUi(_koliPrintOrderMode);
        };

        // Both number boxes call the same sizing handler, which receives a label naming which
        // value changed.
        _koliIcerigiNumber.ValueChanged += async (_, _) => await OnKoliSizingChangedAsync("Koli içi").ConfigureAwait(true);
        _koliKopyaNumber.ValueChanged += async (_, _) => await OnKoliSizingChangedAsync("Kopya").ConfigureAwait(true);

        return root;
    }


    private Control MakeKoliToolbarControl()
    {
        // The panel is 208 pixels wide, which exactly matches the four fixed columns below (58 +
        // 54 + 48 + 48).
        var panel = new Panel { Width = 208, Height = 40, Margin = new Padding(6, 0, 0, 0), Padding = new Padding(2, 0, 0, 0), BackColor = Color.White };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48f));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // Columns alternate label and number box: the box-content label and number, then the copy
        // label and number.
        table.Controls.Add(MakeToolbarInlineLabel("Koli İçi"), 0, 0);
        table.Controls.Add(_koliIcerigiNumber, 1, 0);
        table.Controls.Add(MakeToolbarInlineLabel("Kopya"), 2, 0);
        table.Controls.Add(_koliKopyaNumber, 3, 0);

        _koliIcerigiNumber.Dock = DockStyle.Fill;
        _koliKopyaNumber.Dock = DockStyle.Fill;

        // The tooltips state defaults of 12 and 1. Those values are not set by this method.
        _editorToolTip.SetToolTip(_koliIcerigiNumber, "Kaç ürün sonra koli etiketi üretileceğini belirler. Varsayılan: 12.");
        _editorToolTip.SetToolTip(_koliKopyaNumber, "Her koli etiketi kaç kopya basılacak. Varsayılan: 1.");

        panel.Controls.Add(table);
        return panel;
    }

    /// <summary>
    /// Builds a bold, right-aligned label that sits beside its number box. AutoEllipsis shortens
    /// text that does not fit its fixed column width.
    /// </summary>
    private static Label MakeToolbarInlineLabel(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI", 8.4f, FontStyle.Bold),
            Margin = new Padding(0, 0, 3, 0),
            AutoEllipsis = true
        };
    }
}
