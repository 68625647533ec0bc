/*
 * Lays out the main form's square label preview and the position panel under it, and holds the
 * working state and handlers of the special-character print profile dialog. PreviewLayoutClosure
 * recomputes sizes whenever the body panel resizes or changes visibility, and forwards
 * designer-surface events to MainForm. SpecialSetupDialogScope keeps a working SpecialPrintProfile
 * that the dialog edits in place and that both preview surfaces are drawn from. Edits to name,
 * source mode, start row, custom text or first-home offsets all funnel into RefreshPreview.
 * ApplyUi copies the controls back into the profile, and AddSpecialToDataPool grows the profile's
 * data pool and rebuilds both mapping lists from it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.App.Special;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Licensing;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.PrintEngine;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.App
{
    public sealed partial class MainForm : Form
    {
        private sealed partial class PreviewLayoutClosure
        {
            /// <summary>
            /// Sizes the preview as a square that fits the narrower of the usable width and the
            /// height left after the position panel and gaps, capped at 410. Example: client area
            /// 500x700 with the position panel visible gives actionWidth 488, positionHeight 318,
            /// available height 700-6-8-318-6 = 362, so the preview is 362x362 at Left
            /// 6+(488-362)/2 = 69, and the panel's Top is 6+362+8 = 376.
            /// </summary>
            internal void ApplyPreviewResponsiveLayout()
            {
                // A zero-sized body, as when hidden or minimised, would produce meaningless sizes,
                // so the layout is left as it was.
                if (body.Width <= 0 || body.Height <= 0)
                {
                    return;
                }

                // Clamped to 1 so later divisions and subtractions never start from zero or
                // negative client sizes.
                int bodyWidth = Math.Max(1, body.ClientSize.Width);
                int bodyHeight = Math.Max(1, body.ClientSize.Height);
                // The 240 floor keeps the action column usable even when the body is narrower than
                // that, so controls may then extend past the right edge.
                int actionWidth = Math.Max(240, bodyWidth - 12);

                // Docking is switched off because Left, Width, Top and Height are set by hand
                // below and docking would override them.
                owner._positionPanel.Dock = DockStyle.None;
                owner._positionPanel.Left = 6;
                owner._positionPanel.Width = actionWidth;

                bool positionVisible = owner._positionPanel.Visible;
                const int actionGap = 6;
                const int positionGap = 8;
                const int previewMaxHeight = 410;
                const int positionMaxHeight = 318;
                // The panel takes half the body height, but never less than 220 or more than 318;
                // it takes no space when hidden.
                int positionHeight = positionVisible ? Math.Min(positionMaxHeight, Math.Max(220, bodyHeight / 2)) : 0;
                int previewMaxWidth = Math.Max(150, actionWidth);
                int previewMaxHeightAvailable = positionVisible
                    ? bodyHeight - actionGap - positionGap - positionHeight - actionGap
                    : bodyHeight - (actionGap * 2);
                // A 150 floor keeps the preview from collapsing on short bodies, even if it then
                // overlaps the position panel.
                previewMaxHeightAvailable = Math.Max(150, previewMaxHeightAvailable);
                int previewSize = Math.Min(previewMaxHeight, Math.Min(previewMaxWidth, previewMaxHeightAvailable));

                previewBox.Width = previewSize;
                previewBox.Height = previewSize;
                // Centres the square horizontally within the action width; Math.Max stops a
                // negative offset when the 150 floor exceeds the width.
                previewBox.Left = 6 + Math.Max(0, (actionWidth - previewSize) / 2);
                previewBox.Top = 6;

                // Both branches anchor the panel just below the preview; only the height depends
                // on visibility.
                if (positionVisible)
                {
                    owner._positionPanel.Height = positionHeight;
                    owner._positionPanel.Top = previewBox.Bottom + positionGap;
                }
                else
                {
                    owner._positionPanel.Height = 0;
                    owner._positionPanel.Top = previewBox.Bottom + positionGap;
                }
            }

            /// <summary>
            /// SizeChanged, Resize and VisibleChanged all rerun the same layout, so any of them
            /// arriving first leaves the preview consistent.
            /// </summary>
            internal void BodyPanel_SizeChanged(object? sender, EventArgs e)
            {
                ApplyPreviewResponsiveLayout();
            }

            internal void BodyPanel_Resize(object? sender, EventArgs e)
            {
                ApplyPreviewResponsiveLayout();
            }

            internal void BodyPanel_VisibleChanged(object? sender, EventArgs e)
            {
                ApplyPreviewResponsiveLayout();
            }

            /// <summary>
            /// Template and selection changes on the designer surface are handed straight to
            /// MainForm, which owns the template and element editors.
            /// </summary>
            internal void DesignerSurface_TemplateChanged(object? sender, LabelTemplate template)
            {
                owner.ApplySurfaceTemplate(template);
            }

            internal void DesignerSurface_ElementSelectionChanged(object? sender, LabelElement element)
            {
                owner.LoadSelectedElement(element);
            }
        }

        private sealed partial class SpecialSetupDialogScope
        {
            /// <summary>
            /// State shared by the special-character setup dialog's handlers. working is the
            /// profile being edited and is replaced as a whole by NewProfile_Click; the selected
            /// card and item stay null until the first card is clicked.
            /// </summary>
            public Form form;
            public SplitContainer mainSplit;
            public MainForm owner;
            public Panel? selectedSpecialCard;
            public SpecialCharacterItem? selectedSpecial;
            public Label selectedSymbol;
            public Label selectedName;
            public Label selectedDescription;
            public TextBox selectedPreview;
            public SpecialPrintProfile working;
            public NumericUpDown firstX;
            public NumericUpDown firstY;
            public LabelDesignSurface productPreviewSurface;
            public LabelDesignSurface boxPreviewSurface;
            public Label previewSummary;
            public TextBox profileName;
            public ComboBox sourceMode;
            public ComboBox profileCombo;
            public TextBox productPath;
            public TextBox boxPath;
            public NumericUpDown dataStartRow;
            public TextBox customText;
            public Func<LabelType, LabelTemplate, ILabelRow, Task> renderPreviewAsync;
            public Func<LabelType, ILabelRow> createPreviewRow;

            /// <summary>
            /// Keeps the left pane between 620 and 900 pixels, leaving about 520 for the right
            /// pane. Example: width 1300 gives 780; width 1000 gives 620; width 1600 gives 900.
            /// </summary>
            internal void ApplyMainSplitDistance()
            {
                // The dialog can be closed while a deferred call is still queued, and the split
                // cannot be laid out before its handle exists, so both cases return early.
                if (form.IsDisposed || mainSplit.IsDisposed || !mainSplit.IsHandleCreated)
                {
                    return;
                }

                int distance = Math.Min(900, Math.Max(620, mainSplit.ClientSize.Width - 520));
                SetSplitterDistanceSafe(mainSplit, distance);
            }

            internal void MainSplit_SizeChanged(object? sender, EventArgs e)
            {
                if (!form.IsDisposed && form.IsHandleCreated)
                {
                    // BeginInvoke queues the call to run after the current size-change handling
                    // returns, instead of setting the distance in the middle of the resize.
                    form.BeginInvoke(new Action(ApplyMainSplitDistance));
                }
            }

            internal void MainSplit_Refresh(object? sender, EventArgs e)
            {
                ApplyMainSplitDistance();
            }

            /// <summary>
            /// Only one card is highlighted at a time: the previous card goes back to white before
            /// the new one is tinted, and the detail labels show the new item.
            /// </summary>
            internal void SelectSpecialCard(SpecialCharacterItem item, Panel card)
            {
                if (selectedSpecialCard is not null)
                {
                    selectedSpecialCard.BackColor = Color.White;
                }

                selectedSpecial = item;
                selectedSpecialCard = card;
                selectedSpecialCard.BackColor = Color.FromArgb(224, 240, 255);
                selectedSymbol.Text = item.Symbol;
                selectedName.Text = item.Display;
                selectedDescription.Text = item.Description;
                selectedPreview.Text = item.Preview;
            }

            /// <summary>
            /// Walks the whole child tree that exists at call time. Controls added later get no
            /// handler, and each call adds another handler, so it should run once per card after
            /// its content is built.
            /// </summary>
            internal void HookCharacterSelectionEvents(Control control, SpecialCharacterItem item, Panel card)
            {
                control.Click += (_, _) => SelectSpecialCard(item, card);
                foreach (Control child in control.Controls)
                {
                    HookCharacterSelectionEvents(child, item, card);
                }
            }

            /// <summary>
            /// Builds a fixed 158x104 card: the symbol fills the top 52 percent, and the display
            /// name and preview text take two 24-pixel rows. The item is also kept in Tag.
            /// </summary>
            internal Panel CreateCard(SpecialCharacterItem item)
            {
                var card = new Panel
                {
                    Width = 158,
                    Height = 104,
                    Margin = new Padding(6),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White,
                    Cursor = Cursors.Hand,
                    Tag = item
                };

                var content = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = new Padding(6)
                };
                content.RowStyles.Add(new RowStyle(SizeType.Percent, 52f));
                content.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
                content.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));

                var symbol = new Label
                {
                    Text = item.Symbol,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                    AutoEllipsis = true
                };
                var name = new Label
                {
                    Text = item.Display,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 8.6f, FontStyle.Bold),
                    AutoEllipsis = true
                };
                var preview = new Label
                {
                    Text = item.Preview,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Consolas", 8f),
                    ForeColor = Color.FromArgb(80, 80, 80),
                    AutoEllipsis = true
                };

                content.Controls.Add(symbol, 0, 0);
                content.Controls.Add(name, 0, 1);
                content.Controls.Add(preview, 0, 2);
                card.Controls.Add(content);

                // TableLayoutPanel and Label children must also route their clicks to the card itself.
                HookCharacterSelectionEvents(card, item, card);
                return card;
            }

            /// <summary>
            /// Prefers the working profile's own template and otherwise falls back to the main
            /// form's current one; returns null only when neither exists. The result has the active
            /// output mappings and the first-home X/Y offsets applied.
            /// </summary>
            internal LabelTemplate? GetTargetedTemplate(LabelType targetType)
            {
                var template = targetType == LabelType.Product
                    ? (working.ProductTemplate ?? owner._productTemplate)
                    : (working.BoxTemplate ?? owner._boxTemplate);

                if (template is null)
                {
                    return null;
                }

                // Workspace mappings win only when non-empty; an empty or missing workspace falls
                // back to the profile's OutputMappings.
                var mappings = working.OutputWorkspace?.Mappings is { Count: > 0 }
                    ? working.OutputWorkspace.Mappings
                    : working.OutputMappings;

                return ApplyFirstHomeToTemplate(
                    ApplyOutputMappingsToTemplate(template, mappings, targetType),
                    firstX.Value,
                    firstY.Value);
            }

            /// <summary>
            /// Builds the name-to-value columns that feed a preview row. Keys are case-insensitive
            /// and trimmed, so "Lot" and " LOT " collide and the item with the higher SortOrder
            /// overwrites the earlier one.
            /// </summary>
            internal IReadOnlyDictionary<string, string> GetLiveSpecialDataPoolColumns(bool product)
            {
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var item in (working.OutputWorkspace?.PoolItems ?? new List<OutputDataPoolItem>()).OrderBy(x => x.SortOrder))
                {
                    // Validate runs before the filters so they read the item's validated state.
                    item.Validate();
                    // Hidden, invisible and Ascii-kind items never appear as preview columns.
                    if (item.PoolHidden || !item.Visible || item.OutputKind == OutputFieldKind.Ascii) continue;

                    // An item marked Both counts for both the product label and the box label.
                    bool appliesToSelectedLabel = product
                        ? item.Target == ExcelColumnTarget.Product || item.Target == ExcelColumnTarget.Both
                        : item.Target == ExcelColumnTarget.Box || item.Target == ExcelColumnTarget.Both;

                    if (!appliesToSelectedLabel) continue;

                    // The column name falls back from DisplayName to ColumnLetter to the Kind enum
                    // name, depending on which is blank.
                    var name = string.IsNullOrWhiteSpace(item.DisplayName)
                        ? (string.IsNullOrWhiteSpace(item.ColumnLetter) ? item.Kind.ToString() : item.ColumnLetter)
                        : item.DisplayName;

                    values[name.Trim()] = GetDataPoolDisplayValue(item);
                }

                // When the pool gives nothing, for example an older profile without a workspace,
                // the mappings are used instead. Their field names are used as keys without
                // trimming, and a static value wins over the sample value.
                if (values.Count == 0)
                {
                    foreach (var mapping in (working.OutputWorkspace?.Mappings is { Count: > 0 }
                            ? working.OutputWorkspace.Mappings
                            : working.OutputMappings)
                        .Where(x => product ? x.AppliesToProduct : x.AppliesToBox)
                        .OrderBy(x => x.SortOrder))
                    {
                        if (mapping.PoolHidden || !mapping.Visible || mapping.OutputKind == OutputFieldKind.Ascii) continue;
                        values[mapping.EffectiveFieldName] = !string.IsNullOrEmpty(mapping.EffectiveStaticValue)
                            ? mapping.EffectiveStaticValue
                            : mapping.SampleValue;
                    }
                }

                return values;
            }

            /// <summary>
            /// Redraws both previews from the current profile. An empty pool clears that surface, a
            /// null template leaves it untouched, and otherwise a sample row is built from the pool
            /// and shown with no element selected.
            /// </summary>
            internal void RefreshPreview()
            {
                var productPool = GetLiveSpecialDataPoolColumns(true);
                var boxPool = GetLiveSpecialDataPoolColumns(false);

                var productTemplate = GetTargetedTemplate(LabelType.Product);
                if (productTemplate is not null && productPool.Count == 0)
                {
                    productPreviewSurface.ClearTemplate(string.Empty);
                }
                else if (productTemplate is not null)
                {
                    // Each FirstNonEmpty call tries the listed pool keys in order, so differently
                    // named columns can fill the same row field. The full pool is also attached as
                    // ExtraFields for elements bound to other names.
                    var previewRow = new ProductLabelRow(
                        FirstNonEmpty(productPool, "No", "Sıra", "Sira", productPool.Count > 0 ? "ÖNİZLEME" : string.Empty),
                        FirstNonEmpty(productPool, "DataMatrix", "HamKod", "ProductRawData", "KIZ", "КИЗ", string.Empty),
                        FirstNonEmpty(productPool, "ProductCode", "ÜrünKodu", "Kod", "GTIN", string.Empty),
                        FirstNonEmpty(productPool, "ProductionDate", "MFG", "PRD", string.Empty),
                        FirstNonEmpty(productPool, "ExpireDate", "EXP", "SKT", string.Empty),
                        0,
                        string.Empty)
                    {
                        LinkedBoxRawData = FirstNonEmpty(productPool, "LinkedBoxRawData", "BoxRawData", "KoliHamKod", string.Empty),
                        ExtraFields = productPool
                    }.NormalizeRawData();
                    productPreviewSurface.SetTemplate(productTemplate, previewRow);
                    productPreviewSurface.SelectElement(null);
                }

                var boxTemplate = GetTargetedTemplate(LabelType.Box);
                if (boxTemplate is not null && boxPool.Count == 0)
                {
                    boxPreviewSurface.ClearTemplate(string.Empty);
                }
                else if (boxTemplate is not null)
                {
                    // The box row takes only a sequence value and a barcode or raw-data value from
                    // the pool; everything else reaches the template through ExtraFields.
                    var previewRow = new BoxLabelRow(
                        FirstNonEmpty(boxPool, "No", "Sıra", "Sira", boxPool.Count > 0 ? "ÖNİZLEME" : string.Empty),
                        FirstNonEmpty(boxPool, "Barkod", "Barcode", "BoxRawData", "KoliHamKod", "KITU", "КИТУ", string.Empty),
                        0,
                        string.Empty)
                    {
                        ExtraFields = boxPool
                    }.NormalizeRawData();
                    boxPreviewSurface.SetTemplate(boxTemplate, previewRow);
                    boxPreviewSurface.SelectElement(null);
                }

                // The summary prefers the unsaved name in the textbox over the stored profile
                // name, and counts OutputMappings rather than the workspace mappings.
                previewSummary.Text = $"Profil: {(string.IsNullOrWhiteSpace(profileName.Text) ? working.ProfileName : profileName.Text.Trim())} | Dosya: {GetExcelSourceModeDisplay(IndexToExcelSourceMode(sourceMode.SelectedIndex))} | Çıktı eşleştirme: {working.OutputMappings.Count}";
            }

            /// <summary>
            /// Appends a special symbol to the profile's data pool as a visible Field-kind item.
            /// Control-action symbols become FunctionCode items and all others Static. SortOrder is
            /// count+1, so the new item sorts last.
            /// </summary>
            internal void AddSpecialToDataPool(SpecialCharacterItem item, ExcelColumnTarget target)
            {
                working.OutputWorkspace ??= new OutputWorkspaceState();
                var model = new OutputDataPoolItem
                {
                    PoolItemId = Guid.NewGuid().ToString("N"),
                    Kind = IsActionControlSymbol(item) ? OutputDataPoolItemKind.FunctionCode : OutputDataPoolItemKind.Static,
                    SourceRole = "Özel Karakterler",
                    ColumnIndex = -1,
                    ColumnLetter = string.Empty,
                    DisplayName = item.Display,
                    SampleValue = item.StandaloneValue,
                    RawValue = item.StandaloneValue,
                    Target = target,
                    OutputKind = OutputFieldKind.Field,
                    BarcodeType = BarcodeType.None,
                    Visible = true,
                    IncludeInCode = false,
                    ManualText = item.StandaloneValue,
                    SymbolKey = item.Symbol,
                    SortOrder = working.OutputWorkspace.PoolItems.Count + 1
                };
                model.Validate();
                working.OutputWorkspace.PoolItems.Add(model);
                // Mappings are rebuilt from the whole pool, leaving out hidden items and those
                // with no target. OutputMappings is then rebuilt from the results of CloneMapping,
                // so both lists change together.
                working.OutputWorkspace.Mappings = working.OutputWorkspace.PoolItems
                    .Where(x => !x.PoolHidden && x.Target != ExcelColumnTarget.None)
                    .Select(x => x.ToMapping()).ToList();
                working.OutputMappings = working.OutputWorkspace.Mappings.Select(CloneMapping).ToList();
                owner.Log("ÖZEL sembol profil veri havuzuna eklendi: " + item.Display + " => " + ColumnTargetDisplayText(target));
            }

            /// <summary>
            /// Lists saved profiles sorted case-insensitively. The working profile is reselected
            /// only on an exact match, since Items.Contains compares strings with their default
            /// equality.
            /// </summary>
            internal void RefreshProfileCombo()
            {
                profileCombo.Items.Clear();
                foreach (var profile in owner._specialProfileDocument.Profiles.OrderBy(x => x.ProfileName, StringComparer.OrdinalIgnoreCase))
                {
                    profileCombo.Items.Add(profile.ProfileName);
                }

                if (!string.IsNullOrWhiteSpace(working.ProfileName) && profileCombo.Items.Contains(working.ProfileName))
                {
                    profileCombo.SelectedItem = working.ProfileName;
                }
            }

            /// <summary>
            /// Writes the dialog controls and the main form's print settings into working before it
            /// is saved. A blank name keeps the previous one, the start row is floored at 1, and
            /// direction falls back to "N" when nothing is selected.
            /// </summary>
            internal void ApplyUi()
            {
                working.ProfileName = string.IsNullOrWhiteSpace(profileName.Text) ? working.ProfileName : profileName.Text.Trim();
                working.SourceMode = IndexToExcelSourceMode(sourceMode.SelectedIndex);
                working.ProductSourcePath = productPath.Text.Trim();
                working.BoxSourcePath = boxPath.Text.Trim();
                working.DataStartRowNumber = Math.Max(1, (int)dataStartRow.Value);
                working.PrintSpeedIps = (int)owner._speedNumber.Value;
                working.Darkness = (int)owner._darknessNumber.Value;
                working.PrintDirection = owner._directionCombo.SelectedItem?.ToString() ?? "N";
                working.GridVisible = owner._gridCheck.Checked;
                working.ZoomPercent = (int)owner._zoomNumber.Value;
                working.SavedBy = owner._session.UserName;
                working.SavedAtUtc = DateTimeOffset.UtcNow;
                // Templates are rebuilt from the main form's current templates with the first-home
                // offsets, not from the profile's stored templates.
                working.ProductTemplate = ApplyFirstHomeToTemplate(owner._productTemplate, firstX.Value, firstY.Value);
                working.BoxTemplate = ApplyFirstHomeToTemplate(owner._boxTemplate, firstX.Value, firstY.Value);
                working.OutputWorkspace ??= new OutputWorkspaceState();
                working.OutputWorkspace.DataStartRowNumber = working.DataStartRowNumber;
                // Here the workspace mappings are copied from OutputMappings, the opposite
                // direction to AddSpecialToDataPool; a null list yields an empty one.
                working.OutputWorkspace.Mappings = (working.OutputMappings ?? new List<DynamicOutputColumnMapping>()).Select(CloneMapping).ToList();
                working.OutputWorkspace.SavedAtUtc = DateTimeOffset.UtcNow;
            }

            /// <summary>
            /// These predicates compare case-insensitively against the working profile;
            /// MatchesExistingProfileId uses the same comparison as MatchesProfileId.
            /// </summary>
            internal bool MatchesProfileId(SpecialPrintProfile x)
            {
                return string.Equals(x.ProfileId, working.ProfileId, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesProfileName(SpecialPrintProfile x)
            {
                return string.Equals(x.ProfileName, working.ProfileName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesExistingProfileId(SpecialPrintProfile x)
            {
                return string.Equals(x.ProfileId, working.ProfileId, StringComparison.OrdinalIgnoreCase);
            }

            internal void ProfileName_TextChanged(object? sender, EventArgs e)
            {
                RefreshPreview();
            }

            internal void SourceMode_SelectedIndexChanged(object? sender, EventArgs e)
            {
                RefreshPreview();
            }

            /// <summary>
            /// Keeps the profile, its workspace and the main form's own start-row control in step.
            /// The main control's value is clamped into its own range, which may differ from this
            /// dialog's.
            /// </summary>
            internal void DataStartRow_ValueChanged(object? sender, EventArgs e)
            {
                working.DataStartRowNumber = Math.Max(1, (int)dataStartRow.Value);
                working.OutputWorkspace ??= new OutputWorkspaceState();
                working.OutputWorkspace.DataStartRowNumber = working.DataStartRowNumber;
                owner._dataStartRowNumber.Value = ClampDecimal(working.DataStartRowNumber, owner._dataStartRowNumber.Minimum, owner._dataStartRowNumber.Maximum);
                RefreshPreview();
            }

            internal void CustomText_TextChanged(object? sender, EventArgs e)
            {
                RefreshPreview();
            }

            internal void FirstHome_ValueChanged(object? sender, EventArgs e)
            {
                RefreshPreview();
            }

            /// <summary>
            /// A blank entry or a cancelled prompt leaves everything unchanged. Otherwise a new
            /// snapshot replaces working and the controls are reloaded from it.
            /// </summary>
            internal void NewProfile_Click(object? sender, EventArgs e)
            {
                var entered = PromptTextDialog.ShowDialog(form, "Yeni Profil", "Profil adı", "Yeni Profil");
                if (string.IsNullOrWhiteSpace(entered)) return;

                working = owner.CreateCurrentSpecialProfileSnapshot(entered.Trim(), null);
                profileName.Text = working.ProfileName;
                sourceMode.SelectedIndex = ExcelSourceModeToIndex(working.SourceMode);
                productPath.Text = working.ProductSourcePath;
                boxPath.Text = working.BoxSourcePath;
                dataStartRow.Value = ClampDecimal(Math.Max(1, working.DataStartRowNumber), dataStartRow.Minimum, dataStartRow.Maximum);
                // First-home offsets are read back from the product template's physical print
                // offsets, defaulting to 0 and clamped to the controls' ranges.
                firstX.Value = ClampDecimal(working.ProductTemplate?.PhysicalPrintOffsetXMm ?? 0M, firstX.Minimum, firstX.Maximum);
                firstY.Value = ClampDecimal(working.ProductTemplate?.PhysicalPrintOffsetYMm ?? 0M, firstY.Minimum, firstY.Maximum);
                RefreshPreview();
            }
        }
    }
}
