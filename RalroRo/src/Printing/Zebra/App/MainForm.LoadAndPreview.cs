/*
 * Loads a customer data file into the main form, builds the print sequence grid from the import
 * result and previews labels on the editing surface, alongside helpers for special-character
 * elements, Excel source mode mapping and the element editor panel. InitializeAsync runs the
 * startup chain: settings, template defaults and migrations, profiles, a sample preview, then
 * active-job recovery. LoadFileAsync picks a file and source mode, and LoadDataFileAsync imports
 * it, derives a job id, reconciles stored print states with the user, fills the grid, saves an
 * active-job snapshot and previews the first printable row. Grid selection feeds
 * PreviewSelectedSequenceRow, which switches template and profile controls to the row's kind. The
 * flags _updatingKoliSettingsUi, _loadingElement and _loadingFormatSettings are raised around code
 * that writes into controls and lowered afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using RalroRo.Printing.Zebra.Labels;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Adds value as a new text element on the active template, at 2,2 mm in an 8 by 4 mm box; it
    /// returns without change for a null or empty value or when no template is active, and display
    /// is used only in the log line.
    /// </summary>
    private void AddStandaloneSpecialCharacterElement(string value, string display)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        var template = GetActiveTemplate();

        if (template is null)
        {
            return;
        }

        // ZIndex is one step of 10 above the highest existing element, so the new element stacks
        // on top: existing 5 and 20 give 30, and an empty template gives 0 + 10 = 10 through
        // DefaultIfEmpty.
        var element = new Templates.LabelElement
        {
            Id = "special_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
            Type = Templates.LabelElementType.Text,

            LiteralText = value,

            XMm = 2,
            YMm = 2,
            WidthMm = 8,
            HeightMm = 4,

            FontFamily = "Arial",
            FontSizePt = 9,
            Visible = true,
            ZIndex = template.Elements.Select(x => x.ZIndex).DefaultIfEmpty(0).Max() + 10
        };

        // The template returned by AddElement, not the original, is what gets applied to the
        // surface and used below.
        var updated = template.AddElement(element);
        ApplySurfaceTemplate(updated);

        // With a data row on the surface the updated template is shown against that row; otherwise
        // a sample row for the template's label type is shown. Selection comes after the template
        // swap in both branches so the id refers to the element just added.
        if (_surface.Row is not null)
        {
            _surface.SetTemplate(updated, _surface.Row);
            _surface.SelectElement(element.Id);
        }
        else
        {
            ShowSample(updated.LabelType);
            _surface.SelectElement(element.Id);
        }

        Log("Özel karakter sade eleman olarak eklendi: " + display);
    }

    private static IReadOnlyList<SpecialCharacterItem> GetSpecialCharacterItems()
    {
        return new[]
        {
            new SpecialCharacterItem(
                "GS / ASCII 29",
                "\u001D",
                "GS",
                "GS",
                "Görünmeyen grup ayırıcıdır. DataMatrix / GS1 verisinde gerçek karakter olarak korunur.",
                "<ASCII 29 / GS>"),

            new SpecialCharacterItem(
                "FNC1 yer tutucu",
                "_x001D_",
                "FNC1",
                "FNC1",
                "Excel içinde görünür yazılabilen FNC1 / GS yer tutucusudur. Yazdırma motoru bunu bozmaz.",
                "_x001D_"),

            new SpecialCharacterItem(
                "TAB",
                "\t",
                "TAB",
                "TAB",
                "Sekme karakteridir. Metne eklenirse gerçek TAB olarak saklanır.",
                "<TAB>"),

            new SpecialCharacterItem(
                "CR",
                "\r",
                "CR",
                "CR",
                "Carriage Return karakteridir. Satır kontrolü gereken ham verilerde korunur.",
                "<CR>"),

            new SpecialCharacterItem(
                "LF",
                "\n",
                "LF",
                "LF",
                "Line Feed karakteridir. Satır sonu gereken ham verilerde korunur.",
                "<LF>"),

            new SpecialCharacterItem(
                "NBSP",
                "\u00A0",
                "NBSP",
                "NBSP",
                "Normal boşluk gibi görünen ama farklı olan bölünmez boşluk karakteridir.",
                "<NBSP>"),

            new SpecialCharacterItem(
                "UDI",
                "UDI",
                "UDI",
                "UDI",
                "Etikete UDI yazısı/sembolü olarak eklenir. Gerekiyorsa metin içine de alınabilir.",
                "UDI"),

            new SpecialCharacterItem(
                "LOT",
                "LOT",
                "LOT",
                "LOT",
                "LOT alanı için görünen sembol kartıdır.",
                "LOT"),

            new SpecialCharacterItem(
                "MFG / PRD",
                "MFG",
                "MFG",
                "MFG",
                "Üretim tarihi / PRD alanı için sembol kartıdır.",
                "MFG"),

            new SpecialCharacterItem(
                "EXP / SKT",
                "EXP",
                "EXP",
                "EXP",
                "Son kullanma tarihi / SKT alanı için sembol kartıdır.",
                "EXP"),

            new SpecialCharacterItem(
                "Kum Saati",
                "⌛",
                "⌛",
                "⌛",
                "SKT / bekleme / zaman sembolü için görünen karttır.",
                "⌛")
        };
    }

    /// <summary>
    /// Inverse of IndexToExcelSourceMode: SeparateSheets and any unlisted mode map to 0, so all
    /// four modes round-trip through index and back.
    /// </summary>
    private static int ExcelSourceModeToIndex(RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode mode)
    {
        return mode switch
        {
            RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.SeparateFiles => 1,
            RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.ProductOnly => 2,
            RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.BoxOnly => 3,
            _ => 0
        };
    }

    /// <summary>
    /// Any index outside 1 to 3, including -1 from an empty selection, falls back to
    /// SeparateSheets, matching the 0 default of the reverse mapping.
    /// </summary>
    private static RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode IndexToExcelSourceMode(int index)
    {
        return index switch
        {
            1 => RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.SeparateFiles,
            2 => RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.ProductOnly,
            3 => RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.BoxOnly,
            _ => RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.SeparateSheets
        };
    }

    /// <summary>
    /// Modes other than the three named get the same-file text, the same fallback the index
    /// mappings use.
    /// </summary>
    private static string GetExcelSourceModeDisplay(RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode mode)
    {
        return mode switch
        {
            RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.SeparateFiles => "Ürün ve Koli ayrı dosyalarda",
            RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.ProductOnly => "Sadece Ürün",
            RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.BoxOnly => "Sadece Koli",
            _ => "Ürün ve Koli aynı dosyada"
        };
    }

    /// <summary>
    /// ConfigureAwait(true) keeps every continuation on the UI thread, which the control writes
    /// between awaits need. A failure at any step logs its message and skips all later steps,
    /// recovery included, leaving the form open.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            _editorSettings = await _editorSettingsStore.LoadAsync().ConfigureAwait(true);
            // Both template paths are set before the default-template step and the two loads that
            // read them.
            _productTemplatePath = Path.Combine(_templatesRoot, "PRODUCT.json");
            _boxTemplatePath = Path.Combine(_templatesRoot, "BOX.json");
            await EnsureDalrozaDefaultTemplatesAsync().ConfigureAwait(true);
            ApplyPersistentEditorSettingsToControls();
            // Migrations run innermost first: legacy margin, then print offset model, then
            // canonical name, each on the output of the previous one.
            _productTemplate = MigrateCanonicalTemplateNameIfNeeded(MigratePrintOffsetModelIfNeeded(MigrateLegacyMarginIfNeeded(await _templateRepository.LoadAsync(_productTemplatePath).ConfigureAwait(true))));
            _boxTemplate = MigrateCanonicalTemplateNameIfNeeded(MigratePrintOffsetModelIfNeeded(MigrateLegacyMarginIfNeeded(await _templateRepository.LoadAsync(_boxTemplatePath).ConfigureAwait(true))));
            await LoadSavedLabelPrintProfilesAsync().ConfigureAwait(true);
            await LoadSpecialProfilesAsync().ConfigureAwait(true);
            // Product profile and product format settings are loaded before the product sample so
            // controls and surface agree at startup.
            ApplyProfileSettingsToControls(LabelType.Product);
            LoadFormatSettingsFromTemplate(_productTemplate);
            _surface.ZoomPercent = (int)_zoomNumber.Value;
            _surface.ShowGrid = _gridCheck.Checked;
            ShowSample(LabelType.Product);
            Log("Program hazır. Dosya yükleyin; ÜRÜN/BOX otomatik ayrılacak.");
            Log("Kalıcı veri kökü: " + _dataPaths.Root);
            await LoadKoliPrintOrderPreferenceAsync().ConfigureAwait(true);
            await LoadHardwareDefaultsIntoLegacyEndpointAsync().ConfigureAwait(true);
            await RefreshPrinterStatusPanelAsync().ConfigureAwait(true);
            await AppendStartupAsync(RalroRo.Printing.Zebra.Startup.StartupBootStage.MainFormLoaded, "Ana ekran initialize edildi; aktif iş recovery kontrolüne geçiliyor.").ConfigureAwait(true);
            // Recovery runs last, after templates, profiles, print order preference and hardware
            // defaults are in place.
            await TryRecoverActiveJobAsync(false).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            Log("Başlatma hatası: " + exception.Message);
        }
    }

    /// <summary>
    /// Cancelling the file dialog or the source mode prompt returns without loading; a chosen file
    /// is loaded with remember true so it goes into the recent files list.
    /// </summary>
    private async Task LoadFileAsync()
    {
        using var dialog = new OpenFileDialog();
        dialog.Title = "Müşteri veri dosyasını seç";
        dialog.Filter = "Veri/Arşiv|*.csv;*.txt;*.xlsx;*.xlsm;*.zip;*.rar|Tüm dosyalar|*.*";

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (!AskExcelSourceModeForLoad(dialog.FileName))
        {
            return;
        }

        await LoadDataFileAsync(dialog.FileName, true).ConfigureAwait(true);
    }

    /// <summary>
    /// Each file is fingerprinted as its full path plus length and last write ticks, or the word
    /// missing. An unchanged file therefore gives the same id on each load, so stored print states
    /// reattach, while any change of size or write time gives a new id. With a box path the two
    /// fingerprints are joined with a bar; a blank box path counts as none.
    /// </summary>
    private static string ComputeLoadedFilesJobId(string productFilePath, string? boxFilePath)
    {
        static string Fingerprint(string path)
        {
            var full = Path.GetFullPath(path);
            var info = new FileInfo(full);
            var stamp = info.Exists ? $"{info.Length}|{info.LastWriteTimeUtc.Ticks}" : "missing";
            return full + "|" + stamp;
        }

        var combined = string.IsNullOrWhiteSpace(boxFilePath)
            ? Fingerprint(productFilePath)
            : Fingerprint(productFilePath) + "|" + Fingerprint(boxFilePath!);
        return RalroRo.Printing.Zebra.Printing.PrintHashHelper.Sha256Short(combined);
    }

    /// <summary>
    /// A non-null recoverySnapshot reopens a saved job: its counts, print order and job id win over
    /// the UI, and the existing-state prompt is skipped.
    /// </summary>
    private async Task LoadDataFileAsync(string filePath, bool remember, RalroRo.Printing.Zebra.Printing.ActivePrintJobSnapshot? recoverySnapshot = null)
    {
        try
        {
            // A missing file throws into the catch below, which logs it and shows an error box;
            // the finally resets the cursor either way.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Seçilen veri dosyası bulunamadı.", filePath);
            }

            Cursor = Cursors.WaitCursor;

            // The snapshot's print order mode takes priority; without a snapshot the current mode
            // is reapplied.
            var desiredPrintOrderMode = recoverySnapshot?.KoliPrintOrderMode ?? _koliPrintOrderMode;
            _koliPrintOrderMode = desiredPrintOrderMode;
            _updatingKoliSettingsUi = true;

            try
            {
                if (recoverySnapshot is not null)
                {
                    // Snapshot values are clamped into the numeric controls' ranges before
                    // assignment, since a NumericUpDown throws on values outside Minimum..Maximum.
                    // The content count is applied only when positive, and the copy count is
                    // raised to at least 1.
                    if (recoverySnapshot.KoliIcerigi > 0)
                    {
                        _koliIcerigiNumber.Value = ClampDecimal(recoverySnapshot.KoliIcerigi, _koliIcerigiNumber.Minimum, _koliIcerigiNumber.Maximum);
                    }

                    _koliKopyaNumber.Value = ClampDecimal(Math.Max(1, recoverySnapshot.KoliKopyaAdedi), _koliKopyaNumber.Minimum, _koliKopyaNumber.Maximum);
                }

                SetKoliPrintOrderUi(desiredPrintOrderMode);
            }
            finally
            {
                _updatingKoliSettingsUi = false;
            }

            // The active special profile overrides source mode and box file path; a blank profile
            // box path falls back to the current box data file.
            var specialSourceMode = _activeSpecialProfile?.SourceMode ?? _currentSourceMode;
            var specialBoxFilePath = string.IsNullOrWhiteSpace(_activeSpecialProfile?.BoxSourcePath)
                ? _currentBoxDataFilePath
                : _activeSpecialProfile!.BoxSourcePath;

            var specialColumnMap = BuildColumnMapForActiveSpecialProfile(specialSourceMode);

            // The options read the numeric controls after the recovery writes above, so a
            // recovered job imports with its saved counts. The load cannot be cancelled.
            var result = await _importWizard.LoadAsync(
                filePath,
                new RalroRo.Printing.Zebra.Import.ImportWizardOptions(
                    (int)_koliIcerigiNumber.Value,
                    desiredPrintOrderMode,
                    (int)_koliKopyaNumber.Value,
                    null,
                    specialColumnMap,
                    specialSourceMode,
                    specialBoxFilePath),
                CancellationToken.None).ConfigureAwait(true);
            // A recovered job keeps the paths and name of the file first loaded, not its cached copy's.
            if (recoverySnapshot is not null)
                result = result with { OriginalFilePath = recoverySnapshot.OriginalFilePath, DataFilePath = recoverySnapshot.DataFilePath };
            // The shown job, kept so a cancelled prompt can put it back.
            var previousJob = (ImportResult: _importResult, JobId: _currentJobId, PrintStates: _printStates.ToList());
            _importResult = result;
            // A snapshot's job id is reused when present; otherwise the id is derived from the
            // loaded file and the resolved box path.
            _currentJobId = string.IsNullOrWhiteSpace(recoverySnapshot?.JobId)
                ? ComputeLoadedFilesJobId(filePath, specialBoxFilePath)
                : recoverySnapshot!.JobId;
            // The imported data file is cached when it exists, else the selected file. A new load
            // copies it into the job folder when a job store exists; recovery reuses the
            // snapshot's cached path unless it is blank.
            var sourceFileForCache = File.Exists(result.DataFilePath) ? result.DataFilePath : filePath;
            var cachedDataFilePath = recoverySnapshot is null
                ? (_activeJobStore is null
                    ? sourceFileForCache
                    : await _activeJobStore.CopySourceToJobFolderAsync(_currentJobId, sourceFileForCache).ConfigureAwait(true))
                : (string.IsNullOrWhiteSpace(recoverySnapshot.CachedDataFilePath) ? sourceFileForCache : recoverySnapshot.CachedDataFilePath);

            // Stored states for the job id are loaded before the prompt, because the prompt
            // decides from _printStates.
            await LoadPrintStatesAsync(_currentJobId).ConfigureAwait(true);

            if (recoverySnapshot is null)
            {
                var loadDecision = await AskExistingPrintStateLoadDecisionAsync().ConfigureAwait(true);
                if (loadDecision == ExistingPrintStateLoadDecision.Cancel)
                {
                    Log("Dosya yükleme iptal edildi: mevcut yazdırma durumuna kullanıcı karar vermedi.");
                    // Cancel returns before the grid, snapshot and recent-files list are touched,
                    // and puts back the import result, job id and print states of the shown job.
                    (_importResult, _currentJobId) = (previousJob.ImportResult, previousJob.JobId);
                    _printStates.Clear();
                    foreach (var pair in previousJob.PrintStates)
                    {
                        _printStates[pair.Key] = pair.Value;
                    }
                    return;
                }

                if (loadDecision == ExistingPrintStateLoadDecision.ResetToReady)
                {
                    // All items are reset, not only non-Ready ones, and the reset states are saved
                    // at once.
                    ResetLoadedStatesToReadyInMemory(result.SequencePlan.Items, resetOnlyPrintedOrNonReady: false);
                    await SavePrintStatesAsync().ConfigureAwait(true);
                    Log("Mevcut dosya yazdırma durumu kullanıcı isteğiyle sıfırlandı. Aynı dosya artık sıfırdan Hazır gelir.");
                }
            }

            // The grid is filled only after the reset decision so each row shows the final status.
            FillSequenceGrid(result.SequencePlan);

            if (recoverySnapshot is not null)
            {
                // Runs only for recovery, after the grid has been built from the stored states.
                await MarkInFlightStatesSuspectOnRecoveryAsync(recoverySnapshot).ConfigureAwait(true);
            }

            await SaveActiveJobSnapshotAsync(result, cachedDataFilePath, recoverySnapshot is null ? "Dosya yüklendi; aktif iş snapshot kaydedildi." : "Aktif iş güvenli recovery ile açıldı.").ConfigureAwait(true);
            _summaryLabel.Text = $"Dosya: {Path.GetFileName(result.DataFilePath)} | Ürün: {result.ProductCount:N0} | BOX: {result.BoxCount:N0} | Baskı: {result.TotalPrintCount:N0} | Koli İçi: {result.SequencePlan.KoliIcerigi} | Kopya: {result.SequencePlan.KoliKopyaAdedi} | Koli Sırası: {GetKoliPrintOrderModeDisplayText(result.SequencePlan.KoliPrintOrderMode)} | Yazıcı: {BuildRoutingSummaryText(_hardwareDocumentCache)}";

            // Only the first 12 import messages are logged.
            foreach (var message in result.Messages.Take(12))
            {
                Log(message);
            }

            // Only when remember is true is the path added to recent files.
            if (remember)
            {
                _recentFiles.Add(filePath);
            }

            // Previewing comes last, once the grid, snapshot and summary are in place.
            PreviewFirstRow();
        }
        catch (Exception exception)
        {
            Log("Dosya yükleme hatası: " + exception.Message);
            MessageBox.Show(this, exception.Message, "Dosya yükleme hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Task.Yield lets the caller's await complete before the message box is shown; on the UI
    /// context the rest resumes on the UI thread.
    /// </summary>
    private async Task<ExistingPrintStateLoadDecision> AskExistingPrintStateLoadDecisionAsync()
    {
        await Task.Yield();

        // No prompt when there are no stored states or every state is Ready: the load simply
        // continues.
        if (_printStates.Count == 0 || !_printStates.Values.Any(x => x.Status != RalroRo.Printing.Zebra.Printing.PrintLabelStatus.Ready))
        {
            return ExistingPrintStateLoadDecision.ContinueExisting;
        }

        var result = MessageBox.Show(
            this,
            "Bu dosya için daha önce kaydedilmiş yazdırma durumu bulundu." + Environment.NewLine + Environment.NewLine +
            "EVET: Önceki durumla devam et." + Environment.NewLine +
            "HAYIR: Tüm yazdırıldı bilgilerini kaldır, sıfırdan başlat." + Environment.NewLine +
            "İPTAL: Dosya yüklemeyi iptal et.",
            "Mevcut Yazdırma Durumu Bulundu",
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);

        // Yes continues with stored states, No resets them, and Cancel or closing the box cancels
        // the load.
        return result switch
        {
            DialogResult.Yes => ExistingPrintStateLoadDecision.ContinueExisting,
            DialogResult.No => ExistingPrintStateLoadDecision.ResetToReady,
            _ => ExistingPrintStateLoadDecision.Cancel
        };
    }

    /// <summary>
    /// Each item's state is replaced by a fresh record built from the item with a new timestamp and
    /// reason. With resetOnlyPrintedOrNonReady true, items already Ready keep their record.
    /// </summary>
    private void ResetLoadedStatesToReadyInMemory(IEnumerable<RalroRo.Printing.Zebra.Printing.PrintSequenceItem> items, bool resetOnlyPrintedOrNonReady)
    {
        foreach (var item in items)
        {
            var key = BuildLabelKey(item);
            // The existing state is fetched or created only to read its status for the skip check.
            var state = GetOrCreateState(item, key);

            if (resetOnlyPrintedOrNonReady && state.Status == RalroRo.Printing.Zebra.Printing.PrintLabelStatus.Ready)
            {
                continue;
            }

            var reset = RalroRo.Printing.Zebra.Printing.PrintStateRecord.FromItem(_currentJobId, key, item) with
            {
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                LastReason = "FAZ208: Gönderilmedi yapıldı / iş durumu sıfırlandı"
            };

            _printStates[key] = reset;
        }
    }

    /// <summary>
    /// The print button is enabled only with a non-blank job id and at least one product row; a
    /// null import result makes the comparison false.
    /// </summary>
    private void FillSequenceGrid(RalroRo.Printing.Zebra.Printing.PrintSequencePlan plan)
    {
        if (_sequencePrintButton is not null)
        {
            _sequencePrintButton.Enabled = !string.IsNullOrWhiteSpace(_currentJobId) && _importResult?.ImportedRows.ProductRows.Count > 0;
        }
        // Both the row list and the printed-order tracking set are cleared so a new plan starts
        // without entries from the last one.
        _sequenceRows.Clear();
        _operatorPrintedTopOrders.Clear();

        // At most the first 5000 plan items become grid rows; the log line below reports shown
        // against total count.
        foreach (var item in plan.Items.Take(5000))
        {
            // Product and box rows show a short code from their raw data; any other row type shows
            // an empty code.
            var code = item.Row switch
            {
                RalroRo.Printing.Zebra.Models.ProductLabelRow product => ShortCode(product.ProductRawData),
                RalroRo.Printing.Zebra.Models.BoxLabelRow box => ShortCode(box.BoxRawData),
                _ => string.Empty
            };

            var labelKey = BuildLabelKey(item);
            var rawHash = RalroRo.Printing.Zebra.Printing.PrintHashHelper.Sha256Short(RalroRo.Printing.Zebra.Printing.PrintHashHelper.GetRawCode(item.Row));
            var state = GetOrCreateState(item, labelKey);

            var gridRow = new ProductionSequenceGridRow
            {
                Sira = item.PrintOrder,
                Tip = item.Kind == RalroRo.Printing.Zebra.Printing.PrintSequenceItemKind.Product ? "Ürün" : "BOX",
                Etiket = item.DisplayName,
                Aralik = item.RangeText,
                KaynakNo = item.Row.No,
                Kod = code,
                Yazici = GetRouteDisplayForItem(item.Kind),
                LabelKey = labelKey,
                RawHash = rawHash
            };
            gridRow.ApplyStatus(state.Status, state.ReprintCount, state.LastError);

            // Rows already marked printed by the operator register their order so the reorder
            // below can place them.
            if (IsOperatorPrintedTopStatus(gridRow.Status))
            {
                RegisterOperatorPrintedTopOrder(gridRow.Sira);
            }

            _sequenceRows.Add(gridRow);
        }

        // Reordering runs once after all rows are added, with no row to keep selected.
        ReorderSequenceRowsForOperatorTracking(null, keepSelection: false);
        Log($"Sıra tablosu hazır. Gösterilen: {_sequenceRows.Count:N0}, Toplam: {plan.TotalCount:N0}");
        UpdateRemainingUnprintedStatus();
    }

    /// <summary>
    /// An empty grid only refreshes the remaining-count status. Otherwise the next printable item
    /// from order 1 is targeted, falling back to order 1 when none is found.
    /// </summary>
    private void PreviewFirstRow()
    {
        if (_sequenceGrid.Rows.Count == 0)
        {
            UpdateRemainingUnprintedStatus();
            return;
        }

        var targetOrder = ResolveNextPrintableItemFrom(1, true)?.PrintOrder ?? 1;
        // When no row with the target order can be selected, the first grid row is selected and
        // previewed directly.
        if (!SelectSequenceRowByOrder(targetOrder, SequenceScrollMode.RowTop))
        {
            _sequenceGrid.Rows[0].Selected = true;
            _sequenceGrid.CurrentCell = _sequenceGrid.Rows[0].Cells[0];
            PreviewSelectedSequenceRow();
        }
        UpdateRemainingUnprintedStatus();
    }

    /// <summary>
    /// The current grid row's index is used as an index into the plan's items; no current row, no
    /// import result or an index past the end of the items returns without change.
    /// </summary>
    private void PreviewSelectedSequenceRow()
    {
        if (_importResult is null || _sequenceGrid.CurrentRow?.Index is null || _sequenceGrid.CurrentRow.Index < 0)
        {
            return;
        }

        var index = _sequenceGrid.CurrentRow.Index;

        if (index >= _importResult.SequencePlan.Items.Count)
        {
            return;
        }

        _currentSequenceItem = _importResult.SequencePlan.Items[index];

        var template = _currentSequenceItem.Kind == RalroRo.Printing.Zebra.Printing.PrintSequenceItemKind.Product ? _productTemplate : _boxTemplate;

        if (template is null)
        {
            return;
        }

        _activeLabelType = template.LabelType;
        ApplyProfileSettingsToControls(_activeLabelType);
        LoadFormatSettingsFromTemplate(template);
        ApplyFormatSettingsToActiveTemplate(false, false);
        // The template is read again from its field because applying format settings may replace
        // the stored template; the surface then gets the current one.
        template = _activeLabelType == LabelType.Product ? _productTemplate : _boxTemplate;
        if (template is null)
        {
            return;
        }
        SetPreviewButtonState(_activeLabelType);
        _surface.SetTemplate(template, _currentSequenceItem.Row);
        _summaryLabel.Text = $"Önizleme: {_currentSequenceItem.DisplayName} | Kaynak No: {_currentSequenceItem.Row.No} | Aralık: {_currentSequenceItem.RangeText} | Yazıcı: {GetRouteDisplayForItem(_currentSequenceItem.Kind)}";
    }

    /// <summary>
    /// Shows a fixed sample row for the chosen type; a type whose template is not loaded only
    /// updates the active type and buttons. The product sample's linked box data is the same string
    /// as the box sample's raw data.
    /// </summary>
    private void ShowSample(LabelType labelType)
    {
        _activeLabelType = labelType;
        SetPreviewButtonState(labelType);

        if (labelType == LabelType.Product && _productTemplate is not null)
        {
            ApplyProfileSettingsToControls(LabelType.Product);
            LoadFormatSettingsFromTemplate(_productTemplate);
            ApplyFormatSettingsToActiveTemplate(false, false);
            _surface.SetTemplate(_productTemplate, new RalroRo.Printing.Zebra.Models.ProductLabelRow("9", "01046602569019622152pc>HABCDEF1_x001D_93lMeR", "MAR090", "20.05.2026", "19.05.2028")
            {
                LinkedBoxRawData = "00346602569098154770"
            }.NormalizeRawData());
            return;
        }

        if (labelType == LabelType.Box && _boxTemplate is not null)
        {
            ApplyProfileSettingsToControls(LabelType.Box);
            LoadFormatSettingsFromTemplate(_boxTemplate);
            ApplyFormatSettingsToActiveTemplate(false, false);
            _surface.SetTemplate(_boxTemplate, new RalroRo.Printing.Zebra.Models.BoxLabelRow("8", "00346602569098154770", 0, "").NormalizeRawData());
        }
    }

    /// <summary>
    /// Showing sets a height of 318 and hiding sets 0, with layout suspended during both changes
    /// and resumed in the finally. The parent is then laid out and repainted so neighbouring
    /// controls move at once.
    /// </summary>
    private void TogglePositionPanel()
    {
        var showing = !_positionPanel.Visible;

        _positionPanel.SuspendLayout();
        try
        {
            _positionPanel.Height = showing ? 318 : 0;
            _positionPanel.Visible = showing;
        }
        finally
        {
            _positionPanel.ResumeLayout(performLayout: true);
        }

        _positionPanel.Parent?.PerformLayout();
        _positionPanel.Parent?.Invalidate();

        Log(showing ? "Editör kartı açıldı; format ve eleman konumu birlikte gösteriliyor." : "Editör kartı kapandı.");
    }

    /// <summary>
    /// _loadingElement is raised for the whole method and cleared in the finally, including the
    /// early return for a null element, which only clears the id text. Element values are clamped
    /// into each control's range because a NumericUpDown throws on out-of-range values.
    /// </summary>
    private void LoadSelectedElement(Templates.LabelElement? element)
    {
        _loadingElement = true;
        try
        {
            if (element is null)
            {
                _selectedElementText.Text = string.Empty;
                return;
            }

            _selectedElementText.Text = element.Id;
            _xNumber.Value = ClampDecimal(element.XMm, _xNumber.Minimum, _xNumber.Maximum);
            _yNumber.Value = ClampDecimal(element.YMm, _yNumber.Minimum, _yNumber.Maximum);
            _wNumber.Value = ClampDecimal(element.WidthMm, _wNumber.Minimum, _wNumber.Maximum);
            _hNumber.Value = ClampDecimal(element.HeightMm, _hNumber.Minimum, _hNumber.Maximum);
            _fontNumber.Value = ClampDecimal(element.FontSizePt, _fontNumber.Minimum, _fontNumber.Maximum);
            _boldCheck.Checked = element.Bold;

            // Seçili elemanın DataMatrix/Barkod Mod(px) değeri
            // Genel Format kartındaki Mod alanına taşınır.
            var previousLoadingFormatSettings = _loadingFormatSettings;
            // The previous value is restored instead of set to false, so a caller that already had
            // the flag raised keeps it raised.
            _loadingFormatSettings = true;
            try
            {
                // Only DataMatrix and Code 128 elements write the module field; other types leave
                // its current value.
                if (element.Type == Templates.LabelElementType.DataMatrix)
                {
                    _moduleNumber.Value = ClampDecimal(element.DataMatrixModuleSizeDot, _moduleNumber.Minimum, _moduleNumber.Maximum);
                }
                else if (element.Type == Templates.LabelElementType.Barcode128)
                {
                    _moduleNumber.Value = ClampDecimal(element.BarcodeModuleWidthDot, _moduleNumber.Minimum, _moduleNumber.Maximum);
                }
            }
            finally
            {
                _loadingFormatSettings = previousLoadingFormatSettings;
            }
        }
        finally
        {
            _loadingElement = false;
        }
    }
    /// <summary>
    /// The guard keeps the handlers from being attached twice, which would run
    /// ApplySelectedElementPanel once per attachment on each change.
    /// </summary>
    private void WireElementPanelLiveUpdateEvents()
    {
        if (_elementPanelEventsWired)
        {
            return;
        }

        _elementPanelEventsWired = true;

        // Konum/Boyut, font ve kalın alanları değer değiştikçe canlı uygulanır.
        _xNumber.ValueChanged += (_, _) => ApplySelectedElementPanel(false);
        _yNumber.ValueChanged += (_, _) => ApplySelectedElementPanel(false);
        _wNumber.ValueChanged += (_, _) => ApplySelectedElementPanel(false);
        _hNumber.ValueChanged += (_, _) => ApplySelectedElementPanel(false);
        _fontNumber.ValueChanged += (_, _) => ApplySelectedElementPanel(false);
        _boldCheck.CheckedChanged += (_, _) => ApplySelectedElementPanel(false);
    }
}
