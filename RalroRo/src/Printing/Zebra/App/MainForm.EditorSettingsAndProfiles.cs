/*
 * Builds the main form's sequence grid and log strip, watches the log title bar for hidden click
 * series, and moves editor settings and per-label-type print profiles between their stores, the
 * format controls and the working templates. Stored settings reach the controls through
 * ApplyPersistentEditorSettingsToControls, and control values go back through
 * CreateEditorSettingsSnapshot and SaveEditorSettingsAsync. LoadSavedLabelPrintProfilesAsync keeps
 * one profile per label type, creating and saving one from the template when none can be read, and
 * passes its template through the migration steps. The _loadingFormatSettings flag is raised while
 * values are pushed into controls, and EnsureDalrozaDefaultTemplatesAsync seeds default templates
 * and settings once per default-template version.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalroRo.Ai.Desktop;
using RalroRo.Licensing.Core;
using RalroRo.Mes.Contracts;
using RalroRo.Printing.Zebra;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.App.Special;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Templates;
using RalroRo.RusCodes;
using ZXing;
using ZXing.Common;
using WinFormsCursor = System.Windows.Forms.Cursor;
using WinFormsCursors = System.Windows.Forms.Cursors;

namespace RalroRo.Printing.Zebra.App;

/// <summary>
/// Ana WinForms arayüzü; etiket şablonu düzenleme ve yazdırma.
/// </summary>
public sealed partial class MainForm : Form
{

    /// <summary>
    /// Returns a fill-docked flat button with white bold text on blue and a darker one-pixel
    /// border, with the caller's handler already attached to Click.
    /// </summary>
    private static Button MakeEditorApplyButton(string text, EventHandler onClick)
    {
        var button = new Button
        {
            Text = text,
            Dock = DockStyle.Fill,
            Margin = new Padding(1),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.FromArgb(42, 103, 190),
            Cursor = WinFormsCursors.Hand
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(31, 64, 130);
        button.FlatAppearance.BorderSize = 1;
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Binds the grid to _sequenceRows and lays the summary label above it, returning a padded
    /// panel that holds both.
    /// </summary>
    private Control BuildRightSequenceGrid()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(238, 241, 246),
            Padding = new Padding(6)
        };
        _summaryLabel.Text = "Dosya bekleniyor. Dosya yükleyin; program ÜRÜN/BOX ayrımını hazırlayacak.";

        _sequenceGrid.DataSource = _sequenceRows;
        _sequenceGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _sequenceGrid.Font = new Font("Segoe UI", 10F);
        _sequenceGrid.RowTemplate.Height = 28;
        _sequenceGrid.ColumnHeadersHeight = 34;
        // FillWeight values are relative shares of the width: the eleven weights add up to 933, so
        // Kod (175) gets about 19% and Sıra (42) about 4.5%.
        _sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Sıra", DataPropertyName = nameof(ProductionSequenceGridRow.Sira), FillWeight = 42 });
        _sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tip", DataPropertyName = nameof(ProductionSequenceGridRow.Tip), FillWeight = 54 });
        _sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Gösterim", DataPropertyName = nameof(ProductionSequenceGridRow.Etiket), FillWeight = 95 });
        _sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Aralık", DataPropertyName = nameof(ProductionSequenceGridRow.Aralik), FillWeight = 78 });
        _sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Kaynak No", DataPropertyName = nameof(ProductionSequenceGridRow.KaynakNo), FillWeight = 70 });
        _sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Kod", DataPropertyName = nameof(ProductionSequenceGridRow.Kod), FillWeight = 175 });
        _sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Yazıcı", DataPropertyName = nameof(ProductionSequenceGridRow.Yazici), FillWeight = 70 });
        _sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Durum", DataPropertyName = nameof(ProductionSequenceGridRow.Durum), FillWeight = 95 });
        _sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Yazdırıldı mı", DataPropertyName = nameof(ProductionSequenceGridRow.YazdirildiMi), FillWeight = 82 });
        _sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tekrar", DataPropertyName = nameof(ProductionSequenceGridRow.TekrarSayisi), FillWeight = 52 });
        _sequenceGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Son Hata", DataPropertyName = nameof(ProductionSequenceGridRow.SonHata), FillWeight = 120 });
        // Selecting a row previews it, double-clicking prints the selected rows, and each row is
        // painted by index before drawing; ConfigureAwait(true) resumes the print continuation on
        // the UI thread.
        _sequenceGrid.SelectionChanged += (_, _) => PreviewSelectedSequenceRow();
        _sequenceGrid.CellDoubleClick += async (_, _) => await PrintSelectedRowsNormalAsync().ConfigureAwait(true);
        _sequenceGrid.RowPrePaint += (_, e) => PaintSequenceRow(e.RowIndex);
        AttachSequenceGridContextMenu();

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        _summaryLabel.Margin = new Padding(0, 0, 0, 4);
        // The first row has a fixed 34-pixel height for the summary label and the second takes all
        // remaining height for the grid.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.Controls.Add(_summaryLabel, 0, 0);
        layout.Controls.Add(_sequenceGrid, 0, 1);
        panel.Controls.Add(layout);
        return panel;
    }

    /// <summary>
    /// Builds the log strip: a 22-pixel title bar holding the home glyph, the "Kısa Log" label and
    /// the remaining-unprinted count, with the log text box filling the space below.
    /// </summary>
    private Control BuildLogPanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 2, 6, 6), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(246, 248, 252) };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var titleBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = Color.FromArgb(246, 248, 252)
        };

        var homeLabel = new Label
        {
            Text = "⌂",
            Width = 18,
            Height = 20,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Cursor = WinFormsCursors.Hand
        };
        // Each click on the home glyph counts toward the five-click series that saves the current
        // state as source defaults.
        homeLabel.Click += async (_, _) => await HandleSourceDefaultHomeClickAsync().ConfigureAwait(true);

        var logTitleLabel = new Label
        {
            Text = "Kısa Log",
            AutoSize = false,
            Width = 78,
            Height = 20,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 8.8F, FontStyle.Regular),
            Cursor = WinFormsCursors.Hand
        };
        // Each click on the title label counts toward the series that asks for the special-window
        // password.
        logTitleLabel.Click += async (_, _) => await HandleSpecialLogClickAsync().ConfigureAwait(true);

        titleBar.Controls.Add(homeLabel);
        titleBar.Controls.Add(logTitleLabel);
        // The log strip is too low for the log box and this line one above the other (the label
        // covered the log): the count sits in the title bar beside "Kısa Log".
        _remainingUnprintedLabel.Dock = DockStyle.None;
        _remainingUnprintedLabel.AutoSize = true;
        _remainingUnprintedLabel.Padding = new Padding(8, 3, 8, 0);
        titleBar.Controls.Add(_remainingUnprintedLabel);

        var logArea = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        logArea.Controls.Add(_logText);

        layout.Controls.Add(titleBar, 0, 0);
        layout.Controls.Add(logArea, 0, 1);
        panel.Controls.Add(layout);
        return panel;
    }

    /// <summary>
    /// A click within 4 seconds of the previous one adds to the count; a longer gap starts over at
    /// 1. The window is measured from the last click, not the first, so a series can run as long as
    /// no gap exceeds 4 seconds.
    /// </summary>
    private async Task HandleSpecialLogClickAsync()
    {
        var now = DateTime.UtcNow;
        _specialLogClickCount = (now - _lastSpecialLogClickUtc).TotalSeconds <= 4 ? _specialLogClickCount + 1 : 1;
        _lastSpecialLogClickUtc = now;
        if (_specialLogClickCount < SpecialLogClickThreshold)
        {
            return;
        }

        // The count is cleared before the password prompt, so after a rejected or cancelled prompt
        // a full new series is needed.
        _specialLogClickCount = 0;
        if (!IsSpecialWindowPasswordValid(PromptTextDialog.ShowPasswordDialog(this, "ÖZEL Giriş", "Şifre")))
        {
            Log("ÖZEL giriş reddedildi.");
            return;
        }

        await OpenSpecialWindowAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Reads the stored hash, salt and iteration count from three environment variables and passes
    /// them with the typed password to SpecialWindowCredentialVerifier.Verify, whose result is
    /// returned as is.
    /// </summary>
    private static bool IsSpecialWindowPasswordValid(string? password)
    {
        var hash = Environment.GetEnvironmentVariable(SpecialWindowPasswordHashEnv);
        var salt = Environment.GetEnvironmentVariable(SpecialWindowPasswordSaltEnv);
        var iterations = Environment.GetEnvironmentVariable(SpecialWindowPasswordIterationsEnv);
        return SpecialWindowCredentialVerifier.Verify(password, hash, salt, iterations);
    }

    /// <summary>
    /// Same timing rule as the log title: five clicks with no gap over 4 seconds, e.g. at 0, 3, 6,
    /// 9 and 12 s, trigger a save; a 5-second gap resets the count to 1.
    /// </summary>
    private async Task HandleSourceDefaultHomeClickAsync()
    {
        var now = DateTime.UtcNow;
        _sourceDefaultClickCount = (now - _lastSourceDefaultClickUtc).TotalSeconds <= 4 ? _sourceDefaultClickCount + 1 : 1;
        _lastSourceDefaultClickUtc = now;
        if (_sourceDefaultClickCount < 5)
        {
            return;
        }
        _sourceDefaultClickCount = 0;
        await SaveCurrentStateAsSourceDefaultsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Pushes the stored editor settings into the format controls; _loadingFormatSettings is raised
    /// for the duration and cleared in finally even if a setter throws.
    /// </summary>
    private void ApplyPersistentEditorSettingsToControls()
    {
        _loadingFormatSettings = true;
        try
        {
            // NumericUpDown.Value throws when set outside Minimum..Maximum, so each stored value
            // is clamped into the control's range first.
            _speedNumber.Value = ClampDecimal(_editorSettings.PrintSpeedIps, _speedNumber.Minimum, _speedNumber.Maximum);
            _darknessNumber.Value = ClampDecimal(_editorSettings.Darkness, _darknessNumber.Minimum, _darknessNumber.Maximum);
            _zoomNumber.Value = ClampDecimal(_editorSettings.ZoomPercent, _zoomNumber.Minimum, _zoomNumber.Maximum);
            // The stored start row is first raised to at least 1, then clamped, so a stored 0 or
            // negative becomes 1 when the range allows it.
            _dataStartRowNumber.Value = ClampDecimal(Math.Max(1, _editorSettings.DataStartRowNumber), _dataStartRowNumber.Minimum, _dataStartRowNumber.Maximum);
            _gridCheck.Checked = _editorSettings.GridVisible;
            SetModulePolicyChecks(_editorSettings.AutoFitCodeModuleToElementArea);
            // The surface takes its zoom from the control after clamping, so the editor and the
            // number box always show the same value.
            _surface.ZoomPercent = (int)_zoomNumber.Value;
            _surface.ShowGrid = _gridCheck.Checked;

            // A blank direction becomes "N" and others are trimmed and upper-cased, e.g. " r "
            // becomes "R"; a value not in the combo leaves the current selection unchanged.
            var direction = string.IsNullOrWhiteSpace(_editorSettings.PrintDirection) ? "N" : _editorSettings.PrintDirection.Trim().ToUpperInvariant();
            if (_directionCombo.Items.Contains(direction))
            {
                _directionCombo.SelectedItem = direction;
            }
        }
        finally
        {
            _loadingFormatSettings = false;
        }
    }

    /// <summary>
    /// Captures the current control values as a new settings object; only the file name of the
    /// active label type's template path is kept, and a null path gives an empty name.
    /// </summary>
    private ZebraEditorSettings CreateEditorSettingsSnapshot()
    {
        return new ZebraEditorSettings
        {
            PrinterIpAddress = _ipText.Text.Trim(),
            PrinterPort = (int)_portNumber.Value,
            LastLabelType = _activeLabelType.ToString(),
            LastTemplateFileName = _activeLabelType == LabelType.Product ? Path.GetFileName(_productTemplatePath ?? string.Empty) : Path.GetFileName(_boxTemplatePath ?? string.Empty),
            XOffsetMm = _offsetXNumber.Value,
            YOffsetMm = _offsetYNumber.Value,
            PrintMarginMm = _marginNumber.Value,
            AutoFitCodeModuleToElementArea = _autoFitCodeModuleCheck.Checked,
            Darkness = (int)_darknessNumber.Value,
            PrintSpeedIps = (int)_speedNumber.Value,
            PrintDirection = _directionCombo.SelectedItem?.ToString() ?? "N",
            GridVisible = _gridCheck.Checked,
            ZoomPercent = (int)_zoomNumber.Value,
            DataStartRowNumber = Math.Max(1, (int)_dataStartRowNumber.Value),
            AppliedDefaultTemplateVersion = Math.Max(_editorSettings.AppliedDefaultTemplateVersion, DalrozaDefaultTemplateVersion)
        };
    }

    /// <summary>
    /// The snapshot replaces the in-memory settings before saving, so later reads see the new
    /// values even while the write is still pending.
    /// </summary>
    private async Task SaveEditorSettingsAsync()
    {
        _editorSettings = CreateEditorSettingsSnapshot();
        await _editorSettingsStore.SaveAsync(_editorSettings).ConfigureAwait(true);
    }

    /// <summary>
    /// Loads the product profile before the box profile; when a profile carries a template, it
    /// replaces the working template after margin, offset-model and name migration, applied in that
    /// order.
    /// </summary>
    private async Task LoadSavedLabelPrintProfilesAsync()
    {
        _productPrintProfile = await LoadOrCreateLabelPrintProfileAsync(LabelType.Product, _productTemplate).ConfigureAwait(true);
        _boxPrintProfile = await LoadOrCreateLabelPrintProfileAsync(LabelType.Box, _boxTemplate).ConfigureAwait(true);

        // A null profile, which happens when no template was available, leaves the existing
        // working template untouched.
        if (_productPrintProfile?.Template is not null)
        {
            _productTemplate = MigrateCanonicalTemplateNameIfNeeded(MigratePrintOffsetModelIfNeeded(MigrateLegacyMarginIfNeeded(_productPrintProfile.Template)));
        }
        if (_boxPrintProfile?.Template is not null)
        {
            _boxTemplate = MigrateCanonicalTemplateNameIfNeeded(MigratePrintOffsetModelIfNeeded(MigrateLegacyMarginIfNeeded(_boxPrintProfile.Template)));
        }

        Log("FAZ208 profil yükleme: ÜRÜN ve KOLİ son kaydedilen profilleri ayrı ayrı hazırlandı.");
    }

    /// <summary>
    /// Returns null without touching the store when there is no fallback template; otherwise a
    /// stored profile is returned as is.
    /// </summary>
    private async Task<ZebraLabelPrintProfile?> LoadOrCreateLabelPrintProfileAsync(LabelType labelType, LabelTemplate? fallbackTemplate)
    {
        if (fallbackTemplate is null)
        {
            return null;
        }

        try
        {
            var profile = await _labelPrintProfileStore.LoadAsync(labelType).ConfigureAwait(true);
            if (profile is not null)
            {
                return profile;
            }
        }
        catch (Exception ex)
        {
            // A read failure is only logged, so the method goes on to build a fresh profile; a
            // null load result takes the same path.
            Log($"FAZ208 {GetLabelTypeDisplay(labelType)} profili okunamadı, template dosyasından güvenli profil oluşturulacak: {ex.Message}");
        }

        // The new profile combines the fallback template with the speed, darkness, direction, grid
        // and zoom values from the current editor settings.
        var created = ZebraLabelPrintProfile.FromTemplate(
            fallbackTemplate,
            createdBy: _session.UserName,
            printSpeedIps: _editorSettings.PrintSpeedIps,
            darkness: _editorSettings.Darkness,
            printDirection: _editorSettings.PrintDirection,
            gridVisible: _editorSettings.GridVisible,
            zoomPercent: _editorSettings.ZoomPercent);

        // The created profile is saved before it is returned so the next load finds it; this save
        // is outside the try, so a failure here reaches the caller.
        await _labelPrintProfileStore.SaveAsync(created).ConfigureAwait(true);
        return created;
    }

    private ZebraLabelPrintProfile? GetProfile(LabelType labelType)
    {
        // Any label type other than Product maps to the box profile.
        return labelType == LabelType.Product ? _productPrintProfile : _boxPrintProfile;
    }

    private void SetProfile(LabelType labelType, ZebraLabelPrintProfile profile)
    {
        if (labelType == LabelType.Product)
        {
            _productPrintProfile = profile;
        }
        else
        {
            _boxPrintProfile = profile;
        }
    }

    private static string GetLabelTypeDisplay(LabelType labelType)
    {
        return labelType == LabelType.Product ? "ÜRÜN" : "KOLİ";
    }

    /// <summary>
    /// Mirrors ApplyPersistentEditorSettingsToControls for one label type's profile, without the
    /// start row or module policy; a missing profile leaves every control unchanged.
    /// </summary>
    private void ApplyProfileSettingsToControls(LabelType labelType)
    {
        var profile = GetProfile(labelType);
        if (profile is null)
        {
            return;
        }

        _loadingFormatSettings = true;
        try
        {
            _speedNumber.Value = ClampDecimal(profile.PrintSpeedIps, _speedNumber.Minimum, _speedNumber.Maximum);
            _darknessNumber.Value = ClampDecimal(profile.Darkness, _darknessNumber.Minimum, _darknessNumber.Maximum);
            _zoomNumber.Value = ClampDecimal(profile.ZoomPercent, _zoomNumber.Minimum, _zoomNumber.Maximum);
            _gridCheck.Checked = profile.GridVisible;

            var direction = string.IsNullOrWhiteSpace(profile.PrintDirection) ? "N" : profile.PrintDirection.Trim().ToUpperInvariant();
            if (_directionCombo.Items.Contains(direction))
            {
                _directionCombo.SelectedItem = direction;
            }

            _surface.ZoomPercent = (int)_zoomNumber.Value;
            _surface.ShowGrid = _gridCheck.Checked;
        }
        finally
        {
            _loadingFormatSettings = false;
        }
    }

    /// <summary>
    /// Builds a profile from the given template and the current speed, darkness, direction, grid
    /// and zoom controls; with no direction selected, "N" is used.
    /// </summary>
    private ZebraLabelPrintProfile CreateActiveLabelPrintProfileSnapshot(LabelTemplate template)
    {
        return ZebraLabelPrintProfile.FromTemplate(
            template,
            createdBy: _session.UserName,
            printSpeedIps: (int)_speedNumber.Value,
            darkness: (int)_darknessNumber.Value,
            printDirection: _directionCombo.SelectedItem?.ToString() ?? "N",
            gridVisible: _gridCheck.Checked,
            zoomPercent: (int)_zoomNumber.Value);
    }

    /// <summary>
    /// Example: margin 0 with X and Y offsets both 1.5 mm gives a clone with offsets 0 and margin
    /// 1.5 mm. X=2, Y=3, equal offsets of 25 mm, or any margin above 0 return the same instance
    /// unchanged.
    /// </summary>
    private static LabelTemplate MigrateLegacyMarginIfNeeded(LabelTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        // Kenar boşluğu yokken X ve Y'ye yazılmış eşit eski sabit ofset, çevre payına taşınır ve ofsetler sıfırlanır.
        if (template.PrintMarginMm <= decimal.Zero
            && template.GlobalOffsetXMm == template.GlobalOffsetYMm
            && template.GlobalOffsetXMm > decimal.Zero
            && template.GlobalOffsetXMm <= 20m)
        {
            return template.Clone(
                globalOffsetXMm: decimal.Zero,
                globalOffsetYMm: decimal.Zero,
                printMarginMm: template.GlobalOffsetXMm);
        }

        return template;
    }

    /// <summary>
    /// Throws on null and otherwise returns the same template instance, keeping its place in the
    /// migration chain.
    /// </summary>
    private static LabelTemplate MigratePrintOffsetModelIfNeeded(LabelTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        return template;
    }

    /// <summary>
    /// The prefix test ignores case and also checks the label type, e.g. a Product template
    /// "product_58x40" becomes "PRODUCT", while a Box template with a "PRODUCT_" prefix is left as
    /// is.
    /// </summary>
    private static LabelTemplate MigrateCanonicalTemplateNameIfNeeded(LabelTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        if (template.LabelType == LabelType.Product && template.TemplateName.StartsWith("PRODUCT_", StringComparison.OrdinalIgnoreCase))
        {
            return template.Clone(templateName: "PRODUCT", description: "Dinamik ürün şablonu; ölçü kullanıcı profilinden veya En/Boy alanından gelir.");
        }

        if (template.LabelType == LabelType.Box && template.TemplateName.StartsWith("BOX_", StringComparison.OrdinalIgnoreCase))
        {
            return template.Clone(templateName: "BOX", description: "Dinamik koli şablonu; ölçü kullanıcı profilinden veya En/Boy alanından gelir.");
        }

        return template;
    }

    /// <summary>
    /// Runs only while the stored version is below DalrozaDefaultTemplateVersion; afterwards the
    /// recorded version stops it from running again.
    /// </summary>
    private async Task EnsureDalrozaDefaultTemplatesAsync()
    {
        if (_editorSettings.AppliedDefaultTemplateVersion >= DalrozaDefaultTemplateVersion)
        {
            return;
        }

        Directory.CreateDirectory(_templatesRoot);
        // A default template is written only where the file is missing or fails to load, so a
        // valid template already on disk is kept.
        if (!await TemplateExistsAndLoadsAsync(_productTemplatePath).ConfigureAwait(true))
        {
            await _templateRepository.SaveAsync(_productTemplatePath, CreateDalrozaDefaultProductTemplate()).ConfigureAwait(true);
        }
        if (!await TemplateExistsAndLoadsAsync(_boxTemplatePath).ConfigureAwait(true))
        {
            await _templateRepository.SaveAsync(_boxTemplatePath, CreateDalrozaDefaultBoxTemplate()).ConfigureAwait(true);
        }

        // All stored settings are then reset to fixed defaults, with product as the last label
        // type, and saved directly rather than through a control snapshot.
        _editorSettings.PrintSpeedIps = 4;
        _editorSettings.Darkness = 18;
        _editorSettings.PrintDirection = "N";
        _editorSettings.GridVisible = true;
        _editorSettings.ZoomPercent = 220;
        _editorSettings.DataStartRowNumber = 1;
        _editorSettings.PrintMarginMm = 1.0m;
        _editorSettings.AutoFitCodeModuleToElementArea = false;
        _editorSettings.XOffsetMm = decimal.Zero;
        _editorSettings.YOffsetMm = decimal.Zero;
        _editorSettings.LastLabelType = LabelType.Product.ToString();
        _editorSettings.LastTemplateFileName = "PRODUCT.json";
        _editorSettings.AppliedDefaultTemplateVersion = DalrozaDefaultTemplateVersion;
        await _editorSettingsStore.SaveAsync(_editorSettings).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns false for a blank path or a missing file; any exception from loading also gives
    /// false, and the loaded template is discarded.
    /// </summary>
    private async Task<bool> TemplateExistsAndLoadsAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            await _templateRepository.LoadAsync(path).ConfigureAwait(true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
