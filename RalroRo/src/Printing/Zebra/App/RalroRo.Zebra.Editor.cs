/*
 * Lets the user edit label templates from the main form and pushes those edits into the product
 * and box templates. Numeric edits to the selected element are cloned back onto the design
 * surface. Template files are loaded into the slot that matches their own label type. The grid
 * gets a context menu and the recent-files menu is rebuilt. Three flags are shared across these
 * methods: `_loadingFormatSettings`, `_applyingFormatSettings` and `_modulePolicySyncing`. They
 * make control-change handlers return early while code is setting those controls itself. User
 * edits then flow through `ApplyFormatSettingsToActiveTemplate`, which clones the active template,
 * rebuilds each element, validates the result and redraws the surface.
 */
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalroRo.Ai.Desktop;
using RalroRo.Licensing.Core;
using RalroRo.MerkeziLisans;
using RalroRo.Mes.Contracts;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Repositories;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.App
{
    public sealed partial class MainForm : Form
    {
        private void ApplySelectedElementPanel(bool writeLog = true)
        {
            // Returns early while the panel is being filled from an element (`_loadingElement`),
            // so filling the controls does not write back into that element. It also returns when
            // nothing is selected or no template is bound.
            if (_loadingElement || _surface.SelectedElement is null || _surface.Template is null) { return; }
            // Width and height are floored at 0.1 mm; X and Y are passed through unclamped.
            var width = Math.Max(0.1m, _wNumber.Value);
            var height = Math.Max(0.1m, _hNumber.Value);
            var x = _xNumber.Value;
            var y = _yNumber.Value;
            var el = _surface.SelectedElement;
            // Only text elements rescale their font to the new box. Other types keep the font
            // value typed in the panel.
            var fontSize = el.Type == LabelElementType.Text ? ScaleTextFontForNumericResize(el, width, height, _fontNumber.Value) : _fontNumber.Value;
            // The bold checkbox value is applied to every element type, not just text. All
            // positions and sizes are rounded through `RoundMm` before cloning.
            var updated = el.Clone(xMm: RoundMm(x), yMm: RoundMm(y), widthMm: RoundMm(width), heightMm: RoundMm(height), fontSizePt: fontSize, bold: _boldCheck.Checked);
            _surface.ReplaceSelectedElement(updated);
            if (writeLog) { Log($"Konum güncellendi: {updated.Id} X={updated.XMm} Y={updated.YMm} G={updated.WidthMm} Yük={updated.HeightMm}"); }
        }

        /// <summary>
        /// Chooses the height ratio unless height changed by less than 1%, then falls back to the
        /// width ratio. Example: old height 10, new 15 gives 1.5, so 12 pt becomes 18 pt. Old sizes
        /// are floored at 0.5 mm so a zero-size element cannot cause division by zero. The result
        /// is clamped to 3–120 pt, so 12 pt scaled by 0.1 becomes 3, then rounded to 2 decimals
        /// away from zero.
        /// </summary>
        private static decimal ScaleTextFontForNumericResize(LabelElement element, decimal newWidthMm, decimal newHeightMm, decimal currentFontSizePt)
        {
            var oldWidth = Math.Max(0.5m, element.WidthMm);
            var oldHeight = Math.Max(0.5m, element.HeightMm);
            var widthRatio = newWidthMm / oldWidth;
            var heightRatio = newHeightMm / oldHeight;
            var scaleRatio = Math.Abs(heightRatio - 1m) >= 0.01m ? heightRatio : widthRatio;
            return Math.Round(ClampDecimal(currentFontSizePt * scaleRatio, 3, 120), 2, MidpointRounding.AwayFromZero);
        }

        private void ApplySurfaceTemplate(LabelTemplate template)
        {
            // Every type other than Product is stored in the box slot.
            if (template.LabelType == LabelType.Product) { _productTemplate = template; } else { _boxTemplate = template; }
        }

        private void AttachSequenceGridContextMenu()
        {
            var menu = new ContextMenuStrip();
            // Each handler awaits with `ConfigureAwait(true)` so the continuation stays on the UI
            // thread that owns the grid.
            menu.Items.Add("Seçili etiketi/satırları yazdır", null, async (_, _) => await PrintSelectedRowsNormalAsync().ConfigureAwait(true));
            menu.Items.Add("Seçili koli grubunu yazdır", null, async (_, _) => await PrintCurrentBoxGroupAsync().ConfigureAwait(true));
            menu.Items.Add("Seçili koli grubu aralığını göster", null, (_, _) => ShowCurrentBoxGroupRange());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Şüpheli işaretle...", null, async (_, _) => await MarkSelectedAsync(PrintLabelStatus.Suspect, PrintAuditAction.MarkSuspect).ConfigureAwait(true));
            menu.Items.Add("Hatalı baskı işaretle...", null, async (_, _) => await MarkSelectedAsync(PrintLabelStatus.PrintFailed, PrintAuditAction.Failed).ConfigureAwait(true));
            menu.Items.Add("Tekrar yazdırmaya izin ver...", null, async (_, _) => await AllowSelectedReprintAsync().ConfigureAwait(true));
            menu.Items.Add("Tekrar yazdır", null, async (_, _) => await ReprintSelectedAsync().ConfigureAwait(true));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Son N gönderimi şüpheli işaretle...", null, async (_, _) => await MarkLastNSuspectAsync().ConfigureAwait(true));
            menu.Items.Add("Audit geçmişini göster", null, async (_, _) => await ShowSelectedAuditAsync().ConfigureAwait(true));
            _sequenceGrid.ContextMenuStrip = menu;
            // A right-click on a row outside the current selection replaces the selection with
            // that row. A click inside an existing multi-selection keeps it. Header clicks have a
            // `RowIndex` of -1 and are ignored. `CurrentCell` is moved so handlers that read the
            // current row act on the clicked one.
            _sequenceGrid.CellMouseDown += (_, e) =>
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                {
                    if (!_sequenceGrid.Rows[e.RowIndex].Selected)
                    {
                        _sequenceGrid.ClearSelection();
                        _sequenceGrid.Rows[e.RowIndex].Selected = true;
                    }
                    _sequenceGrid.CurrentCell = _sequenceGrid.Rows[e.RowIndex].Cells[0];
                }
            };
        }

        private void RefreshRecentFilesMenu()
        {
            // The dropdown is fully cleared and rebuilt on every call. An empty history shows a
            // disabled placeholder instead of file entries.
            if (_recentFilesMenu is null) { return; }
            _recentFilesMenu.DropDownItems.Clear();
            var recentItems = _recentFiles.GetExistingFiles().ToList();
            if (recentItems.Count == 0)
            {
                var emptyItem = new ToolStripMenuItem("Geçmiş dosya yok") { Enabled = false };
                _recentFilesMenu.DropDownItems.Add(emptyItem);
            }
            else
            {
                foreach (var file in recentItems)
                {
                    var item = new ToolStripMenuItem(Path.GetFileName(file)) { ToolTipText = file };
                    // Each item's handler captures its own file path. The file loads only when
                    // `AskExcelSourceModeForLoad` returns true, and it is remembered again in the
                    // history.
                    item.Click += async (_, _) =>
                    {
                        if (AskExcelSourceModeForLoad(file))
                        {
                            await LoadDataFileAsync(file, remember: true).ConfigureAwait(true);
                        }
                    };
                    _recentFilesMenu.DropDownItems.Add(item);
                }
            }
            _recentFilesMenu.DropDownItems.Add(new ToolStripSeparator());
            // Clearing the history rebuilds the menu recursively, so it then shows only the
            // placeholder and this command.
            _recentFilesMenu.DropDownItems.Add("Geçmişi Temizle", null, (_, _) =>
            {
                _recentFiles.Clear();
                RefreshRecentFilesMenu();
                Log("Geçmiş temizlendi.");
            });
        }

        private async Task OpenTemplateFileAsync(LabelType expectedType)
        {
            // The dialog starts in `_templatesRoot` when that folder exists, otherwise in
            // `_appRoot`.
            using var dialog = new OpenFileDialog
            {
                Title = expectedType == LabelType.Product ? "Ürün konum/template dosyasını seç" : "BOX konum/template dosyasını seç",
                InitialDirectory = Directory.Exists(_templatesRoot) ? _templatesRoot : _appRoot,
                Filter = "Template JSON|*.json|Tüm dosyalar|*.*"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
            try
            {
                var loaded = await _templateRepository.LoadAsync(dialog.FileName).ConfigureAwait(true);
                // On a type mismatch the user may still load. `ApplyTemplateFile` then stores the
                // template in the slot of its own type, not in the expected one.
                if (loaded.LabelType != expectedType)
                {
                    var answer = MessageBox.Show(this, $"Seçilen dosya {loaded.LabelType} template. Beklenen: {expectedType}. Yine de uygun türe göre yükleyeyim mi?", "Template türü farklı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (answer != DialogResult.Yes) { return; }
                }
                ApplyTemplateFile(loaded, dialog.FileName);
                Log("Konum dosyası açıldı: " + Path.GetFileName(dialog.FileName));
            }
            catch (Exception ex)
            {
                Log("Konum dosyası açılamadı: " + ex.Message);
                MessageBox.Show(this, ex.Message, "Konum ayarı dosya açma hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Stores the template and its path, makes its type active, then refreshes profile
        /// controls, format controls and preview buttons in that order. The format controls are set
        /// under the loading guard, so they do not write back into the template.
        /// </summary>
        private void ApplyTemplateFile(LabelTemplate template, string path)
        {
            if (template.LabelType == LabelType.Product)
            {
                _productTemplate = template;
                _productTemplatePath = path;
            }
            else
            {
                _boxTemplate = template;
                _boxTemplatePath = path;
            }
            _activeLabelType = template.LabelType;
            ApplyProfileSettingsToControls(_activeLabelType);
            LoadFormatSettingsFromTemplate(template);
            SetPreviewButtonState(_activeLabelType);
            // When the current sequence item is the same kind as the template, the surface renders
            // that row's real data. Otherwise a sample is shown.
            if (_currentSequenceItem is not null && ((_currentSequenceItem.Kind == PrintSequenceItemKind.Product && template.LabelType == LabelType.Product) || (_currentSequenceItem.Kind == PrintSequenceItemKind.Box && template.LabelType == LabelType.Box)))
            {
                _surface.SetTemplate(template, _currentSequenceItem.Row);
            }
            else
            {
                ShowSample(template.LabelType);
            }
        }

        private void OpenTemplatesFolder()
        {
            // Creates the folder if missing so the shell has something to open. This call sits
            // outside the try, so an I/O error from it reaches the caller rather than the log.
            Directory.CreateDirectory(_templatesRoot);
            try
            {
                Process.Start(new ProcessStartInfo { FileName = _templatesRoot, UseShellExecute = true });
            }
            catch (Exception ex) { Log("Template klasörü açılamadı: " + ex.Message); }
        }

        private void InitializeFormatControls()
        {
            _dpiCombo.Items.Clear();
            // DPI items are boxed ints, so setting `SelectedItem` from an int matches by value
            // equality. The default is 300, and direction defaults to "N".
            _dpiCombo.Items.AddRange(new object[] { 203, 300, 600 });
            _dpiCombo.SelectedItem = 300;
            _directionCombo.Items.Clear();
            _directionCombo.Items.AddRange(new object[] { "N", "R", "I", "B" });
            _directionCombo.SelectedItem = "N";
        }

        private void LoadFormatSettingsFromTemplate(LabelTemplate template)
        {
            // While this flag is set, `ApplyFormatSettingsToActiveTemplate` and
            // `HandleModulePolicyChanged` return immediately. The `finally` clears it even when
            // setting a control throws.
            _loadingFormatSettings = true;
            try
            {
                _dpiCombo.SelectedItem = template.Dpi;
                // Each value is clamped to the control's own Minimum and Maximum, because
                // `NumericUpDown.Value` throws when set outside that range.
                _labelWidthNumber.Value = ClampDecimal(template.LabelWidthMm, _labelWidthNumber.Minimum, _labelWidthNumber.Maximum);
                _labelHeightNumber.Value = ClampDecimal(template.LabelHeightMm, _labelHeightNumber.Minimum, _labelHeightNumber.Maximum);
                _offsetXNumber.Value = ClampDecimal(template.GlobalOffsetXMm, _offsetXNumber.Minimum, _offsetXNumber.Maximum);
                _offsetYNumber.Value = ClampDecimal(template.GlobalOffsetYMm, _offsetYNumber.Minimum, _offsetYNumber.Maximum);
                _physicalOffsetXNumber.Value = ClampDecimal(template.PhysicalPrintOffsetXMm, _physicalOffsetXNumber.Minimum, _physicalOffsetXNumber.Maximum);
                _physicalOffsetYNumber.Value = ClampDecimal(template.PhysicalPrintOffsetYMm, _physicalOffsetYNumber.Minimum, _physicalOffsetYNumber.Maximum);
                // A margin of 0 or less in the template falls back to the editor settings margin.
                _marginNumber.Value = ClampDecimal(template.PrintMarginMm > 0 ? template.PrintMarginMm : _editorSettings.PrintMarginMm, _marginNumber.Minimum, _marginNumber.Maximum);
                // Module size comes from the first DataMatrix or QR element. If there is none, it
                // uses the first barcode's module width; if there are no codes at all, it uses 4.
                var module = template.Elements.Where(x => x.Type == LabelElementType.DataMatrix || x.Type == LabelElementType.QrCode).Select(x => x.DataMatrixModuleSizeDot).DefaultIfEmpty(template.Elements.Where(x => x.Type == LabelElementType.Barcode).Select(x => x.BarcodeModuleWidthDot).DefaultIfEmpty(4).First()).First();
                _moduleNumber.Value = ClampDecimal(module, _moduleNumber.Minimum, _moduleNumber.Maximum);
                SetModulePolicyChecks(template.AutoFitCodeModuleToElementArea);
            }
            finally { _loadingFormatSettings = false; }
        }

        private void WireFormatLiveUpdateEvents()
        {
            // Only the label width and height controls request proportional element scaling. All
            // handlers pass `writeLog: false` so live edits do not flood the log.
            _dpiCombo.SelectedIndexChanged += (_, _) => ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: false, writeLog: false);
            _moduleNumber.ValueChanged += (_, _) => ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: false, writeLog: false);
            _marginNumber.ValueChanged += (_, _) => ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: false, writeLog: false);
            _offsetXNumber.ValueChanged += (_, _) => ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: false, writeLog: false);
            _offsetYNumber.ValueChanged += (_, _) => ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: false, writeLog: false);
            _physicalOffsetXNumber.ValueChanged += (_, _) => ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: false, writeLog: false);
            _physicalOffsetYNumber.ValueChanged += (_, _) => ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: false, writeLog: false);
            _labelWidthNumber.ValueChanged += (_, _) => ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: true, writeLog: false);
            _labelHeightNumber.ValueChanged += (_, _) => ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: true, writeLog: false);
            _autoFitCodeModuleCheck.CheckedChanged += (_, _) => HandleModulePolicyChanged(autoFitChanged: true);
            _keepRequestedCodeModuleCheck.CheckedChanged += (_, _) => HandleModulePolicyChanged(autoFitChanged: false);
        }

        private void HandleModulePolicyChanged(bool autoFitChanged)
        {
            // `SetModulePolicyChecks` changes `Checked`, which raises `CheckedChanged` again.
            // `_modulePolicySyncing` stops that from recursing.
            if (_loadingFormatSettings || _modulePolicySyncing) { return; }
            // The two checkboxes are kept opposite: toggling either one sets the other to the
            // inverse before the template is updated.
            if (autoFitChanged) { SetModulePolicyChecks(_autoFitCodeModuleCheck.Checked); }
            else { SetModulePolicyChecks(!_keepRequestedCodeModuleCheck.Checked); }
            ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: false, writeLog: false);
        }

        private void SetModulePolicyChecks(bool autoFit)
        {
            _modulePolicySyncing = true;
            try
            {
                _autoFitCodeModuleCheck.Checked = autoFit;
                _keepRequestedCodeModuleCheck.Checked = !autoFit;
            }
            finally { _modulePolicySyncing = false; }
        }

        /// <summary>
        /// `_applyingFormatSettings` makes any change event raised during the apply return
        /// immediately instead of re-entering.
        /// </summary>
        private void ApplyFormatSettingsToActiveTemplate(bool scaleElementsForLabelSizeChange = false, bool writeLog = true)
        {
            if (_loadingFormatSettings || _applyingFormatSettings) { return; }
            var active = _activeLabelType == LabelType.Product ? _productTemplate : _boxTemplate;
            if (active is null) { return; }
            _applyingFormatSettings = true;
            try
            {
                // Keeps the template's DPI when the combo has no int selected.
                var dpi = _dpiCombo.SelectedItem is int item ? item : active.Dpi;
                // The module value is truncated to an int.
                var module = (int)_moduleNumber.Value;
                var margin = _marginNumber.Value;
                var targetWidthMm = _labelWidthNumber.Value;
                var targetHeightMm = _labelHeightNumber.Value;
                var selectedElement = _surface.SelectedElement;
                // When the selected element is a DataMatrix, QR or barcode, module changes apply
                // only to that element, matched by Id case-insensitively. With no code element
                // selected, they apply to every element.
                string selectedModuleTargetId = selectedElement is not null && (selectedElement.Type == LabelElementType.DataMatrix || selectedElement.Type == LabelElementType.QrCode || selectedElement.Type == LabelElementType.Barcode) ? selectedElement.Id : null;
                // With scaling off, both factors are 1, so positions and sizes are left unchanged.
                var scaleX = scaleElementsForLabelSizeChange ? SafeScaleFactor(targetWidthMm, active.LabelWidthMm) : 1m;
                var scaleY = scaleElementsForLabelSizeChange ? SafeScaleFactor(targetHeightMm, active.LabelHeightMm) : 1m;
                // Elements are rescaled only when the size actually differs from the template and
                // the change came from a size control.
                var sizeChanged = targetWidthMm != active.LabelWidthMm || targetHeightMm != active.LabelHeightMm;
                var updatedElements = active.Elements.Select(element => UpdateFormatElement(element, module, selectedModuleTargetId is null || string.Equals(element.Id, selectedModuleTargetId, StringComparison.OrdinalIgnoreCase), scaleX, scaleY, sizeChanged && scaleElementsForLabelSizeChange, targetWidthMm, targetHeightMm)).ToList();
                var updated = active.Clone(
                    labelWidthMm: targetWidthMm,
                    labelHeightMm: targetHeightMm,
                    dpi: dpi,
                    globalOffsetXMm: _offsetXNumber.Value,
                    globalOffsetYMm: _offsetYNumber.Value,
                    printMarginMm: margin,
                    physicalPrintOffsetXMm: _physicalOffsetXNumber.Value,
                    physicalPrintOffsetYMm: _physicalOffsetYNumber.Value,
                    autoFitCodeModuleToElementArea: _autoFitCodeModuleCheck.Checked,
                    elements: updatedElements);
                // If `Validate` throws, the catch skips storing and redrawing, so the previous
                // template stays active. The error is logged only when `writeLog` is true, so live
                // edits fail silently.
                updated.Validate();
                if (updated.LabelType == LabelType.Product) { _productTemplate = updated; } else { _boxTemplate = updated; }
                // The surface is re-bound only when it already shows a row, but it is repainted in
                // every successful case.
                if (_surface.Row is not null) { _surface.SetTemplate(updated, _surface.Row); }
                _surface.Invalidate();
                if (writeLog)
                {
                    var refitInfo = sizeChanged && scaleElementsForLabelSizeChange ? " | elemanlar oranlı ölçeklendi" : string.Empty;
                    Log($"Format uygulandı: {updated.LabelWidthMm}x{updated.LabelHeightMm} mm, DPI={updated.Dpi}, Modül={module}, BaskıXY={updated.GlobalOffsetXMm}/{updated.GlobalOffsetYMm}, İlkBaşlangıç={updated.PhysicalPrintOffsetXMm}/{updated.PhysicalPrintOffsetYMm}, K.Boş={updated.PrintMarginMm}{refitInfo}");
                }
            }
            catch (Exception ex)
            {
                if (writeLog) { Log("Format uygulanamadı: " + ex.Message); }
            }
            finally { _applyingFormatSettings = false; }
        }

        /// <summary>
        /// Example with `scaleX` 1.5 and `scaleY` 2: X 10, W 20, H 5 becomes X 15, W 30, H 10. A 10
        /// pt text font uses the smaller factor, giving 15 pt, and line thickness also scales by
        /// the smaller factor. Width, height and thickness are floored at 0.1 mm and font at 1 pt.
        /// </summary>
        private static LabelElement UpdateFormatElement(LabelElement element, int module, bool applyModule, decimal scaleX, decimal scaleY, bool scaleSize, decimal labelWidthMm, decimal labelHeightMm)
        {
            var scaledElement = scaleSize ? element.Clone(
                xMm: RoundMm(element.XMm * scaleX),
                yMm: RoundMm(element.YMm * scaleY),
                widthMm: Math.Max(0.1m, RoundMm(element.WidthMm * scaleX)),
                heightMm: Math.Max(0.1m, RoundMm(element.HeightMm * scaleY)),
                fontSizePt: element.Type == LabelElementType.Text ? Math.Max(1m, RoundMm(element.FontSizePt * Math.Min(scaleX, scaleY))) : element.FontSizePt,
                lineThicknessMm: Math.Max(0.1m, RoundMm(element.LineThicknessMm * Math.Min(scaleX, scaleY)))) : element;

            // Size normalization runs on every element, scaled or not, before any module
            // adjustment.
            var freeElement = NormalizeFreeElementSize(scaledElement);
            if (!applyModule) { return freeElement; }
            // Code elements receive both the original element and the normalized one. QR codes
            // share the DataMatrix path, and all other types are returned unchanged.
            return freeElement.Type switch
            {
                LabelElementType.DataMatrix => ApplyDataMatrixModuleVisualScale(element, freeElement, module, labelWidthMm, labelHeightMm),
                LabelElementType.QrCode => ApplyDataMatrixModuleVisualScale(element, freeElement, module, labelWidthMm, labelHeightMm),
                LabelElementType.Barcode => ApplyBarcodeModuleVisualScale(element, freeElement, module, labelWidthMm, labelHeightMm),
                _ => freeElement
            };
        }
    }
}
