/*
 * Builds and runs the main labeling window. The constructor validates the session, prepares the
 * data directories and seeds them from the install location, then creates the stores, license
 * guard and controls that share those paths. The fields hold the editor and print state that the
 * rest of the partial class reads and updates, such as loaded templates, the active label type,
 * print profiles, per-key print records and the sequence grid rows. Construction only wires things
 * up, and InitializeAsync is deferred to the Load event. BuildUi stacks the menu, top bar, main
 * area and log panel in a four-row layout.
 */
using FileStorage = System.IO.File;
using DirectoryStorage = System.IO.Directory;
using PathValue = System.IO.Path;
using FileInfoValue = System.IO.FileInfo;
using DirectoryInfoValue = System.IO.DirectoryInfo;
using XmlSanitizer = System.Security.SecurityElement;
using RegularExpressions = System.Text.RegularExpressions;
using System.ComponentModel;
using System.Text.Json.Nodes;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Repositories;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Startup;
using RalroRo.Printing.Zebra.Licensing;
using RalroRo.Printing.Zebra.Templates;
using System.Diagnostics.CodeAnalysis;
using RalroRo.Printing.Zebra.App.Special;
using System.Windows.Forms;
using Forms = System.Windows.Forms;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    private const bool HideLicenseMenuTemporarily = false;
    private const int DalrozaDefaultTemplateVersion = 22;
    private const string SpecialWindowPasswordHashEnv = "JT_ZEBRA_SPECIAL_PASSWORD_HASH";
    private const string SpecialWindowPasswordSaltEnv = "JT_ZEBRA_SPECIAL_PASSWORD_SALT";
    private const string SpecialWindowPasswordIterationsEnv = "JT_ZEBRA_SPECIAL_PASSWORD_ITERATIONS";
    private const int SpecialLogClickThreshold = 15;
    private const int SourceDefaultClickThreshold = 5;

    private readonly JsonLabelTemplateRepository _templateRepository = new();
    private readonly RecentFileStore _recentFiles;
    private readonly UserSession _session;
    private readonly StartupBootJournal? _startupJournal;
    /// <summary>
    /// Unlike most stores these four are not readonly, so they can be replaced with new instances
    /// after construction.
    /// </summary>
    private UserAccountStore _userAccountStore;
    private readonly ImportWizardService _importWizard = new();
    private readonly ZplBuilder _zplBuilder = new();
    private PrintStateStore _printStateStore;
    private PrintAuditStore _printAuditStore;
    private ActivePrintJobStore _activeJobStore;
    private readonly HardwareDeviceStore _hardwareDeviceStore;
    private readonly KoliPrintOrderSettingsStore _koliPrintOrderSettingsStore;
    private readonly ZebraEditorSettingsStore _editorSettingsStore;
    private readonly ZebraLabelPrintProfileStore _labelPrintProfileStore;
    private readonly SpecialPrintProfileStore _specialProfileStore;
    private ZebraEditorSettings _editorSettings = new();
    private SpecialPrintProfileDocument _specialProfileDocument = new();
    private SpecialPrintProfile? _activeSpecialProfile;
    private ZebraLabelPrintProfile? _productPrintProfile;
    private ZebraLabelPrintProfile? _boxPrintProfile;
    private ExcelSourceMode _currentSourceMode = ExcelSourceMode.FinanceActiveGrid;
    private string _currentBoxDataFilePath = string.Empty;
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive and culture-independent, so "A1" and "a1" are
    /// separate records.
    /// </summary>
    private readonly Dictionary<string, PrintStateRecord> _printStates =
        new(StringComparer.Ordinal);
    private readonly ZebraTcpPrinter _zebraPrinter = new();
    private bool _printFlowRunning;
    /// <summary>
    /// A BindingList raises list-change notifications, so a grid bound to it refreshes when rows
    /// are added or removed.
    /// </summary>
    private readonly BindingList<ProductionSequenceGridRow> _sequenceRows = new();
    private int _lastNormalPrintCursorOrder;
    private readonly List<int> _operatorPrintedTopOrders = new();
    private ToolStripMenuItem? _recentFilesMenu;

    /// <summary>
    /// With WrapContents false the child controls stay on one row inside the fixed 78x38 area, and
    /// anything wider is clipped rather than wrapped.
    /// </summary>
    private readonly FlowLayoutPanel _printerStatusPanel = new()
    {
        Width = 78,
        Height = 38,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = false,
        Margin = new Padding(6, 2, 5, 2),
        Padding = Padding.Empty
    };
    /// <summary>
    /// Delays are in milliseconds: the tip appears about 120 ms after hovering and stays up to 8
    /// seconds.
    /// </summary>
    private readonly ToolTip _printerStatusToolTip = new()
    {
        AutomaticDelay = 120,
        AutoPopDelay = 8000,
        ReshowDelay = 120
    };
    private readonly ToolTip _editorToolTip = new()
    {
        AutomaticDelay = 120,
        AutoPopDelay = 8000,
        ReshowDelay = 120
    };
    /// <summary>
    /// Starts from the default document so the cache is never null before any stored device data is
    /// read.
    /// </summary>
    private HardwareDevicesDocument _hardwareDocumentCache = HardwareDevicesDocument.CreateDefault();

    /// <summary>
    /// The embedded newline splits the routing text into two lines, which the fixed 72-pixel height
    /// with AutoSize off leaves room for.
    /// </summary>
    private readonly Label _printerRoutingLabel = new()
    {
        Text = "Ürün→Y1\nKoli→Y1",
        AutoSize = false,
        Width = 145,
        Height = 72,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(2, 0, 2, 0),
        Font = new Font("Segoe UI", 8.2f, FontStyle.Bold),
        ForeColor = Color.FromArgb(55, 55, 55)
    };
    /// <summary>
    /// Starts on the loopback address, so nothing goes to a network printer until a real address is
    /// entered.
    /// </summary>
    private readonly TextBox _ipText = new() { Text = "127.0.0.1", Width = 125 };
    private readonly NumericUpDown _portNumber = NumberBox(1, 65535, 9100, 0, 78);
    private readonly NumericUpDown _koliIcerigiNumber = NumberBox(1, 999, 12, 0, 72);
    private readonly NumericUpDown _koliKopyaNumber = NumberBox(1, 99, 1, 0, 58);
    /// <summary>
    /// This checkbox starts checked and _koliAfterCheck starts unchecked, so the two options do not
    /// begin both selected.
    /// </summary>
    private readonly CheckBox _koliFirstCheck = new()
    {
        Text = "Koli 1. sırada bas",
        Checked = true,
        AutoSize = true,
        Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
        Padding = new Padding(4, 13, 0, 0)
    };
    private readonly CheckBox _koliAfterCheck = new()
    {
        Text = "Koli üründen sonra bas",
        AutoSize = true,
        Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
        Padding = new Padding(4, 13, 0, 0)
    };
    private readonly ComboBox _dpiCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 78 };
    private readonly NumericUpDown _moduleNumber = NumberBox(1, 20, 4, 0, 70);
    private readonly NumericUpDown _speedNumber = NumberBox(1, 14, 4, 0, 70);
    private readonly NumericUpDown _darknessNumber = NumberBox(0, 30, 18, 0, 70);
    private readonly ComboBox _directionCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 72 };
    private readonly NumericUpDown _marginNumber = NumberBox(0, 20, 1, 1, 70);
    private readonly NumericUpDown _labelWidthNumber = NumberBox(5, 200, 25, 1, 70);
    private readonly NumericUpDown _labelHeightNumber = NumberBox(5, 200, 25, 1, 70);
    private readonly NumericUpDown _offsetXNumber = NumberBox(-50, 50, 0, 1, 70);
    private readonly NumericUpDown _offsetYNumber = NumberBox(-50, 50, 0, 1, 70);
    private readonly NumericUpDown _physicalOffsetXNumber = NumberBox(-100, 100, 0, 1, 70);
    private readonly NumericUpDown _physicalOffsetYNumber = NumberBox(-100, 100, 0, 1, 70);
    private readonly NumericUpDown _dataStartRowNumber = NumberBox(1, 999999, 1, 0, 70);
    private readonly NumericUpDown _zoomNumber = NumberBox(50, 400, 220, 0, 70);
    private readonly CheckBox _gridCheck = new()
    {
        Text = "Grid",
        Checked = true,
        AutoSize = true,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
    };
    private readonly CheckBox _autoFitCodeModuleCheck = new()
    {
        Text = string.Empty,
        Checked = false,
        AutoSize = true,
        Font = new Font("Segoe UI", 9.2f, FontStyle.Bold)
    };
    private readonly CheckBox _keepRequestedCodeModuleCheck = new()
    {
        Text = string.Empty,
        Checked = true,
        AutoSize = true,
        Font = new Font("Segoe UI", 9.2f, FontStyle.Bold)
    };
    private bool _modulePolicySyncing;
    private KoliPrintOrderMode _koliPrintOrderMode;
    private bool _updatingKoliSettingsUi;
    /// <summary>
    /// Each click counter has its own UTC timestamp. Both timestamps start at DateTime.MinValue, so
    /// any elapsed-time check against an untouched timestamp gives a very large interval.
    /// </summary>
    private int _specialLogClickCount;
    private int _sourceDefaultClickCount;
    private DateTime _lastSpecialLogClickUtc = DateTime.MinValue;
    private DateTime _lastSourceDefaultClickUtc = DateTime.MinValue;

    private readonly Label _summaryLabel = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
        ForeColor = Color.FromArgb(45, 45, 45),
        AutoEllipsis = true
    };
    private readonly LabelDesignSurface _surface = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// AutoGenerateColumns is false, so binding a data source creates no columns. Columns must be
    /// added explicitly or the grid shows no data.
    /// </summary>
    private readonly DataGridView _sequenceGrid = new()
    {
        Dock = DockStyle.Fill,
        AutoGenerateColumns = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        ReadOnly = true,
        MultiSelect = true,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        RowHeadersVisible = false
    };
    private readonly TextBox _logText = new()
    {
        Multiline = true,
        Dock = DockStyle.Fill,
        ScrollBars = ScrollBars.Vertical,
        Font = new Font("Consolas", 9f),
        ReadOnly = true
    };
    /// <summary>
    /// The dash is a placeholder shown until a remaining count is written into this label.
    /// </summary>
    private readonly Label _remainingUnprintedLabel = new()
    {
        Dock = DockStyle.Bottom,
        Height = 24,
        TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        ForeColor = Color.FromArgb(40, 60, 90),
        BackColor = Color.FromArgb(239, 245, 255),
        Padding = new Padding(8, 3, 8, 0),
        Text = "Yazdırılmamış: -"
    };

    private readonly Panel _positionPanel = new()
    {
        Dock = DockStyle.Bottom,
        Height = 318,
        BackColor = Color.FromArgb(244, 247, 252),
        Visible = true
    };
    private readonly TextBox _selectedElementText = new() { ReadOnly = true };
    private readonly NumericUpDown _xNumber = NumberBox(-200, 200, 0, 2, 86);
    private readonly NumericUpDown _yNumber = NumberBox(-200, 200, 0, 2, 86);
    private readonly NumericUpDown _wNumber = NumberBox(0, 300, 1, 2, 86);
    private readonly NumericUpDown _hNumber = NumberBox(0, 300, 1, 2, 86);
    private readonly NumericUpDown _fontNumber = NumberBox(5, 80, 10, 1, 86);
    private readonly CheckBox _boldCheck = new() { Text = "Kalın", AutoSize = true };
    /// <summary>
    /// The null-forgiving initializer only silences nullability warnings. Until these buttons are
    /// assigned, reading them still yields null.
    /// </summary>
    private EliteButton _sequencePrintButton = null!;
    private EliteButton _productPreviewButton = null!;
    private EliteButton _boxPreviewButton = null!;
    private ToolStripMenuItem? _koliFirstMenuItem;
    private ToolStripMenuItem? _koliAfterMenuItem;
    private bool _updatingKoliPrintOrderUi;
    private readonly string _installRoot;
    private readonly string _appRoot;
    private readonly string _templatesRoot;
    private readonly ApplicationDataPaths _dataPaths;
    private readonly ZebraRuntimeLicenseGuard _runtimeLicenseGuard;

    private LabelTemplate? _productTemplate;
    private LabelTemplate? _boxTemplate;
    private string? _productTemplatePath;
    private string? _boxTemplatePath;
    private ImportWizardResult? _importResult;
    private string _currentJobId = string.Empty;
    private PrintSequenceItem? _currentSequenceItem;
    private LabelType _activeLabelType = LabelType.Product;
    private bool _loadingElement;
    private bool _loadingFormatSettings;
    private bool _applyingFormatSettings;
    private bool _elementPanelEventsWired;

    public MainForm(UserSession session, StartupBootJournal? startupJournal = null)
    {
        // The null check runs before Validate so a missing session fails with
        // ArgumentNullException instead of a NullReferenceException.
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _startupJournal = startupJournal;
        _session.Validate();
        Name = "RalroRoLabelingMainWindow";
        AccessibleName = "RalroRoLabelingMainWindow";

        Text = "RalroRo Datamatrix Yazdırma - " +
            (typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "?");
        Width = 1280;
        Height = 760;
        MinimumSize = new Size(1180, 700);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10f);
        // The install root is resolved first because the seeding calls below use it as the source
        // side.
        _installRoot = ResolveAppRoot();
        _dataPaths = ApplicationDataPaths.CreateDefault();
        // EnsureCreated runs before seeding so the destination folders exist when templates and
        // profiles are copied in.
        _dataPaths.EnsureCreated();
        // Each call passes the install-side folder first and the per-user data folder second.
        // Templates and profiles are then read from the data root, not from the install location.
        _dataPaths.SeedDirectoryIfMissing(
            Path.Combine(_installRoot, "templates"),
            _dataPaths.TemplatesRoot);
        _dataPaths.SeedDirectoryIfMissing(
            Path.Combine(_installRoot, "profiles"),
            _dataPaths.ProfilesRoot);
        // From here on the data root, not the install root, is the application root. Every store
        // below is given a folder under _dataPaths.
        _appRoot = _dataPaths.Root;
        _templatesRoot = _dataPaths.TemplatesRoot;
        _recentFiles = new RecentFileStore(_dataPaths.HistoryRoot);
        _userAccountStore = new UserAccountStore(_dataPaths.ProfilesRoot);
        _printStateStore = new PrintStateStore(_dataPaths.PrintStateRoot);
        _printAuditStore = new PrintAuditStore(_dataPaths.AuditRoot);
        // The active job store takes two folders, the runtime root and the jobs root, unlike the
        // single-folder stores around it.
        _activeJobStore = new ActivePrintJobStore(_dataPaths.RuntimeRoot, _dataPaths.JobsRoot);
        _hardwareDeviceStore = new HardwareDeviceStore(_dataPaths);
        _koliPrintOrderSettingsStore = new KoliPrintOrderSettingsStore(_dataPaths);
        _editorSettingsStore = new ZebraEditorSettingsStore(_dataPaths);
        _labelPrintProfileStore = new ZebraLabelPrintProfileStore(_dataPaths);
        _specialProfileStore = new SpecialPrintProfileStore(_dataPaths);
        // The license guard is created after all stores and before any controls are set up or
        // built.
        _runtimeLicenseGuard = CreateRuntimeLicenseGuard();
        // Format controls are initialized before BuildUi so their state is set before the layout
        // that holds them is built.
        InitializeFormatControls();
        BuildUi();
        // The async lambda runs when the form loads, not during construction. ConfigureAwait(true)
        // resumes on the UI thread, so code after each await inside InitializeAsync may touch
        // controls directly.
        Load += async (_, _) => await InitializeAsync().ConfigureAwait(true);
    }

    private void BuildUi()
    {
        var menu = BuildApplicationMenu();
        // Setting MainMenuStrip makes this strip the form's main menu, so Alt-key menu activation
        // goes to it.
        MainMenuStrip = menu;
        menu.Dock = DockStyle.Fill;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(2),
            BackColor = Color.FromArgb(238, 241, 246)
        };
        // The rows are the 24-pixel menu, the 42-pixel top bar, the main area and the 62-pixel log
        // panel. The percent row takes whatever height the fixed rows leave.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));
        // The root panel is added to the form before its children are placed in their cells. The
        // cell order (column 0, rows 0 to 3) matches the row styles above.
        Controls.Add(root);
        root.Controls.Add(menu, 0, 0);
        root.Controls.Add(BuildTopBar(), 0, 1);
        root.Controls.Add(BuildMainArea(), 0, 2);
        root.Controls.Add(BuildLogPanel(), 0, 3);
    }
}
