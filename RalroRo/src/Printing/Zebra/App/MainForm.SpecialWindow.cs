using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// MainForm.PreviewLayoutAndSpecialScope.cs and MainForm.SpecialSetupDialogHandlers.cs hold the
    /// two halves of this closure.
    /// </summary>
    private sealed partial class SpecialSetupDialogScope
    {
        internal void AddSelectedSpecialToDataPool(SpecialCharacterItem? item, ExcelColumnTarget target)
        {
            if (item is not null)
            {
                AddSpecialToDataPool(item, target);
            }
        }
    }

    /// <summary>
    /// The ÖZEL window (opened after the special password): dynamic profiles (source files, data
    /// start row, first-label home, output columns), special characters and free text for the
    /// label, and live ÜRÜN/KOLİ previews of the working profile.
    /// </summary>
    private async Task OpenSpecialWindowAsync()
    {
        await ReloadSpecialProfileDocumentSafeAsync().ConfigureAwait(true);
        var working = _activeSpecialProfile is not null
            ? CloneSpecialProfile(_activeSpecialProfile)
            : CreateCurrentSpecialProfileSnapshot(string.IsNullOrWhiteSpace(_editorSettings.LastDynamicProfileName) ? "Yeni Profil" : _editorSettings.LastDynamicProfileName, null);

        using var form = new Form
        {
            Text = "ÖZEL - Dinamik Profil / Özel Karakterler",
            Width = 1320,
            Height = 820,
            MinimumSize = new Size(1100, 700),
            StartPosition = FormStartPosition.CenterParent,
            Font = new Font("Segoe UI", 9.5f)
        };
        var scope = new SpecialSetupDialogScope
        {
            owner = this,
            form = form,
            working = working,
            mainSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical },
            profileCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill },
            profileName = new TextBox { Dock = DockStyle.Fill, Text = working.ProfileName },
            sourceMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill },
            productPath = new TextBox { Dock = DockStyle.Fill, Text = working.ProductSourcePath },
            boxPath = new TextBox { Dock = DockStyle.Fill, Text = working.BoxSourcePath },
            dataStartRow = NumberBox(1, 999999, Math.Max(1, working.DataStartRowNumber), 0, 90),
            firstX = NumberBox(-100, 100, ClampDecimal(working.ProductTemplate?.PhysicalPrintOffsetXMm ?? 0m, -100, 100), 2, 90),
            firstY = NumberBox(-100, 100, ClampDecimal(working.ProductTemplate?.PhysicalPrintOffsetYMm ?? 0m, -100, 100), 2, 90),
            customText = new TextBox { Dock = DockStyle.Fill },
            selectedSymbol = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 20f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter },
            selectedName = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f, FontStyle.Bold) },
            selectedDescription = new Label { Dock = DockStyle.Fill, AutoEllipsis = true },
            selectedPreview = new TextBox { Dock = DockStyle.Fill, ReadOnly = true },
            productPreviewSurface = CreatePreviewSurface(),
            boxPreviewSurface = CreatePreviewSurface(),
            previewSummary = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) }
        };
        // Index order is the one ExcelSourceModeToIndex / IndexToExcelSourceMode use.
        foreach (var index in Enumerable.Range(0, 4))
        {
            scope.sourceMode.Items.Add(GetExcelSourceModeDisplay(IndexToExcelSourceMode(index)));
        }

        scope.sourceMode.SelectedIndex = ExcelSourceModeToIndex(working.SourceMode);
        scope.RefreshProfileCombo();

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildSpecialProfileTab(scope));
        tabs.TabPages.Add(BuildSpecialCharactersTab(scope));
        scope.mainSplit.Panel1.Controls.Add(tabs);

        var previews = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        previews.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        previews.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        previews.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        previews.Controls.Add(scope.previewSummary, 0, 0);
        previews.Controls.Add(CreateCenteredLabelFrame("ÜRÜN önizleme", scope.productPreviewSurface), 0, 1);
        previews.Controls.Add(CreateCenteredLabelFrame("KOLİ önizleme", scope.boxPreviewSurface), 0, 2);
        scope.mainSplit.Panel2.Controls.Add(previews);
        form.Controls.Add(scope.mainSplit);

        scope.profileCombo.SelectionChangeCommitted += scope.OnProfileSelected;
        scope.profileName.TextChanged += scope.ProfileName_TextChanged;
        scope.sourceMode.SelectedIndexChanged += scope.SourceMode_SelectedIndexChanged;
        scope.dataStartRow.ValueChanged += scope.DataStartRow_ValueChanged;
        scope.customText.TextChanged += scope.CustomText_TextChanged;
        scope.firstX.ValueChanged += scope.FirstHome_ValueChanged;
        scope.firstY.ValueChanged += scope.FirstHome_ValueChanged;
        scope.mainSplit.SizeChanged += scope.MainSplit_SizeChanged;
        form.Shown += scope.MainSplit_Refresh;
        form.Shown += (_, _) => scope.RefreshPreview();
        form.ShowDialog(this);
    }

    private static TabPage BuildSpecialProfileTab(SpecialSetupDialogScope scope)
    {
        var tab = CreateTab("Profil / Kaynak");
        var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, AutoSize = true };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));

        Button MakeSmallButton(string text, EventHandler onClick)
        {
            var button = new Button { Text = text, Dock = DockStyle.Fill, Height = 30 };
            button.Click += onClick;
            return button;
        }

        AddPositionRow(grid, 0, 0, "Kayıtlı profil", scope.profileCombo);
        grid.Controls.Add(MakeSmallButton("Yeni Profil", scope.NewProfile_Click), 2, 0);
        AddPositionRow(grid, 1, 0, "Profil adı", scope.profileName);
        AddPositionRow(grid, 2, 0, "Excel dosya yapısı", scope.sourceMode);
        AddPositionRow(grid, 3, 0, "Ürün dosyası", scope.productPath);
        grid.Controls.Add(MakeSmallButton("Seç...", scope.OnBrowseProductClick), 2, 3);
        AddPositionRow(grid, 4, 0, "Koli dosyası", scope.boxPath);
        grid.Controls.Add(MakeSmallButton("Seç...", scope.OnBrowseBoxClick), 2, 4);
        AddPositionRow(grid, 5, 0, "Veri başlangıç satırı", scope.dataStartRow);
        AddPositionRow(grid, 6, 0, "İlk etiket X (mm)", scope.firstX);
        AddPositionRow(grid, 7, 0, "İlk etiket Y (mm)", scope.firstY);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 8, 0, 0) };
        foreach (var (text, handler) in new (string, EventHandler)[]
                 {
                     ("Çıktı / Tanıt...", scope.OnOutputDefinitionClick),
                     ("Kaydet", scope.OnSaveProfileClick),
                     ("Yeni Olarak Kaydet", scope.OnSaveProfileAsNewClick),
                     ("Profili Sil", scope.OnDeleteProfileClick),
                     ("TUVAL / BASKI 0 NOKTASI...", scope.OnOriginCalibrationClick)
                 })
        {
            var button = new Button { Text = text, AutoSize = true, Height = 32, Margin = new Padding(4) };
            button.Click += handler;
            actions.Controls.Add(button);
        }

        tab.Controls.Add(actions);
        tab.Controls.Add(grid);
        return tab;
    }

    private static TabPage BuildSpecialCharactersTab(SpecialSetupDialogScope scope)
    {
        var tab = CreateTab("Özel Karakterler");
        var cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true };
        Panel? firstCard = null;
        SpecialCharacterItem? firstItem = null;
        foreach (var item in GetSpecialCharacterItems())
        {
            var card = scope.CreateCard(item);
            cards.Controls.Add(card);
            firstCard ??= card;
            firstItem ??= item;
        }

        var detail = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 250, ColumnCount = 2, RowCount = 6 };
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        detail.Controls.Add(scope.selectedSymbol, 0, 0);
        detail.SetRowSpan(scope.selectedSymbol, 2);
        detail.Controls.Add(scope.selectedName, 1, 0);
        detail.Controls.Add(scope.selectedDescription, 1, 1);
        detail.Controls.Add(CreateTopGroupLabel("Önizleme"), 0, 2);
        detail.Controls.Add(scope.selectedPreview, 1, 2);

        var specialActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
        foreach (var (text, handler) in new (string, EventHandler)[]
                 {
                     ("Seçili metne ekle", scope.OnInsertSpecialIntoTextClick),
                     ("Sade eleman ekle", scope.OnAddStandaloneSpecialClick),
                     ("Ürün sütununa ata", scope.OnAssignSpecialToProductColumnClick),
                     ("Koli sütununa ata", scope.OnAssignSpecialToBoxColumnClick),
                     ("İkisine ata", scope.OnAssignSpecialToBothColumnsClick)
                 })
        {
            var button = new Button { Text = text, AutoSize = true, Height = 30, Margin = new Padding(3) };
            button.Click += handler;
            specialActions.Controls.Add(button);
        }

        detail.Controls.Add(specialActions, 0, 3);
        detail.SetColumnSpan(specialActions, 2);
        detail.Controls.Add(CreateTopGroupLabel("Manuel metin"), 0, 4);
        detail.Controls.Add(scope.customText, 1, 4);
        var customActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
        foreach (var (text, handler) in new (string, EventHandler)[]
                 {
                     ("Metni seçili metne ekle", scope.OnInsertCustomTextClick),
                     ("Metni sade eleman ekle", scope.OnAddStandaloneCustomTextClick)
                 })
        {
            var button = new Button { Text = text, AutoSize = true, Height = 30, Margin = new Padding(3) };
            button.Click += handler;
            customActions.Controls.Add(button);
        }

        detail.Controls.Add(customActions, 0, 5);
        detail.SetColumnSpan(customActions, 2);

        tab.Controls.Add(cards);
        tab.Controls.Add(detail);
        // A character is always selected, so the action buttons never act on nothing.
        if (firstItem is not null && firstCard is not null)
        {
            scope.SelectSpecialCard(firstItem, firstCard);
        }

        return tab;
    }
}
