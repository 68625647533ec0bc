using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    private LabelTemplate? GetActiveTemplate() =>
        _activeLabelType == LabelType.Product ? _productTemplate : _boxTemplate;

    /// <summary>
    /// Reads the saved koli order, box content and copy count (config/koli-print-order.json) into
    /// the controls without triggering their change handlers.
    /// </summary>
    private async Task LoadKoliPrintOrderPreferenceAsync()
    {
        KoliPrintOrderSettingsDocument settings;
        try
        {
            settings = await _koliPrintOrderSettingsStore.LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log("Koli baskı ayarı okunamadı, varsayılan kullanılıyor: " + ex.Message);
            settings = KoliPrintOrderSettingsDocument.CreateDefault();
        }

        _updatingKoliSettingsUi = true;
        try
        {
            _koliPrintOrderMode = settings.KoliPrintOrderMode;
            _koliIcerigiNumber.Value = ClampDecimal(settings.KoliIcerigi, _koliIcerigiNumber.Minimum, _koliIcerigiNumber.Maximum);
            _koliKopyaNumber.Value = ClampDecimal(settings.KoliKopyaAdedi, _koliKopyaNumber.Minimum, _koliKopyaNumber.Maximum);
            SetKoliPrintOrderUi(_koliPrintOrderMode);
        }
        finally
        {
            _updatingKoliSettingsUi = false;
        }
    }

    private async Task SaveKoliPrintSettingsAsync()
    {
        await _koliPrintOrderSettingsStore.SaveAsync(
            _koliPrintOrderMode,
            (int)_koliIcerigiNumber.Value,
            (int)_koliKopyaNumber.Value,
            _session.UserName).ConfigureAwait(true);
    }

    /// <summary>
    /// Shows the mode on the two check boxes and the two print-menu items; the flag keeps their
    /// change handlers from treating this as a user choice.
    /// </summary>
    private void SetKoliPrintOrderUi(KoliPrintOrderMode mode)
    {
        _updatingKoliPrintOrderUi = true;
        try
        {
            var boxFirst = mode != KoliPrintOrderMode.BoxAfterProducts;
            _koliFirstCheck.Checked = boxFirst;
            _koliAfterCheck.Checked = !boxFirst;
            if (_koliFirstMenuItem is not null) _koliFirstMenuItem.Checked = boxFirst;
            if (_koliAfterMenuItem is not null) _koliAfterMenuItem.Checked = !boxFirst;
        }
        finally
        {
            _updatingKoliPrintOrderUi = false;
        }
    }

    private async Task SetKoliPrintOrderModeFromUserAsync(KoliPrintOrderMode mode)
    {
        if (mode == _koliPrintOrderMode)
        {
            SetKoliPrintOrderUi(mode);
            return;
        }

        if (!CanRebuildLoadedSequence("Koli baskı sırası"))
        {
            SetKoliPrintOrderUi(_koliPrintOrderMode);
            return;
        }

        _koliPrintOrderMode = mode;
        SetKoliPrintOrderUi(mode);
        await ApplyKoliSettingsAsync("Koli sırası: " + GetKoliPrintOrderModeDisplayText(mode)).ConfigureAwait(true);
    }

    /// <summary>Koli İçi or Kopya changed by the user.</summary>
    private async Task OnKoliSizingChangedAsync(string fieldName)
    {
        if (_updatingKoliSettingsUi)
        {
            return;
        }

        if (!CanRebuildLoadedSequence(fieldName))
        {
            // The loaded job keeps its own grouping; the controls go back to it.
            if (_importResult is not null)
            {
                _updatingKoliSettingsUi = true;
                try
                {
                    _koliIcerigiNumber.Value = ClampDecimal(_importResult.SequencePlan.KoliIcerigi, _koliIcerigiNumber.Minimum, _koliIcerigiNumber.Maximum);
                    _koliKopyaNumber.Value = ClampDecimal(_importResult.SequencePlan.KoliKopyaAdedi, _koliKopyaNumber.Minimum, _koliKopyaNumber.Maximum);
                }
                finally
                {
                    _updatingKoliSettingsUi = false;
                }
            }

            return;
        }

        await ApplyKoliSettingsAsync($"{fieldName}: Koli İçi={(int)_koliIcerigiNumber.Value}, Kopya={(int)_koliKopyaNumber.Value}").ConfigureAwait(true);
    }

    /// <summary>
    /// A loaded job may be regrouped only while none of its labels has left the Ready state: once a
    /// label was sent, a new grouping would change which box label belongs to which products.
    /// </summary>
    private bool CanRebuildLoadedSequence(string what)
    {
        var started = _printFlowRunning
            || _importResult?.SequencePlan.Items.Any(x => GetOrCreateState(x, BuildLabelKey(x)).Status != PrintLabelStatus.Ready) == true;
        if (!started)
        {
            return true;
        }

        Log($"{what} değiştirilmedi: yüklü işte yazdırılmış/işaretli etiket var veya yazdırma sürüyor.");
        MessageBox.Show(this,
            $"{what} yüklü işte değiştirilemez: yazdırılmış / işaretli etiket var veya yazdırma sürüyor." + Environment.NewLine +
            "Önce 'Tüm İşi Sıfırla' yapın ya da dosyayı yeniden yükleyin.",
            "Koli Ayarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Saves the koli settings and, with a job loaded, rebuilds its print sequence from the rows
    /// already read, so the grid, summary and active-job snapshot follow the new grouping.
    /// </summary>
    private async Task ApplyKoliSettingsAsync(string change)
    {
        try
        {
            await SaveKoliPrintSettingsAsync().ConfigureAwait(true);
            if (_importResult is not null)
            {
                var plan = new PrintSequenceBuilder().Build(
                    _importResult.ImportedRows,
                    new PrintSequenceBuildOptions((int)_koliIcerigiNumber.Value, _koliPrintOrderMode, true, (int)_koliKopyaNumber.Value));
                _importResult = _importResult with { SequencePlan = plan };
                _lastNormalPrintCursorOrder = 0;
                FillSequenceGrid(plan);
                await SaveActiveJobSnapshotAsync("Koli ayarı değişti: " + change).ConfigureAwait(true);
                PreviewFirstRow();
                _summaryLabel.Text = $"Dosya: {Path.GetFileName(_importResult.DataFilePath)} | Baskı: {plan.TotalCount:N0} | Koli İçi: {plan.KoliIcerigi} | Kopya: {plan.KoliKopyaAdedi} | Koli Sırası: {GetKoliPrintOrderModeDisplayText(plan.KoliPrintOrderMode)} | Yazıcı: {BuildRoutingSummaryText(_hardwareDocumentCache)}";
            }

            Log("Koli ayarı kaydedildi. " + change);
        }
        catch (Exception ex)
        {
            Log("Koli ayarı uygulanamadı: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Koli Ayarı", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
