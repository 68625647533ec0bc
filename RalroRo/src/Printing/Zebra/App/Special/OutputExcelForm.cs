using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.App.Special;

/// <summary>
/// ÖZEL / Çıktı / Tanıt: lists the columns of the loaded Excel/CSV files as data pool items and
/// lets the user send each to the product label, the box label or both, with its output kind and
/// template element. On OK, Workspace holds every pool item and Mappings the ones in use.
/// </summary>
public sealed class OutputExcelForm : Form
{
    private static readonly (ExcelColumnTarget Target, string Text)[] Targets =
    {
        (ExcelColumnTarget.None, "Kullanma"),
        (ExcelColumnTarget.Product, "Ürün"),
        (ExcelColumnTarget.Box, "Koli"),
        (ExcelColumnTarget.ProductAndBox, "Ürün + Koli")
    };

    private readonly string _productPath;
    private readonly string _boxPath;
    private readonly ExcelSourceMode _sourceMode;
    private readonly LabelTemplate? _productTemplate;
    private readonly LabelTemplate? _boxTemplate;
    private readonly Func<LabelType, LabelTemplate, ILabelRow, Task> _printTestLabelAsync;
    private readonly Func<LabelType, ILabelRow?> _firstActualRow;
    private readonly OutputWorkspaceState _source;
    private readonly List<OutputDataPoolItem> _items;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
    private readonly NumericUpDown _dataStartRow = new() { Minimum = 1, Maximum = 999999, Width = 90 };
    private readonly Label _statusLabel = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };

    public OutputExcelForm(
        string? productSourcePath,
        string? boxSourcePath,
        ExcelSourceMode sourceMode,
        IEnumerable<DynamicOutputColumnMapping>? mappings,
        IEnumerable<string> templateElementIds,
        LabelTemplate? productTemplate,
        LabelTemplate? boxTemplate,
        OutputWorkspaceState? workspace,
        Func<LabelType, LabelTemplate, ILabelRow, Task> printTestLabelAsync,
        int dataStartRowNumber,
        Func<LabelType, ILabelRow?> firstActualRow)
    {
        _productPath = productSourcePath ?? string.Empty;
        _boxPath = boxSourcePath ?? string.Empty;
        _sourceMode = sourceMode;
        _productTemplate = productTemplate;
        _boxTemplate = boxTemplate;
        _printTestLabelAsync = printTestLabelAsync ?? throw new ArgumentNullException(nameof(printTestLabelAsync));
        _firstActualRow = firstActualRow ?? throw new ArgumentNullException(nameof(firstActualRow));
        _source = workspace ?? new OutputWorkspaceState();
        // The stored pool is edited in copies; with no pool yet, it is rebuilt from the mappings.
        _items = (_source.PoolItems ?? new List<OutputDataPoolItem>()).Count > 0
            ? _source.PoolItems.Select(CopyItem).ToList()
            : (mappings ?? Enumerable.Empty<DynamicOutputColumnMapping>()).Select(FromMapping).ToList();
        _dataStartRow.Value = Math.Clamp(dataStartRowNumber, 1, 999999);
        Text = "ÖZEL / Çıktı / Tanıt";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 560);
        MinimumSize = new Size(760, 420);
        Font = new Font("Segoe UI", 9.5f);
        BuildUi(templateElementIds ?? Enumerable.Empty<string>());
        Shown += async (_, _) => await LoadColumnsAsync().ConfigureAwait(true);
    }

    public List<DynamicOutputColumnMapping> Mappings { get; private set; } = new();
    public OutputWorkspaceState Workspace { get; private set; } = new();
    public int DataStartRowNumber => (int)_dataStartRow.Value;

    private void BuildUi(IEnumerable<string> elementIds)
    {
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(8), WrapContents = true };
        top.Controls.Add(new Label { AutoSize = true, Padding = new Padding(0, 6, 12, 0), Text = "Ürün: " + DisplayPath(_productPath) + "   Koli: " + DisplayPath(_boxPath) + "   Yapı: " + SourceModeText(_sourceMode) });
        top.Controls.Add(new Label { AutoSize = true, Padding = new Padding(0, 6, 4, 0), Text = "Veri başlangıç satırı" });
        top.Controls.Add(_dataStartRow);
        var reload = new Button { Text = "Sütunları Oku", AutoSize = true };
        reload.Click += async (_, _) => await LoadColumnsAsync().ConfigureAwait(true);
        top.Controls.Add(reload);

        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Letter", HeaderText = "Sütun", ReadOnly = true, FillWeight = 40 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Role", HeaderText = "Kaynak", ReadOnly = true, FillWeight = 55 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Alan adı", FillWeight = 110 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sample", HeaderText = "Örnek", ReadOnly = true, FillWeight = 150 });
        var target = new DataGridViewComboBoxColumn { Name = "Target", HeaderText = "Hedef", FillWeight = 80 };
        target.Items.AddRange(Targets.Select(x => (object)x.Text).ToArray());
        _grid.Columns.Add(target);
        var kind = new DataGridViewComboBoxColumn { Name = "Kind", HeaderText = "Çıktı türü", FillWeight = 80 };
        // Distinct values, so a second name of one kind is listed once.
        kind.Items.AddRange(Enum.GetValues(typeof(OutputFieldKind)).Cast<OutputFieldKind>().Distinct().Select(x => (object)x.ToString()).ToArray());
        _grid.Columns.Add(kind);
        var element = new DataGridViewComboBoxColumn { Name = "Element", HeaderText = "Şablon öğesi", FillWeight = 110 };
        // Ids already stored in the pool stay selectable even when the current templates lack them.
        element.Items.AddRange(new[] { string.Empty }.Concat(elementIds).Concat(_items.Select(x => x.TemplateElementId)).Where(x => x is not null).Distinct(StringComparer.Ordinal).Cast<object>().ToArray());
        _grid.Columns.Add(element);
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Visible", HeaderText = "Görünür", FillWeight = 45 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "InCode", HeaderText = "Koda dahil", FillWeight = 50 });
        _grid.DataError += (_, e) => e.ThrowException = false;

        var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 48, ColumnCount = 2, Padding = new Padding(6) };
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var ok = new Button { Text = "Kaydet", Width = 100, Height = 32 };
        var cancel = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Width = 90, Height = 32 };
        var boxTest = new Button { Text = "Koli Test", Width = 95, Height = 32 };
        var productTest = new Button { Text = "Ürün Test", Width = 95, Height = 32 };
        ok.Click += (_, _) => Accept();
        productTest.Click += async (_, _) => await PrintTestAsync(LabelType.Product, _productTemplate).ConfigureAwait(true);
        boxTest.Click += async (_, _) => await PrintTestAsync(LabelType.Box, _boxTemplate).ConfigureAwait(true);
        buttons.Controls.AddRange(new Control[] { ok, cancel, boxTest, productTest });
        bottom.Controls.Add(_statusLabel, 0, 0);
        bottom.Controls.Add(buttons, 1, 0);
        CancelButton = cancel;

        Controls.Add(_grid);
        Controls.Add(top);
        Controls.Add(bottom);
        FillGrid();
    }

    /// <summary>
    /// Adds every non-empty column of the source files that the pool does not hold yet and
    /// refreshes the samples of those it does. Columns are matched by file role and column index.
    /// </summary>
    private async Task LoadColumnsAsync()
    {
        ReadGrid();
        var service = new CsvXlsxImportService();
        var sources = new List<(string Role, string Path)>();
        if (_sourceMode != ExcelSourceMode.BoxOnly && !string.IsNullOrWhiteSpace(_productPath)) sources.Add(("Product", _productPath));
        if (_sourceMode is ExcelSourceMode.SeparateFiles or ExcelSourceMode.BoxOnly && !string.IsNullOrWhiteSpace(_boxPath)) sources.Add(("Box", _boxPath));
        if (sources.Count == 0)
        {
            _statusLabel.Text = "Sütun okumak için önce ürün/koli dosyası seçin.";
            return;
        }

        try
        {
            var added = 0;
            foreach (var (role, path) in sources)
            {
                var columns = await service.PreviewColumnsAsync(path, null, 5, DataStartRowNumber).ConfigureAwait(true);
                foreach (var column in columns)
                {
                    var item = _items.FirstOrDefault(x => x.Kind == OutputDataPoolItemKind.ExcelColumn && x.ColumnIndex == column.ColumnIndex && string.Equals(x.SourceRole, role, StringComparison.OrdinalIgnoreCase));
                    if (item is null)
                    {
                        item = new OutputDataPoolItem
                        {
                            Kind = OutputDataPoolItemKind.ExcelColumn,
                            SourceRole = role,
                            ColumnIndex = column.ColumnIndex,
                            ColumnLetter = column.ColumnLetter,
                            DisplayName = string.IsNullOrWhiteSpace(column.HeaderValue) ? column.ColumnLetter : column.HeaderValue.Trim(),
                            SortOrder = _items.Count
                        };
                        _items.Add(item);
                        added++;
                    }

                    item.SampleValue = column.FirstValue;
                    item.RawValue = column.FirstValue;
                }
            }

            FillGrid();
            _statusLabel.Text = $"Sütunlar okundu. Yeni: {added}, toplam alan: {_items.Count}";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Sütunlar okunamadı: " + ex.Message;
        }
    }

    private void FillGrid()
    {
        _grid.Rows.Clear();
        foreach (var item in _items)
        {
            var index = _grid.Rows.Add(item.ColumnLetter, item.SourceRole, item.DisplayName, item.SampleValue, Targets.FirstOrDefault(x => x.Target == item.Target).Text ?? Targets[0].Text, item.OutputKind.ToString(), item.TemplateElementId ?? string.Empty, item.Visible, item.IncludeInCode);
            _grid.Rows[index].Tag = item;
        }
    }

    /// <summary>
    /// Copies the grid cells back into the pool items; a blank name falls back to the column
    /// letter when the item is validated.
    /// </summary>
    private void ReadGrid()
    {
        _grid.EndEdit();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Tag is not OutputDataPoolItem item) continue;
            item.DisplayName = Convert.ToString(row.Cells["Name"].Value)?.Trim() ?? string.Empty;
            var targetText = Convert.ToString(row.Cells["Target"].Value);
            item.Target = Targets.FirstOrDefault(x => x.Text == targetText).Target;
            item.OutputKind = Enum.TryParse<OutputFieldKind>(Convert.ToString(row.Cells["Kind"].Value), out var kind) ? kind : OutputFieldKind.Text;
            item.TemplateElementId = Convert.ToString(row.Cells["Element"].Value) ?? string.Empty;
            item.Visible = row.Cells["Visible"].Value is true;
            item.IncludeInCode = row.Cells["InCode"].Value is true;
            item.Validate();
        }
    }

    private void Accept()
    {
        ReadGrid();
        var mappings = _items.Where(x => !x.PoolHidden && x.Target != ExcelColumnTarget.None).Select(x => x.ToMapping()).ToList();
        Workspace = new OutputWorkspaceState
        {
            PoolItems = _items,
            Mappings = mappings,
            Counters = _source.Counters ?? new List<CounterDefinition>(),
            Symbols = _source.Symbols ?? new List<SymbolDefinition>(),
            DataStartRowNumber = DataStartRowNumber,
            SavedAtUtc = DateTimeOffset.UtcNow
        };
        Mappings = mappings;
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Test prints go through the caller, which holds the licence and printer checks; only a real
    /// loaded row is ever sent.
    /// </summary>
    private async Task PrintTestAsync(LabelType labelType, LabelTemplate? template)
    {
        if (template is null)
        {
            _statusLabel.Text = (labelType == LabelType.Product ? "Ürün" : "Koli") + " şablonu yok.";
            return;
        }

        try
        {
            var row = _firstActualRow(labelType);
            if (row is null)
            {
                _statusLabel.Text = "Test için önce gerçek bir veri dosyası yükleyin.";
                return;
            }

            await _printTestLabelAsync(labelType, template, row).ConfigureAwait(true);
            _statusLabel.Text = (labelType == LabelType.Product ? "Ürün" : "Koli") + " test etiketi gönderildi.";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Test baskı yapılamadı: " + ex.Message;
        }
    }

    private static string SourceModeText(ExcelSourceMode mode) => mode switch
    {
        ExcelSourceMode.SeparateFiles => "Ürün ve Koli ayrı dosyalarda",
        ExcelSourceMode.ProductOnly => "Sadece Ürün",
        ExcelSourceMode.BoxOnly => "Sadece Koli",
        _ => "Ürün ve Koli aynı dosyada"
    };

    private static string DisplayPath(string path) => string.IsNullOrWhiteSpace(path) ? "-" : System.IO.Path.GetFileName(path);

    private static OutputDataPoolItem FromMapping(DynamicOutputColumnMapping mapping) => new()
    {
        PoolItemId = string.IsNullOrWhiteSpace(mapping.PoolItemId) ? Guid.NewGuid().ToString("N") : mapping.PoolItemId,
        Kind = mapping.PoolItemKind,
        SourceRole = mapping.SourceRole,
        ColumnIndex = mapping.ColumnIndex,
        ColumnLetter = mapping.ColumnLetter,
        DisplayName = mapping.FieldName,
        SampleValue = mapping.SampleValue,
        RawValue = mapping.StaticValue,
        OutputKind = mapping.OutputKind,
        BarcodeType = mapping.BarcodeType,
        Visible = mapping.Visible,
        IncludeInCode = mapping.IncludeInCode,
        PoolHidden = mapping.PoolHidden,
        Target = mapping.Target,
        TemplateElementId = mapping.TemplateElementId,
        ManualText = mapping.ManualText,
        CounterKind = mapping.CounterKind,
        CounterStartValue = mapping.CounterStartValue,
        CounterStep = mapping.CounterStep,
        CounterFormat = mapping.CounterFormat,
        SymbolKey = mapping.SymbolKey,
        ImagePath = mapping.ImagePath,
        SortOrder = mapping.SortOrder
    };

    /// <summary>
    /// ToMapping folds RawValue and ManualText into StaticValue and the name into FieldName, so
    /// those are copied back from the original.
    /// </summary>
    private static OutputDataPoolItem CopyItem(OutputDataPoolItem original)
    {
        var copy = FromMapping(original.ToMapping());
        copy.Kind = original.Kind;
        copy.DisplayName = original.DisplayName;
        copy.RawValue = original.RawValue;
        copy.ManualText = original.ManualText;
        return copy;
    }
}
