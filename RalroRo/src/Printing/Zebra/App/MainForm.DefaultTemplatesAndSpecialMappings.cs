/*
 * Builds the two default label templates, product and box, sized from the width and height
 * controls. It also loads the stored special profiles and picks the active one, asks the user how
 * the Excel source is laid out, and turns the active profile's mappings into an import column map.
 * The methods share `_activeSpecialProfile`, `_currentSourceMode` and `_currentBoxDataFilePath`.
 * `LoadSpecialProfilesAsync` sets the active profile, and the source-mode dialog and column-map
 * builder then read and update it, so profiles must be loaded before a file load asks for its
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.App.Special;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.App
{
    public sealed partial class MainForm
    {
        private LabelTemplate CreateDalrozaDefaultProductTemplate()
        {
            // The label size is read from the width and height controls when this runs, so the
            // template follows the current UI. The layout is a 15 mm DataMatrix on the left (x
            // 1.20 to 16.20 mm) and a text column at x 19.35 mm. The text rows stack downward:
            // number 3.83–9.33, product code 10.00–13.30, production date 13.40–16.30 and expiry
            // date 16.40–19.30 mm, so none of the rows overlap.
            return new LabelTemplate
            {
                TemplateName = "PRODUCT",
                LabelType = LabelType.Product,
                LabelWidthMm = _labelWidthNumber.Value,
                LabelHeightMm = _labelHeightNumber.Value,
                Dpi = 203,
                GlobalOffsetXMm = 0,
                GlobalOffsetYMm = 0,
                PhysicalPrintOffsetXMm = 0,
                PhysicalPrintOffsetYMm = 0,
                PrintMarginMm = 1.0M,
                AutoFitCodeModuleToElementArea = false,
                Description = "Dinamik ürün şablonu; ölçü kullanıcı profilinden veya En/Boy alanından gelir.",
                Elements =
                [
                    new LabelElement
                    {
                        // Because AutoFitCodeModuleToElementArea is false, the DataMatrix module
                        // stays fixed at 7 dots instead of being scaled to the 15 mm box. At 203
                        // dpi that is about 7 / 203 × 25.4 ≈ 0.88 mm per module.
                        Id = "dmProduct",
                        Type = LabelElementType.DataMatrix,
                        Binding = LabelDataField.FullCode,
                        XMm = 1.20M,
                        YMm = 3.55M,
                        WidthMm = 15.0M,
                        HeightMm = 15.0M,
                        DataMatrixModuleSizeDot = 7,
                        Visible = true,
                        ZIndex = 10
                    },
                    new LabelElement
                    {
                        Id = "txtNo",
                        Type = LabelElementType.Text,
                        Binding = LabelDataField.No,
                        Prefix = "№ ",
                        XMm = 19.35M,
                        YMm = 3.83M,
                        WidthMm = 10.60M,
                        HeightMm = 5.50M,
                        FontFamily = "Arial",
                        FontSizePt = 10.6M,
                        Bold = false,
                        Visible = true,
                        ZIndex = 20
                    },
                    new LabelElement
                    {
                        Id = "txtProductCode",
                        Type = LabelElementType.Text,
                        Binding = LabelDataField.ProductCode,
                        XMm = 19.35M,
                        YMm = 10.00M,
                        WidthMm = 12.20M,
                        HeightMm = 3.30M,
                        FontFamily = "Arial",
                        FontSizePt = 7.4M,
                        Bold = false,
                        Visible = true,
                        ZIndex = 30
                    },
                    new LabelElement
                    {
                        Id = "txtProductionDate",
                        Type = LabelElementType.Text,
                        Binding = LabelDataField.ProductionDate,
                        XMm = 19.35M,
                        YMm = 13.40M,
                        WidthMm = 13.70M,
                        HeightMm = 2.90M,
                        FontFamily = "Arial",
                        FontSizePt = 6.8M,
                        Bold = false,
                        Visible = true,
                        ZIndex = 40
                    },
                    new LabelElement
                    {
                        Id = "txtExpireDate",
                        Type = LabelElementType.Text,
                        Binding = LabelDataField.ExpireDate,
                        XMm = 19.35M,
                        YMm = 16.40M,
                        WidthMm = 13.70M,
                        HeightMm = 2.90M,
                        FontFamily = "Arial",
                        FontSizePt = 6.8M,
                        Bold = false,
                        Visible = true,
                        ZIndex = 50
                    }
                ]
            };
        }

        private LabelTemplate CreateDalrozaDefaultBoxTemplate()
        {
            // The box label has a small number text at the top right and a Code128 box-code
            // barcode beneath it. The barcode spans x 2.00 to 32.00 mm and prints its
            // human-readable text. With a 1-dot module at 203 dpi, each narrow bar is about 0.125
            // mm wide.
            return new LabelTemplate
            {
                TemplateName = "BOX",
                LabelType = LabelType.Box,
                LabelWidthMm = _labelWidthNumber.Value,
                LabelHeightMm = _labelHeightNumber.Value,
                Dpi = 203,
                GlobalOffsetXMm = 0,
                GlobalOffsetYMm = 0,
                PhysicalPrintOffsetXMm = 0,
                PhysicalPrintOffsetYMm = 0,
                PrintMarginMm = 1.0M,
                AutoFitCodeModuleToElementArea = false,
                Description = "Dinamik koli şablonu; ölçü kullanıcı profilinden veya En/Boy alanından gelir.",
                Elements =
                [
                    new LabelElement
                    {
                        // The number text occupies y 1.20–4.20 mm, which leaves a gap of 1 mm
                        // above the barcode that starts at 5.20 mm.
                        Id = "txtNo",
                        Type = LabelElementType.Text,
                        Binding = LabelDataField.No,
                        XMm = 14.00M,
                        YMm = 1.20M,
                        WidthMm = 6.80M,
                        HeightMm = 3.00M,
                        FontFamily = "Arial",
                        FontSizePt = 6.1M,
                        Bold = false,
                        Visible = true,
                        ZIndex = 10
                    },
                    new LabelElement
                    {
                        Id = "barcodeBox",
                        Type = LabelElementType.Barcode,
                        BarcodeType = BarcodeType.Code128,
                        Binding = LabelDataField.BoxCode,
                        XMm = 2.00M,
                        YMm = 5.20M,
                        WidthMm = 30.00M,
                        HeightMm = 13.20M,
                        FontFamily = "Arial",
                        FontSizePt = 12.0M,
                        Bold = false,
                        ShowHumanReadable = true,
                        BarcodeModuleWidthDot = 1,
                        Visible = true,
                        ZIndex = 20
                    }
                ]
            };
        }
        /// <summary>
        /// Picks the active profile in priority order: first the document's stored active profile
        /// id, then the editor's last dynamic profile name, otherwise none.
        /// </summary>
        private async Task LoadSpecialProfilesAsync()
        {
            // ConfigureAwait(true) keeps the continuation on the form's UI context, which is
            // needed because the steps below update controls through
            // ApplySpecialProfileToCurrentUi.
            var document = await _specialProfileStore.LoadDocumentAsync().ConfigureAwait(true);
            _specialProfileDocument = document;
            // The profile is cleared first so that a profile from an earlier load cannot stay
            // active when nothing in the new document matches.
            _activeSpecialProfile = null;

            if (!string.IsNullOrWhiteSpace(_specialProfileDocument.ActiveProfileId))
            {
                // The id match ignores case. If several profiles share the id, the first one in
                // the list wins.
                _activeSpecialProfile = _specialProfileDocument.Profiles.FirstOrDefault(x =>
                    string.Equals(x.ProfileId, _specialProfileDocument.ActiveProfileId, StringComparison.OrdinalIgnoreCase));
            }

            // The name fallback runs only when the id lookup found nothing or no id was stored.
            if (_activeSpecialProfile is null && !string.IsNullOrWhiteSpace(_editorSettings.LastDynamicProfileName))
            {
                _activeSpecialProfile = _specialProfileDocument.Profiles.FirstOrDefault(x =>
                    string.Equals(x.ProfileName, _editorSettings.LastDynamicProfileName, StringComparison.OrdinalIgnoreCase));
            }

            if (_activeSpecialProfile is not null)
            {
                // Passing updateSourcePaths: true lets the profile's stored source paths replace
                // the paths currently shown in the UI.
                ApplySpecialProfileToCurrentUi(_activeSpecialProfile, updateSourcePaths: true);
                Log($"ÖZEL profil yüklendi: {_activeSpecialProfile.ProfileName}");
            }
            else
            {
                Log("ÖZEL profil hazır: kayıtlı aktif profil yok, dinamik boş akış kullanılacak.");
            }
        }

        /// <summary>
        /// Returns true only when the user confirms the mode dialog and, in two-database mode, also
        /// picks a box file. Cancelling either dialog returns false. If the box-file dialog is
        /// cancelled, the mode and product path set earlier in this method are already written.
        /// </summary>
        private bool AskExcelSourceModeForLoad(string productFilePath)
        {
            // The dialog starts on the active profile's mode when a profile exists, and otherwise
            // on the current session mode.
            using var dialog = new ExcelSourceModeDialog(_activeSpecialProfile?.SourceMode ?? _currentSourceMode);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return false;
            }

            _currentSourceMode = dialog.SelectedMode;

            if (_activeSpecialProfile is not null)
            {
                // These changes go only into the in-memory profile object. Nothing in this method
                // saves them back to the store.
                _activeSpecialProfile.SourceMode = _currentSourceMode;
                _activeSpecialProfile.ProductSourcePath = productFilePath;
            }

            // Only the product/box two-database mode needs a second file, so the box file is
            // requested only in that case.
            if (_currentSourceMode == RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode.TwoDatabaseProductBox)
            {
                using var boxDialog = new OpenFileDialog();
                boxDialog.Title = "KOLİ / BOX Excel-CSV dosyasını seç";
                boxDialog.Filter = "Veri/Arşiv|*.csv;*.txt;*.xlsx;*.xlsm;*.zip;*.rar|Tüm dosyalar|*.*";
                boxDialog.Multiselect = false;

                if (boxDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }

                _currentBoxDataFilePath = boxDialog.FileName;

                if (_activeSpecialProfile is not null)
                {
                    _activeSpecialProfile.BoxSourcePath = boxDialog.FileName;
                }
            }
            else
            {
                // Single-source modes clear the box path so that a box file from an earlier
                // two-file load is not carried over.
                _currentBoxDataFilePath = null;
                if (_activeSpecialProfile is not null)
                {
                    _activeSpecialProfile.BoxSourcePath = string.Empty;
                }
            }

            Log($"Excel dosya yapısı seçildi: {GetExcelSourceModeDisplay(_currentSourceMode)}");
            return true;
        }

        /// <summary>
        /// Starts from CsvXlsxColumnMap.Default and overrides only these fields: marker detection
        /// is off, there is no header row, and both box fallback heuristics are off. The data start
        /// row comes from the profile when one is active, otherwise from the numeric control; for
        /// example, with no profile and the control at 2, DataStartRowNumber is 2.
        /// </summary>
        private RalroRo.Printing.Zebra.Import.CsvXlsxColumnMap BuildColumnMapForActiveSpecialProfile(RalroRo.Printing.Zebra.PrintEngine.Profiles.ExcelSourceMode sourceMode)
        {
            // The mappings are copied into an array so the map holds its own snapshot rather than
            // a reference to the profile's list.
            var dynamicMappings = GetActiveSpecialMappings().ToArray();

            return CsvXlsxColumnMap.Default with
            {
                DynamicMappings = dynamicMappings,
                SourceMode = sourceMode,
                UseFirstRowTargetMarkers = false,
                ProductBoxMarkerRowNumber = 1,
                DataStartRowNumber = _activeSpecialProfile?.DataStartRowNumber ?? (int)_dataStartRowNumber.Value,
                HasHeader = false,
                TreatRowsWithBoxColumnAsBoxWhenProductFieldsEmpty = false,
                UseProductRawDataWhenBoxColumnEmpty = false
            };
        }

        /// <summary>
        /// The output workspace mappings win only when they hold at least one entry. An empty or
        /// missing workspace list falls back to the profile's OutputMappings, and with no active
        /// profile the result is an empty list rather than null.
        /// </summary>
        private IReadOnlyList<RalroRo.Printing.Zebra.PrintEngine.Profiles.DynamicOutputColumnMapping> GetActiveSpecialMappings()
        {
            var workspaceMappings = _activeSpecialProfile?.OutputWorkspace?.Mappings;

            if (workspaceMappings is not null && workspaceMappings.Count > 0)
            {
                return workspaceMappings;
            }

            return _activeSpecialProfile?.OutputMappings ?? [];
        }
    }
}
