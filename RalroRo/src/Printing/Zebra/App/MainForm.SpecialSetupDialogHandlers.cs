/*
 * Handles the events of the special-setup dialog: choosing, saving and deleting print profiles,
 * choosing product and box data files, defining output columns, and putting special characters or
 * custom text on the label. Most handlers first copy the dialog's controls into the working
 * profile with ApplyUi. They then change the owner's profile document, save it through the profile
 * store, and refresh the profile list and the preview. A profile is cloned whenever it passes
 * between the working copy, the document list and the owner's active profile, so editing one does
 * not change the others. The small classes at the end hold captured state for card clicks,
 * profile-name and print-order predicates, and deferred select-all in numeric boxes.
 */
using RalroRo.Printing.Zebra.App.Special;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    private sealed partial class SpecialSetupDialogScope
    {
        /// <summary>
        /// Looks up the chosen profile by name, ignoring case, and does nothing if none matches. It
        /// loads one clone into the dialog as the working copy and a second, separate clone as the
        /// owner's active profile, so later edits in the dialog leave the active profile unchanged
        /// until a save.
        /// </summary>
        internal void OnProfileSelected(object? sender, EventArgs e)
        {
            string? selectedName = profileCombo.SelectedItem?.ToString();
            SpecialPrintProfile? profile = owner._specialProfileDocument.Profiles
                .FirstOrDefault(x => string.Equals(x.ProfileName, selectedName, StringComparison.OrdinalIgnoreCase));
            if (profile is null)
                return;

            working = CloneSpecialProfile(profile);
            profileName.Text = working.ProfileName;
            sourceMode.SelectedIndex = ExcelSourceModeToIndex(working.SourceMode);
            productPath.Text = working.ProductSourcePath;
            boxPath.Text = working.BoxSourcePath;
            // A stored row number of 0 or less becomes 1 before clamping. Each value is clamped to
            // the control's own Minimum and Maximum because a NumericUpDown rejects a Value
            // outside that range.
            dataStartRow.Value = ClampDecimal(Math.Max(1, working.DataStartRowNumber), dataStartRow.Minimum, dataStartRow.Maximum);
            // A profile without a product template loads offsets of 0 mm.
            firstX.Value = ClampDecimal(working.ProductTemplate?.PhysicalPrintOffsetXMm ?? 0m, firstX.Minimum, firstX.Maximum);
            firstY.Value = ClampDecimal(working.ProductTemplate?.PhysicalPrintOffsetYMm ?? 0m, firstY.Minimum, firstY.Maximum);
            owner._activeSpecialProfile = CloneSpecialProfile(profile);
            owner.ApplySpecialProfileToCurrentUi(owner._activeSpecialProfile, true);
            RefreshPreview();
            owner.Log("ÖZEL profil çağrıldı: " + profile.ProfileName);
        }

        /// <summary>
        /// ConfigureAwait(true) keeps the rest of the save on the UI thread, which it needs because
        /// it touches controls after each await.
        /// </summary>
        internal async void OnSaveProfileClick(object? sender, EventArgs e)
        {
            await SaveProfileAsync(false).ConfigureAwait(true);
        }

        internal async void OnSaveProfileAsNewClick(object? sender, EventArgs e)
        {
            await SaveProfileAsync(true).ConfigureAwait(true);
        }

        internal async void OnDeleteProfileClick(object? sender, EventArgs e)
        {
            string? selectedName = profileCombo.SelectedItem?.ToString();
            SpecialPrintProfile? profile = owner._specialProfileDocument.Profiles
                .FirstOrDefault(x => string.Equals(x.ProfileName, selectedName, StringComparison.OrdinalIgnoreCase));
            if (profile is null)
                return;

            // Button2 (No) is the default, so pressing Enter does not delete.
            if (MessageBox.Show(form, "'" + profile.ProfileName + "' profili silinsin mi?", "Profil sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            owner._specialProfileDocument.Profiles.Remove(profile);
            // The document's active id is cleared only when the deleted profile was the active
            // one; deleting any other profile leaves the active selection as it is.
            if (string.Equals(owner._specialProfileDocument.ActiveProfileId, profile.ProfileId, StringComparison.OrdinalIgnoreCase))
            {
                owner._specialProfileDocument.ActiveProfileId = string.Empty;
                owner._activeSpecialProfile = null;
            }

            // The document is saved before the combo is rebuilt, so the list shows the stored
            // state.
            await owner._specialProfileStore.SaveDocumentAsync(owner._specialProfileDocument, CancellationToken.None).ConfigureAwait(true);
            RefreshProfileCombo();
            RefreshPreview();
            owner.Log("ÖZEL profil silindi: " + profile.ProfileName);
        }

        internal async void OnOriginCalibrationClick(object? sender, EventArgs e)
        {
            await owner.OpenPrinterOriginCalibrationAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Saves as a new profile when forceNew is set, when the working copy has no id, or when
        /// its id is not in the document. Otherwise it overwrites the stored profile after the user
        /// confirms. For example, an unsaved working copy named "A" with no id, while a profile "A"
        /// already exists, goes down the new-profile path and asks for a different name.
        /// </summary>
        internal async Task SaveProfileAsync(bool forceNew)
        {
            ApplyUi();
            if (string.IsNullOrWhiteSpace(working.ProfileName))
            {
                MessageBox.Show(form, "Profil adı boş olamaz.", "ÖZEL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (forceNew
                || string.IsNullOrWhiteSpace(working.ProfileId)
                || !owner._specialProfileDocument.Profiles.Any(x => string.Equals(x.ProfileId, working.ProfileId, StringComparison.OrdinalIgnoreCase)))
            {
                // A name is asked for only when saving as new or when the current name clashes.
                // Otherwise the new profile keeps the typed name.
                if (forceNew || owner._specialProfileDocument.Profiles.Any(x => string.Equals(x.ProfileName, working.ProfileName, StringComparison.OrdinalIgnoreCase)))
                {
                    string? newName = PromptTextDialog.ShowDialog(form, "Yeni Profil", "Profil adı", working.ProfileName);
                    if (string.IsNullOrWhiteSpace(newName))
                        return;

                    // The trimmed name is checked without regard to case, so "a " clashes with an
                    // existing "A".
                    if (owner._specialProfileDocument.Profiles.Any(x => string.Equals(x.ProfileName, newName.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        MessageBox.Show(form, "Bu profil adı zaten kullanılıyor.", "ÖZEL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    working.ProfileName = newName.Trim();
                    profileName.Text = working.ProfileName;
                }

                // Every new save gets a fresh 32-digit hex Guid, even when forceNew copies a
                // profile that already has an id, so the copy never shares the original's id.
                working.ProfileId = Guid.NewGuid().ToString("N");
                owner._specialProfileDocument.Profiles.Add(CloneSpecialProfile(working));
            }
            else
            {
                if (MessageBox.Show(form, "'" + working.ProfileName + "' profilinin üzerine kaydedilsin mi?", "Profil üzerine yaz", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;

                // FindIndex finds a match here, because this branch runs only after Any found that
                // id.
                int index = owner._specialProfileDocument.Profiles.FindIndex(x => string.Equals(x.ProfileId, working.ProfileId, StringComparison.OrdinalIgnoreCase));
                owner._specialProfileDocument.Profiles[index] = CloneSpecialProfile(working);
            }

            // Order of steps: mark this profile active and save the document, then make a fresh
            // clone the owner's active profile, record its name in the editor settings and save
            // them, and only then push it to the main UI and refresh.
            owner._specialProfileDocument.ActiveProfileId = working.ProfileId;
            await owner._specialProfileStore.SaveDocumentAsync(owner._specialProfileDocument, CancellationToken.None).ConfigureAwait(true);
            owner._activeSpecialProfile = CloneSpecialProfile(working);
            owner._editorSettings.LastDynamicProfileName = working.ProfileName;
            await owner.SaveEditorSettingsAsync().ConfigureAwait(true);
            owner.ApplySpecialProfileToCurrentUi(owner._activeSpecialProfile, true);
            RefreshProfileCombo();
            RefreshPreview();
            owner.Log("ÖZEL profil kaydedildi: " + working.ProfileName);
        }

        internal void OnBrowseProductClick(object? sender, EventArgs e)
        {
            // An empty or blank result means nothing was chosen, and the handler stops without
            // changing anything.
            string path = owner.SelectDataPath("Ürün Excel/CSV dosyasını seç");
            if (string.IsNullOrWhiteSpace(path))
                return;

            productPath.Text = path;
            // After a product file is chosen the mode dialog opens. If it is cancelled, the new
            // product path stays but the source mode is unchanged.
            using var modeDialog = new ExcelSourceModeDialog(IndexToExcelSourceMode(sourceMode.SelectedIndex));
            if (modeDialog.ShowDialog(form) == DialogResult.OK)
            {
                sourceMode.SelectedIndex = ExcelSourceModeToIndex(modeDialog.SelectedMode);
                // Only BothSeparate asks for a box file. Cancelling that prompt keeps the previous
                // box path.
                if (modeDialog.SelectedMode == ExcelSourceMode.BothSeparate)
                {
                    string box = owner.SelectDataPath("Koli / BOX Excel/CSV dosyasını seç");
                    if (!string.IsNullOrWhiteSpace(box))
                        boxPath.Text = box;
                }
                else if (modeDialog.SelectedMode is ExcelSourceMode.ProductOnly or ExcelSourceMode.ProductContainsBox)
                {
                    // Modes that need no separate box file clear the box path.
                    boxPath.Text = string.Empty;
                }
            }

            RefreshPreview();
        }

        internal void OnBrowseBoxClick(object? sender, EventArgs e)
        {
            string path = owner.SelectDataPath("Koli / BOX Excel/CSV dosyasını seç");
            if (string.IsNullOrWhiteSpace(path))
                return;

            boxPath.Text = path;
            // The mode follows from whether a product path is already filled in: with one it is
            // BothSeparate, without one it is BoxOnly.
            if (!string.IsNullOrWhiteSpace(productPath.Text))
                sourceMode.SelectedIndex = ExcelSourceModeToIndex(ExcelSourceMode.BothSeparate);
            else
                sourceMode.SelectedIndex = ExcelSourceModeToIndex(ExcelSourceMode.BoxOnly);
            RefreshPreview();
        }

        internal void OnOutputDefinitionClick(object? sender, EventArgs e)
        {
            ApplyUi();
            List<DynamicOutputColumnMapping>? workspaceMappings = working.OutputWorkspace?.Mappings;
            // Workspace mappings are used when the workspace has at least one. An empty or missing
            // workspace falls back to the profile's OutputMappings.
            List<DynamicOutputColumnMapping> mappings = workspaceMappings is { Count: > 0 } ? workspaceMappings : working.OutputMappings;
            // Empty source paths in the profile fall back to the owner's currently loaded product
            // and box files. The start row passed in is at least 2.
            using var outputForm = new OutputExcelForm(
                string.IsNullOrWhiteSpace(working.ProductSourcePath) ? owner._importResult?.DataFilePath : working.ProductSourcePath,
                string.IsNullOrWhiteSpace(working.BoxSourcePath) ? owner._currentBoxDataFilePath : working.BoxSourcePath,
                working.SourceMode,
                mappings,
                owner.GetTemplateElementIds(),
                working.ProductTemplate ?? owner._productTemplate,
                working.BoxTemplate ?? owner._boxTemplate,
                working.OutputWorkspace,
                PrintTestLabelAsync,
                Math.Max(2, working.DataStartRowNumber),
                FirstActualRow);

            // Cancelling the output form leaves the working profile untouched.
            if (outputForm.ShowDialog(form) != DialogResult.OK)
                return;

            working.OutputMappings = outputForm.Mappings.Select(CloneMapping).ToList();
            working.OutputWorkspace = CloneOutputWorkspace(outputForm.Workspace);
            // The start row, at least 1, is written to the working profile, its workspace, the
            // dialog's control and the owner's main control, so all four agree.
            working.DataStartRowNumber = Math.Max(1, outputForm.DataStartRowNumber);
            working.OutputWorkspace.DataStartRowNumber = working.DataStartRowNumber;
            dataStartRow.Value = ClampDecimal(working.DataStartRowNumber, dataStartRow.Minimum, dataStartRow.Maximum);
            owner._dataStartRowNumber.Value = ClampDecimal(working.DataStartRowNumber, owner._dataStartRowNumber.Minimum, owner._dataStartRowNumber.Maximum);
            working.LastOutputPage = "Tanıt";
            RefreshPreview();
            owner.Log($"ÖZEL/Çıktı/Tanıt güncellendi. Aktif alan: {working.OutputMappings.Count}");
        }

        /// <summary>
        /// Passed to the output form as its callback for test prints, which forwards to the owner.
        /// </summary>
        internal async Task PrintTestLabelAsync(LabelType labelType, LabelTemplate template, ILabelRow row)
        {
            await owner.PrintSpecialTestLabelAsync(labelType, template, row).ConfigureAwait(true);
        }

        /// <summary>
        /// Passed to the output form as its callback for the first real data row of the current
        /// job's imported rows, for the given label type.
        /// </summary>
        internal ILabelRow FirstActualRow(LabelType labelType)
        {
            return LoadedPrintSource.FirstActual(owner._currentJobId, owner._importResult?.ImportedRows, labelType);
        }

        internal void OnInsertSpecialIntoTextClick(object? sender, EventArgs e)
        {
            // ApplyUi runs after the insert so the working profile picks up the change made on the
            // label.
            owner.InsertSpecialCharacterIntoSelectedText(selectedSpecial.TextValue, selectedSpecial.Display);
            ApplyUi();
            RefreshPreview();
        }

        internal void OnAddStandaloneSpecialClick(object? sender, EventArgs e)
        {
            owner.AddStandaloneSpecialCharacterElement(selectedSpecial.StandaloneValue, selectedSpecial.Display);
            ApplyUi();
            RefreshPreview();
        }

        internal void OnAssignSpecialToProductColumnClick(object? sender, EventArgs e)
        {
            // Adds the selected special character to the data pool for the product column, then
            // redraws the preview.
            AddSelectedSpecialToDataPool(selectedSpecial, ExcelColumnTarget.Product);
            RefreshPreview();
        }

        internal void OnAssignSpecialToBoxColumnClick(object? sender, EventArgs e)
        {
            AddSelectedSpecialToDataPool(selectedSpecial, ExcelColumnTarget.Box);
            RefreshPreview();
        }

        internal void OnAssignSpecialToBothColumnsClick(object? sender, EventArgs e)
        {
            AddSelectedSpecialToDataPool(selectedSpecial, ExcelColumnTarget.Both);
            RefreshPreview();
        }

        internal void OnInsertCustomTextClick(object? sender, EventArgs e)
        {
            // Only empty text is ignored. Text made only of spaces is still inserted.
            if (string.IsNullOrEmpty(customText.Text))
                return;

            owner.InsertSpecialCharacterIntoSelectedText(customText.Text, "Manuel");
            ApplyUi();
            RefreshPreview();
        }

        internal void OnAddStandaloneCustomTextClick(object? sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(customText.Text))
                return;

            owner.AddStandaloneSpecialCharacterElement(customText.Text, "Manuel");
            ApplyUi();
            RefreshPreview();
        }
    }

    /// <summary>
    /// Each card gets its own instance holding its item, its panel and the dialog, so a click
    /// selects exactly that card.
    /// </summary>
    private sealed class SpecialCardClickScope
    {
        /// <summary>
        /// Set when the card is created and read on each click.
        /// </summary>
        public SpecialCharacterItem item = null!;
        public Panel card = null!;
        public SpecialSetupDialogScope dialog = null!;

        internal void OnCardClick(object? sender, EventArgs e)
        {
            dialog.SelectSpecialCard(item, card);
        }
    }

    /// <summary>
    /// Predicate that matches a profile whose name equals selectedName, ignoring case.
    /// </summary>
    private sealed class SelectedProfileNameFilter
    {
        public string? selectedName;

        internal bool Matches(SpecialPrintProfile x)
        {
            return string.Equals(x.ProfileName, selectedName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Same case-insensitive name match as the filter above, kept as a separate class.
    /// </summary>
    private sealed class SelectedProfileNameLookup
    {
        public string? selectedName;

        internal bool Matches(SpecialPrintProfile x)
        {
            return string.Equals(x.ProfileName, selectedName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Predicate that matches sequence items whose PrintOrder equals currentOrder exactly.
    /// </summary>
    private sealed class CurrentOrderFilter
    {
        public int currentOrder;

        internal bool Matches(PrintSequenceItem x)
        {
            return x.PrintOrder == currentOrder;
        }
    }

    /// <summary>
    /// Selects all text in a numeric box when it gains focus, is clicked, or is left by Tab or
    /// Enter.
    /// </summary>
    private sealed class NumericSelectAllScope
    {
        public NumericUpDown box = null!;

        /// <summary>
        /// BeginInvoke queues the selection until the current event has finished. Disposal and
        /// focus are checked again inside, because the box may be gone or focus may have moved by
        /// then.
        /// </summary>
        internal void SelectAllDeferred()
        {
            if (box.IsDisposed)
                return;

            box.BeginInvoke(new Action(() =>
            {
                if (!box.IsDisposed && box.ContainsFocus)
                    box.Select(0, box.Text.Length);
            }));
        }

        internal void OnEnter(object? sender, EventArgs e)
        {
            SelectAllDeferred();
        }

        internal void OnGotFocus(object? sender, EventArgs e)
        {
            SelectAllDeferred();
        }

        internal void OnClick(object? sender, EventArgs e)
        {
            SelectAllDeferred();
        }

        internal void OnMouseUp(object? sender, MouseEventArgs e)
        {
            SelectAllDeferred();
        }

        /// <summary>
        /// Only Tab and Enter trigger select-all, so ordinary typing is not reselected while the
        /// user enters a number.
        /// </summary>
        internal void OnKeyUp(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode is Keys.Tab or Keys.Enter)
                SelectAllDeferred();
        }
    }
}
