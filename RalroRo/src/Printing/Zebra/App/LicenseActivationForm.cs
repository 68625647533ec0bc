/*
 * Runs a Windows Forms dialog that gets a valid license onto this machine, either offline or
 * online. Offline, it writes a request file, shares it through WhatsApp or imports a .lic file;
 * online, it submits a request to a gateway, checks its status and pulls the approved license.
 * Button handlers run through RunTrackedActionButtonAsync or RunOnlineSubmitActionAsync, whose
 * in-progress flags keep two license operations from overlapping. Most paths first try to recover
 * an already valid license from local storage, the standard license file or the gateway. A
 * successful install sets LicenseAccepted and DialogResult.OK. A seven-second timer keeps
 * _internetAvailable current, a one-second timer drives the submit button's retry countdown, and
 * every SetStatus reloads the summary card from disk.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.Licensing;

namespace RalroRo.Printing.Zebra.App;

public sealed class LicenseActivationForm : Form
{
    /// <summary>
    /// Base spacing unit for the layout; cards and buttons use HalfGap margins on each side, so two
    /// neighbours together leave one full Gap between them.
    /// </summary>
    private const int Gap = 8;
    private const int HalfGap = Gap / 2;
    /// <summary>
    /// Text pre-filled in the phone box. SetTextIfEmpty and NormalizeTurkishMobilePhoneOrEmpty
    /// treat a box holding only this prefix as empty, so an untouched phone field is neither sent
    /// in a request nor blocks autofill from stored data.
    /// </summary>
    private const string TurkishMobilePrefix = "+90 5";

    private readonly LicenseStorageService _storage;
    private readonly LicenseVerifier _verifier;
    private readonly LicenseGatewayClient _gateway;
    private readonly MachineFingerprintService _fingerprintService;
    private readonly LicenseActivationRequestStore _requestStore;
    private readonly LicenseValidationReportStore _reportStore;
    /// <summary>
    /// Web defaults give camelCase property names on write, and case-insensitive reading lets
    /// receipts and request files load whichever casing they were written in. Indentation keeps the
    /// files on disk readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static readonly Color ActionBlue = Color.FromArgb(37, 99, 235);
    private static readonly Color ActionBluePressed = Color.FromArgb(30, 64, 175);
    private static readonly Color ActionGreen = Color.FromArgb(22, 163, 74);
    private static readonly Color ActionGreenPressed = Color.FromArgb(21, 128, 61);

    /// <summary>
    /// Starts as Manual; the Shown handler switches to Online once the first gateway health probe
    /// succeeds.
    /// </summary>
    private LicenseMode _currentMode = LicenseMode.Manual;
    /// <summary>
    /// Result of the last gateway health check, not of general connectivity. UpdateModeVisuals
    /// reads it for the online button label and colour, and EnsureInternetReadyAsync reads it
    /// before any online action.
    /// </summary>
    private bool _internetAvailable;
    /// <summary>
    /// Path of the last pending request file written in this session; the WhatsApp flow reuses it
    /// while the file still exists, instead of writing a new request.
    /// </summary>
    private string? _lastManualRequestPath;
    /// <summary>
    /// True only while RunOnlineSubmitActionAsync runs. RunTrackedActionButtonAsync and
    /// CanStartOnlineRequest both check it, so a submit and another license action cannot overlap.
    /// </summary>
    private bool _onlineRequestInProgress;
    /// <summary>
    /// Request key of the last submission the gateway confirmed in this session. It serves as a
    /// duplicate guard when no receipt file exists, and is cleared whenever a receipt is
    /// quarantined.
    /// </summary>
    private string? _lastOnlineRequestKey;
    /// <summary>
    /// Keeps the timer tick and button clicks from running two health probes at once; a caller that
    /// finds it set returns at once and keeps the previous _internetAvailable value.
    /// </summary>
    private bool _internetProbeRunning;
    /// <summary>
    /// Set for the whole duration of any action started through RunTrackedActionButtonAsync.
    /// </summary>
    private bool _trackedActionInProgress;
    private bool _logVisible;
    /// <summary>
    /// Stage of the most recent status message. RunTrackedActionButtonAsync reads it after an
    /// action ends: anything other than Error turns the pressed button green.
    /// </summary>
    private LicenseStage _lastStage = LicenseStage.Neutral;
    private OnlineRequestButtonState _onlineRequestButtonState = OnlineRequestButtonState.Initial;
    /// <summary>
    /// Number of failed submits in a row, capped at 4 so it can index the four-entry backoff table
    /// in RegisterOnlineRequestFailure; CompleteOnlineRequestSubmission resets it to 0.
    /// </summary>
    private int _consecutiveOnlineRequestFailures;
    /// <summary>
    /// UTC moment the retry cooldown ends; GetOnlineRetryRemainingSeconds counts down to it.
    /// </summary>
    private DateTimeOffset _onlineRetryAvailableUtc;
    /// <summary>
    /// Re-entry guard for NormalizePhoneBoxText while that method is assigning the phone box text
    /// itself.
    /// </summary>
    private bool _normalizingPhoneBox;

    private readonly TextBox _serverUrlBox;
    private readonly TextBox _fingerprintBox;
    private readonly TextBox _customerBox;
    private readonly TextBox _facilityBox;
    private readonly TextBox _contactBox;
    private readonly TextBox _phoneBox;
    private readonly TextBox _emailBox;
    private readonly ComboBox _emailDomainBox;
    private readonly TextBox _emailCustomDomainBox;
    private readonly ComboBox _programBox;
    private readonly ComboBox _intendedUseBox;
    private readonly TextBox _noteBox;
    private readonly TextBox _statusBox;
    /// <summary>
    /// Ticks every 7 seconds to re-probe the gateway without writing to the status box; the timer
    /// is disposed on FormClosed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _internetTimer;
    /// <summary>
    /// Ticks every second only during a retry cooldown, updating the countdown on the submit button
    /// until RefreshOnlineRequestCooldown stops it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _onlineRetryTimer;
    private readonly Label _internetStatusLabel;
    private readonly Label _compactStatusLabel;
    private readonly Label _summaryStatusValue;
    private readonly Label _summaryStartValue;
    private readonly Label _summaryEndValue;
    private readonly Label _summaryUsedValue;
    private readonly Label _summaryRemainingValue;
    private readonly Label _summaryProductValue;
    private readonly Label _summaryUsageValue;
    private readonly Label _summaryTypeValue;
    private readonly Label _summaryDurationValue;
    private readonly Label _summarySourceValue;
    private readonly FlowLayoutPanel _actionPanel;
    /// <summary>
    /// Non-null only in online mode. RebuildActionButtons recreates it on each mode switch, and
    /// RefreshOnlineRequestButton does nothing while it is null.
    /// </summary>
    private Button? _onlineSubmitButton;
    private readonly Button _manualModeButton;
    private readonly Button _onlineModeButton;
    private readonly Button _logToggleButton;
    private readonly Panel _logPanel;
    /// <summary>
    /// Assigned in BuildUi rather than in field initialisers, hence nullable; SetLogVisible checks
    /// it before resizing the log row.
    /// </summary>
    private TableLayoutPanel? _rootLayout;

    public LicenseActivationForm(LicenseStorageService storage, LicenseVerifier verifier, LicenseGatewayClient gateway, MachineFingerprintService fingerprintService, string initialMessage)
    {
        // Each collaborator is required, and a null argument throws before any control is created.
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _fingerprintService = fingerprintService ?? throw new ArgumentNullException(nameof(fingerprintService));
        // Both stores are rooted in the license storage root, so request files, receipts and
        // validation reports live beside the license itself.
        _requestStore = new LicenseActivationRequestStore(_storage.Root);
        _reportStore = new LicenseValidationReportStore(_storage.Root);

        // The server URL comes from the environment variable named by
        // LicenseProductProfile.LicenseServerUrlEnv when it is set and non-empty, trimmed;
        // otherwise the built-in default is used. Every gateway call reads this box's Text at the
        // moment of the call.
        _serverUrlBox = new TextBox { Name = "RalroRoLabelingLicenseServer", AccessibleName = "RalroRoLabelingLicenseServer", Text = Environment.GetEnvironmentVariable(LicenseProductProfile.LicenseServerUrlEnv) is { Length: > 0 } serverUrl ? serverUrl.Trim() : "https://lisans.example", Width = 260 };
        _fingerprintBox = new TextBox { Name = "RalroRoLabelingLicenseFingerprint", AccessibleName = "RalroRoLabelingLicenseFingerprint", ReadOnly = true, Width = 430 };
        _customerBox = new TextBox { Name = "RalroRoLabelingLicenseCustomer", AccessibleName = "RalroRoLabelingLicenseCustomer", Width = 260 };
        _facilityBox = new TextBox { Name = "RalroRoLabelingLicenseFacility", AccessibleName = "RalroRoLabelingLicenseFacility", Width = 260 };
        _contactBox = new TextBox { Name = "RalroRoLabelingLicenseContact", AccessibleName = "RalroRoLabelingLicenseContact", Width = 260 };
        // MaxLength 17 is exactly the length of the display format "+90 5XX XXX XX XX" produced by
        // FormatTurkishMobileDigitsForDisplay.
        _phoneBox = new TextBox { Name = "RalroRoLabelingLicensePhone", AccessibleName = "RalroRoLabelingLicensePhone", Width = 260, MaxLength = 17 };
        _emailBox = new TextBox { Name = "RalroRoLabelingLicenseEmailLocal", AccessibleName = "RalroRoLabelingLicenseEmailLocal", Width = 260 };
        // DropDownList allows only the listed domains; choosing "Özel" reveals
        // _emailCustomDomainBox for a free-typed domain.
        _emailDomainBox = new ComboBox { Name = "RalroRoLabelingLicenseEmailDomain", AccessibleName = "RalroRoLabelingLicenseEmailDomain", DropDownStyle = ComboBoxStyle.DropDownList, Width = 116 };
        _emailCustomDomainBox = new TextBox { Name = "RalroRoLabelingLicenseEmailCustomDomain", AccessibleName = "RalroRoLabelingLicenseEmailCustomDomain", Width = 116, Visible = false };
        SetPlaceholder(_emailCustomDomainBox, "alanadi.com");
        // Disabled and given a single item in LoadDefaults, so only SelectComboValue from autofill
        // can change it.
        _programBox = new ComboBox { Name = "RalroRoLabelingLicenseProgram", AccessibleName = "RalroRoLabelingLicenseProgram", DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Enabled = false };
        _intendedUseBox = new ComboBox { Name = "RalroRoLabelingLicenseUse", AccessibleName = "RalroRoLabelingLicenseUse", DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _noteBox = new TextBox { Name = "RalroRoLabelingLicenseNote", AccessibleName = "RalroRoLabelingLicenseNote", Width = 430, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical };
        _statusBox = new TextBox
        {
            Name = "RalroRoLabelingLicenseStatus",
            AccessibleName = "RalroRoLabelingLicenseStatus",
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9.5F),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(30, 41, 59)
        };
        _internetTimer = new System.Windows.Forms.Timer { Interval = 7000 };
        _onlineRetryTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _internetStatusLabel = new Label();
        _compactStatusLabel = new Label();
        _summaryStatusValue = new Label();
        _summaryStartValue = new Label();
        _summaryEndValue = new Label();
        _summaryUsedValue = new Label();
        _summaryRemainingValue = new Label();
        _summaryProductValue = new Label();
        _summaryUsageValue = new Label();
        _summaryTypeValue = new Label();
        _summaryDurationValue = new Label();
        _summarySourceValue = new Label();
        _actionPanel = new FlowLayoutPanel();
        _manualModeButton = new Button();
        _onlineModeButton = new Button();
        _logToggleButton = new Button();
        _logPanel = new Panel();

        Name = "RalroRoLabelingLicenseWindow";
        AccessibleName = "RalroRoLabelingLicenseWindow";
        Text = "RalroRo Datamatrix Yazdırma - Lisanslama";
        Width = 980;
        Height = 480;
        MinimumSize = new Size(900, 480);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(226, 232, 240);

        // BuildUi must run first, because every later step writes into controls it places.
        // LoadDefaults fills the combos, the fingerprint and the first status before the summary
        // and the action buttons for the initial Manual mode are drawn. SetLogVisible(false) then
        // collapses the log row and sets the 480-pixel height.
        BuildUi();
        ConfigureContactValidation();
        LoadDefaults(initialMessage);
        RefreshLicenseSummary();
        RebuildActionButtons();
        UpdateModeVisuals();
        SetLogVisible(false);

        // The async lambda resumes on the UI thread because of ConfigureAwait(true); overlapping
        // ticks are absorbed by the _internetProbeRunning check.
        _internetTimer.Tick += async (_, _) => await RefreshInternetStatusAsync(writeStatus: false).ConfigureAwait(true);
        _onlineRetryTimer.Tick += (_, _) => RefreshOnlineRequestCooldown();
        _internetTimer.Start();
        // Runs once the window is visible. It silently recovers any valid license, fills the form
        // from stored data, probes the gateway and picks the starting mode from the probe result.
        // SetMode writes its own status line last, so that line is what stays in the status box.
        Shown += async (_, _) =>
        {
            await TryRecoverStandardLicenseAsync(writeStatus: false).ConfigureAwait(true);
            if (await ApplyLocalLicenseDataToFormAsync().ConfigureAwait(true))
                SetStatus("Kayitli lisans verisi otomatik alindi; sol musteri formu dolduruldu.", LicenseStage.Active);
            await RefreshInternetStatusAsync(writeStatus: false).ConfigureAwait(true);
            SetMode(_internetAvailable ? LicenseMode.Online : LicenseMode.Manual);
        };
        // Disposing the timers on close stops any further probe or countdown ticks from touching
        // disposed controls.
        FormClosed += (_, _) =>
        {
            _internetTimer.Dispose();
            _onlineRetryTimer.Dispose();
        };
    }



    /// <summary>
    /// Set to true only by CheckApprovedLicenseAsync and ImportLicenseAsync, right after a verified
    /// license was installed and just before they set DialogResult.OK.
    /// </summary>
    public bool LicenseAccepted { get; private set; }
    /// <summary>
    /// Builds the root grid: a 72-pixel header, the main area taking the remaining height, a
    /// 54-pixel action bar, and row 3 for the log. SetLogVisible resizes that row by index 3, so
    /// the order in which the row styles are added matters.
    /// </summary>
    private void BuildUi()
    {
        _rootLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(Gap),
            BackColor = Color.FromArgb(226, 232, 240)
        };
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
        Controls.Add(_rootLayout);

        _rootLayout.Controls.Add(BuildHeader(), 0, 0);
        _rootLayout.Controls.Add(BuildMainPanel(), 0, 1);
        _rootLayout.Controls.Add(BuildActionPanel(), 0, 2);
        _rootLayout.Controls.Add(BuildLogPanel(), 0, 3);
    }

    /// <summary>
    /// Builds the dark header: the title fills the left column, and the two mode buttons sit in
    /// fixed 142-pixel columns. UpdateModeVisuals later restyles both buttons.
    /// </summary>
    private Control BuildHeader()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(Gap),
            Margin = new Padding(0, 0, 0, Gap),
            BackColor = Color.FromArgb(15, 23, 42)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142));

        panel.Controls.Add(new Label
        {
            Text = "Lisans Penceresi",
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(Gap, 0, 0, 0)
        }, 0, 0);

        ConfigureButton(_manualModeButton, "MANUEL", 132, Color.FromArgb(22, 163, 74), Color.FromArgb(21, 128, 61));
        _manualModeButton.Name = "RalroRoLabelingLicenseManualMode";
        _manualModeButton.AccessibleName = "RalroRoLabelingLicenseManualMode";
        _manualModeButton.Click += (_, _) => SetMode(LicenseMode.Manual);
        panel.Controls.Add(_manualModeButton, 1, 0);

        ConfigureButton(_onlineModeButton, "ONLINE", 132, Color.FromArgb(185, 28, 28), Color.FromArgb(127, 29, 29));
        _onlineModeButton.Name = "RalroRoLabelingLicenseOnlineMode";
        _onlineModeButton.AccessibleName = "RalroRoLabelingLicenseOnlineMode";
        // Switches the mode first, so the online buttons appear at once, then probes the gateway.
        // The error status replaces the mode message only if the probe fails.
        _onlineModeButton.Click += async (_, _) =>
        {
            SetMode(LicenseMode.Online);
            await RefreshInternetStatusAsync(writeStatus: false).ConfigureAwait(true);
            if (!_internetAvailable)
                SetStatus("İNTERNET GEREKİR", LicenseStage.Error);
        };
        panel.Controls.Add(_onlineModeButton, 2, 0);

        return panel;
    }

    /// <summary>
    /// Splits the main area 58/42 with a Gap-wide spacer. BuildActionPanel uses the same split, so
    /// the mode-specific buttons line up under the customer card and the fixed buttons under the
    /// summary card.
    /// </summary>
    private Control BuildMainPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0),
            BackColor = Color.FromArgb(226, 232, 240)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Gap));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
        panel.Controls.Add(BuildInputCard(), 0, 0);
        panel.Controls.Add(BuildRightLicensePanel(), 2, 0);
        return panel;
    }

    /// <summary>
    /// Stacks the 92-pixel contact card, a spacer of Gap minus 2 pixels, and the summary card,
    /// which takes the rest of the height.
    /// </summary>
    private Control BuildRightLicensePanel()
    {
        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0),
            BackColor = Color.FromArgb(226, 232, 240)
        };
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, Gap - 2));
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        stack.Controls.Add(BuildContactCard(), 0, 0);
        stack.Controls.Add(BuildSummaryCard(), 0, 2);
        return stack;
    }

    /// <summary>
    /// Four equal-height rows of fixed contact text; the first row is bold.
    /// </summary>
    private Control BuildContactCard()
    {
        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(HalfGap, HalfGap, HalfGap, HalfGap),
            Padding = new Padding(10, 6, 10, 6)
        };
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.White
        };
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
        table.Controls.Add(CreateContactLine("Ralroro Otomasyon Kodlama Sistem Takipleri", true), 0, 0);
        table.Controls.Add(CreateContactLine("Whatsapp hattı : +90 500 000 00 00", false), 0, 1);
        table.Controls.Add(CreateContactLine("E-Posta : destek@lisans.example", false), 0, 2);
        table.Controls.Add(CreateContactLine("Adres : Örnek Mah. / Örnekşehir", false), 0, 3);
        card.Controls.Add(table);
        return card;
    }

    /// <summary>
    /// AutoEllipsis cuts text that is too long for the narrow card with "…" instead of wrapping it.
    /// </summary>
    private static Label CreateContactLine(string text, bool bold)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(15, 23, 42),
            Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", 8.6F, bold ? FontStyle.Bold : FontStyle.Regular),
            AutoEllipsis = true
        };
    }
    /// <summary>
    /// Builds the customer card. Each input gets a label and a 36-pixel row, and tab order runs
    /// name, company, e-mail panel, phone. CreateEmailInputPanel sets the tab order of the controls
    /// inside the e-mail panel.
    /// </summary>
    private Control BuildInputCard()
    {
        var card = CreateCard("Müşteri Bilgileri");

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 4,
            RowCount = 4,
            AutoSize = true,
            Padding = new Padding(8, 3, 8, 3),
            BackColor = Color.White
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (var i = 0; i < 4; i++)
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));

        StyleInput(_customerBox, "Ad / Soyad");
        StyleInput(_facilityBox, "Firma");
        StyleInput(_emailBox, "E-Posta");
        StyleInput(_phoneBox, "GSM");
        ConfigureEmailDomainBox();

        _customerBox.TabIndex = 0;
        _facilityBox.TabIndex = 1;
        var emailPanel = CreateEmailInputPanel();
        emailPanel.TabIndex = 2;
        _phoneBox.TabIndex = 3;

        AddStackedInputCell(grid, 0, "Ad / Soyad", _customerBox);
        AddStackedInputCell(grid, 1, "Firma", _facilityBox);
        AddStackedInputCell(grid, 2, "E-Posta", emailPanel);
        AddStackedInputCell(grid, 3, "GSM", _phoneBox);

        // A short explanation of the two modes, placed under the input grid.
        var helper = new InfoLabel("Lisanslama seçenekleri")
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Text = "Manuel mod local/offline çalışır. Online mod gateway üzerinden ilerler. Teknik lisans verisi otomatik hazırlanır.",
            ForeColor = Color.FromArgb(71, 85, 105),
            TextAlign = ContentAlignment.TopLeft,
            Padding = new Padding(8, 0, 8, 0),
            Margin = new Padding(0, 0, 0, 8)
        };

        var contentTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
            BackColor = Color.White,
            Padding = new Padding(0, 4, 0, 0)
        };
        contentTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        contentTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        contentTable.Controls.Add(grid, 0, 0);
        contentTable.Controls.Add(helper, 0, 1);
        // Row 0 of the card is the title strip made by CreateCard, so content goes into row 1.
        card.Controls.Add(contentTable, 0, 1);

        return card;
    }

    /// <summary>
    /// Builds the ten-row summary card. The value labels are long-lived fields that
    /// ApplyLicenseSummary and the fallback in RefreshLicenseSummary rewrite after each status
    /// change.
    /// </summary>
    private Control BuildSummaryCard()
    {
        var card = CreateCard("Lisans Bilgisi Özeti");
        var summaryTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 10,
            Padding = new Padding(8, 4, 8, 4),
            BackColor = Color.White
        };
        summaryTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
        summaryTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        AddSummaryRow(summaryTable, 0, "Lisans Durumu", _summaryStatusValue);
        AddSummaryRow(summaryTable, 1, "Lisans Süresi", _summaryDurationValue);
        AddSummaryRow(summaryTable, 2, "Başlama Tarihi", _summaryStartValue);
        AddSummaryRow(summaryTable, 3, "Bitiş Tarihi", _summaryEndValue);
        AddSummaryRow(summaryTable, 4, "Kullanılan Gün", _summaryUsedValue);
        AddSummaryRow(summaryTable, 5, "Kalan Gün", _summaryRemainingValue);
        AddSummaryRow(summaryTable, 6, "Ürün", _summaryProductValue);
        AddSummaryRow(summaryTable, 7, "Kullanım", _summaryUsageValue);
        AddSummaryRow(summaryTable, 8, "Ürün Tipi", _summaryTypeValue);
        AddSummaryRow(summaryTable, 9, "Kaynak", _summarySourceValue);
        card.Controls.Add(summaryTable, 0, 1);
        return card;
    }

    /// <summary>
    /// The left flow panel receives its buttons from RebuildActionButtons for each mode. The right
    /// panel flows right to left, so the first button added, "Kapat", sits at the far right,
    /// followed by the log toggle and then "Veriyi Çek".
    /// </summary>
    private Control BuildActionPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Color.FromArgb(226, 232, 240),
            Margin = new Padding(0, Gap, 0, 0)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Gap));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));

        _actionPanel.Dock = DockStyle.Fill;
        _actionPanel.FlowDirection = FlowDirection.LeftToRight;
        _actionPanel.WrapContents = false;
        _actionPanel.Padding = new Padding(0);
        _actionPanel.Margin = new Padding(0);
        _actionPanel.BackColor = Color.FromArgb(226, 232, 240);
        panel.Controls.Add(_actionPanel, 0, 0);

        var rightActions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = Color.FromArgb(226, 232, 240)
        };
        // Setting DialogResult to Cancel closes the dialog with LicenseAccepted left false.
        rightActions.Controls.Add(CreateColoredButton("Kapat", (_, _) => DialogResult = DialogResult.Cancel, 92, Color.FromArgb(71, 85, 105), Color.FromArgb(51, 65, 85)));
        ConfigureButton(_logToggleButton, "Göster", 92, Color.FromArgb(30, 64, 175), Color.FromArgb(30, 58, 138));
        _logToggleButton.Click += (_, _) => SetLogVisible(!_logVisible);
        rightActions.Controls.Add(_logToggleButton);
        // "Veriyi Çek" runs in both modes and goes through the tracked-action guard like the other
        // license actions.
        rightActions.Controls.Add(CreateColoredButton("Veriyi Çek", async (sender, _) => await RunTrackedActionButtonAsync(sender, FetchDataAsync).ConfigureAwait(true), 112, ActionBlue, ActionBluePressed));
        panel.Controls.Add(rightActions, 2, 0);
        return panel;
    }

    /// <summary>
    /// The log panel holds only the multi-line status box; SetLogVisible shows or hides both.
    /// </summary>
    private Control BuildLogPanel()
    {
        _logPanel.Dock = DockStyle.Fill;
        _logPanel.Margin = new Padding(0, Gap, 0, 0);
        _logPanel.Padding = new Padding(Gap);
        _logPanel.BackColor = Color.FromArgb(248, 250, 252);
        _logPanel.Controls.Add(_statusBox);
        return _logPanel;
    }

    /// <summary>
    /// Every card is a two-row grid: a 34-pixel dark title strip and a content row. Callers add
    /// their content at column 0, row 1.
    /// </summary>
    private TableLayoutPanel CreateCard(string title)
    {
        var card = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(HalfGap, HalfGap, HalfGap, HalfGap),
            BackColor = Color.White,
            CellBorderStyle = TableLayoutPanelCellBorderStyle.Single
        };
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        card.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        card.Controls.Add(new Label
        {
            Text = title,
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(30, 41, 59),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 8, 0),
            Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold)
        }, 0, 0);
        return card;
    }

    /// <summary>
    /// Places the caption in column 0 and the input in column 1 of the given row.
    /// </summary>
    private static void AddStackedInputCell(TableLayoutPanel grid, int row, string label, Control input)
    {
        grid.Controls.Add(new Label
        {
            Text = label,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(51, 65, 85),
            Padding = new Padding(0, 0, 4, 0)
        }, 0, row);
        grid.Controls.Add(input, 1, row);
    }

    /// <summary>
    /// Lays out the e-mail input as local part, a fixed "@" label, a domain combo and a
    /// custom-domain box that stays hidden until "Özel" is chosen. The user never types "@" because
    /// ConfigureEmailDomainBox blocks that key.
    /// </summary>
    private Control CreateEmailInputPanel()
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
        _emailBox.Dock = DockStyle.Fill;
        _emailDomainBox.Dock = DockStyle.Fill;
        _emailCustomDomainBox.Dock = DockStyle.Fill;
        _emailBox.TabIndex = 0;
        _emailDomainBox.TabIndex = 1;
        _emailCustomDomainBox.TabIndex = 2;
        grid.Controls.Add(_emailBox, 0, 0);
        grid.Controls.Add(new Label
        {
            Text = "@",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(248, 250, 252),
            Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold)
        }, 1, 0);
        grid.Controls.Add(_emailDomainBox, 2, 0);
        grid.Controls.Add(_emailCustomDomainBox, 3, 0);
        return grid;
    }

    /// <summary>
    /// Adds a 20-pixel row and resets the value label to "-" until the first summary refresh fills
    /// it.
    /// </summary>
    private static void AddSummaryRow(TableLayoutPanel table, int row, string label, Label valueLabel)
    {
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
        table.Controls.Add(new Label
        {
            Text = label + " :",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(71, 85, 105),
            Padding = new Padding(0, 0, 4, 0),
            Font = new Font("Segoe UI", 8.8F),
            AutoEllipsis = true
        }, 0, row);
        valueLabel.Dock = DockStyle.Fill;
        valueLabel.TextAlign = ContentAlignment.MiddleLeft;
        valueLabel.ForeColor = Color.FromArgb(15, 23, 42);
        valueLabel.Font = new Font("Segoe UI Semibold", 8.8F, FontStyle.Bold);
        valueLabel.AutoEllipsis = true;
        valueLabel.Text = "-";
        table.Controls.Add(valueLabel, 1, row);
    }

    /// <summary>
    /// Overrides the constructor widths with a fixed 230 pixels anchored top-left, and registers
    /// the hint text.
    /// </summary>
    private static void StyleInput(TextBox box, string placeholder)
    {
        box.Dock = DockStyle.None;
        box.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        box.Width = 230;
        box.Margin = new Padding(4, 3, 0, 3);
        box.BorderStyle = BorderStyle.FixedSingle;
        box.Font = new Font("Segoe UI", 10F);
        SetPlaceholder(box, placeholder);
    }

    /// <summary>
    /// net48's TextBox has no PlaceholderText; Windows draws the same grey hint through
    /// EM_SETCUEBANNER, and the hint is also the accessible description.
    /// </summary>
    private static void SetPlaceholder(TextBox box, string placeholder)
    {
        box.AccessibleDescription = placeholder;
        // The hint message needs a window handle, so it is sent from HandleCreated, which also
        // sends it again if WinForms recreates the handle; it is sent only on Win32NT platforms.
        box.HandleCreated += (_, _) => { if (Environment.OSVersion.Platform == PlatformID.Win32NT) SendMessage(box.Handle, 0x1501, (IntPtr)1, placeholder); };
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    /// <summary>
    /// Shorthand for a new button, styled by ConfigureButton, with one click handler attached.
    /// </summary>
    private static Button CreateColoredButton(string text, EventHandler click, int width, Color normalColor, Color pressedColor)
    {
        var button = new Button();
        ConfigureButton(button, text, width, normalColor, pressedColor);
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Applies the shared flat style. The mouse handlers read the palette from Tag at event time,
    /// so a later ApplyButtonPalette changes the pressed colour too. MouseLeave restores the normal
    /// colour when the pointer is dragged off while held down.
    /// </summary>
    private static void ConfigureButton(Button button, string text, int width, Color normalColor, Color pressedColor)
    {
        button.Text = text;
        button.Width = width;
        button.Height = 34;
        // The minimum width is the requested width or 82 pixels, whichever is smaller, so narrow
        // buttons keep their size and wide ones can shrink to 82.
        button.MinimumSize = new Size(Math.Min(width, 82), 34);
        button.Margin = new Padding(HalfGap, 2, HalfGap, 2);
        button.FlatStyle = FlatStyle.Flat;
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI Semibold", 8.8F, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.UseVisualStyleBackColor = false;
        ApplyButtonPalette(button, normalColor, pressedColor);
        button.MouseDown += (_, _) =>
        {
            if (button.Tag is ButtonPalette palette)
                button.BackColor = palette.Pressed;
        };
        button.MouseUp += (_, _) =>
        {
            if (button.Tag is ButtonPalette palette)
                button.BackColor = palette.Normal;
        };
        button.MouseLeave += (_, _) =>
        {
            if (button.Tag is ButtonPalette palette)
                button.BackColor = palette.Normal;
        };
    }

    /// <summary>
    /// Stores the palette in Tag for the mouse handlers and uses a darker shade of the normal
    /// colour as the border, so restyling a button in one call keeps all three colours in step.
    /// </summary>
    private static void ApplyButtonPalette(Button button, Color normalColor, Color pressedColor)
    {
        button.Tag = new ButtonPalette(normalColor, pressedColor);
        button.FlatAppearance.BorderColor = ControlPaint.Dark(normalColor);
        button.BackColor = normalColor;
    }

    /// <summary>
    /// Order matters: visuals first, then RebuildActionButtons, which discards the old buttons
    /// along with any green completion colour and redraws the submit button from its current state,
    /// and finally a neutral status line.
    /// </summary>
    private void SetMode(LicenseMode mode)
    {
        _currentMode = mode;
        UpdateModeVisuals();
        RebuildActionButtons();
        SetStatus(mode == LicenseMode.Manual
            ? "Manuel lisans modu seçildi. İşlem lokal/offline ilerler."
            : "Online lisans modu seçildi. Online işlemler için internet gerekir.", LicenseStage.Neutral);
    }

    /// <summary>
    /// Also runs after every health probe through UpdateInternetBadge, so the online label follows
    /// _internetAvailable even when the mode does not change.
    /// </summary>
    private void UpdateModeVisuals()
    {
        var onlineReady = _internetAvailable;
        Color manualNormal = Color.FromArgb(22, 163, 74);
        Color manualSelected = Color.FromArgb(21, 128, 61);
        Color onlineNormal = Color.FromArgb(185, 28, 28);
        Color onlineSelected = Color.FromArgb(127, 29, 29);
        bool isManual = _currentMode == LicenseMode.Manual;
        bool isOnline = _currentMode == LicenseMode.Online;

        _manualModeButton.FlatAppearance.BorderSize = isManual ? 3 : 1;
        _manualModeButton.Text = isManual ? "✓ MANUEL" : "MANUEL";
        // The selected mode button takes the green palette and the other the red one; the online
        // button stays red while the gateway did not answer its last health check, and its label
        // says so too.
        ApplyButtonPalette(_manualModeButton, isManual ? manualNormal : onlineNormal, isManual ? manualSelected : onlineSelected);

        // A 3-pixel border marks the selected mode and a 1-pixel border the other one.
        _onlineModeButton.FlatAppearance.BorderSize = isOnline ? 3 : 1;
        var onlineLabel = onlineReady ? "ONLINE HAZIR" : "ONLINE YOK";
        _onlineModeButton.Text = isOnline ? "✓ " + onlineLabel : onlineLabel;
        ApplyButtonPalette(_onlineModeButton, isOnline && onlineReady ? manualNormal : onlineNormal, isOnline && onlineReady ? manualSelected : onlineSelected);
    }
    /// <summary>
    /// Replaces the left-hand buttons to match _currentMode. Manual mode gets request, file import,
    /// local check and WhatsApp; online mode gets submit, status check, pull and WhatsApp.
    /// </summary>
    private void RebuildActionButtons()
    {
        _actionPanel.Controls.Clear();
        _onlineSubmitButton = null;
        if (_currentMode == LicenseMode.Manual)
        {
            _actionPanel.Controls.Add(CreateColoredButton("Manuel Lisansla", async (sender, _) => await RunTrackedActionButtonAsync(sender, SaveManualRequestAsync).ConfigureAwait(true), 96, ActionBlue, ActionBluePressed));
            _actionPanel.Controls.Add(CreateColoredButton("Dosya Yükle", async (sender, _) => await RunTrackedActionButtonAsync(sender, ImportLicenseAsync).ConfigureAwait(true), 92, ActionBlue, ActionBluePressed));
            _actionPanel.Controls.Add(CreateColoredButton("Kontrol Et", async (sender, _) => await RunTrackedActionButtonAsync(sender, CheckLocalLicenseStatusAsync).ConfigureAwait(true), 92, ActionBlue, ActionBluePressed));
            _actionPanel.Controls.Add(CreateColoredButton("WhatsApp", async (sender, _) => await RunTrackedActionButtonAsync(sender, OpenWhatsAppManualRequestAsync).ConfigureAwait(true), 96, ActionBlue, ActionBluePressed));
        }
        else
        {
            // The submit button skips RunTrackedActionButtonAsync; its enabled state, text and
            // colour come from the OnlineRequestButtonState machine instead.
            _onlineSubmitButton = CreateColoredButton("Online Lisansla", async (_, _) => await RunOnlineSubmitActionAsync().ConfigureAwait(true), 142, ActionBlue, ActionBluePressed);
            _onlineSubmitButton.Name = "RalroRoLabelingLicenseOnlineSubmit";
            _onlineSubmitButton.AccessibleName = "RalroRoLabelingLicenseOnlineSubmit";
            _actionPanel.Controls.Add(_onlineSubmitButton);
            // Status check and pull both go through RunOnlineActionAsync, so they stop with
            // "İNTERNET GEREKİR" when the gateway health probe fails.
            var onlineCheckButton = CreateColoredButton("Lisansı Kontrol Et", async (sender, _) => await RunTrackedActionButtonAsync(sender, () => RunOnlineActionAsync(CheckOnlineLicenseStatusAsync)).ConfigureAwait(true), 124, ActionBlue, ActionBluePressed);
            onlineCheckButton.Name = "RalroRoLabelingLicenseOnlineCheck";
            onlineCheckButton.AccessibleName = "RalroRoLabelingLicenseOnlineCheck";
            _actionPanel.Controls.Add(onlineCheckButton);
            var onlinePullButton = CreateColoredButton("Lisansı Çek", async (sender, _) => await RunTrackedActionButtonAsync(sender, () => RunOnlineActionAsync(CheckApprovedLicenseAsync)).ConfigureAwait(true), 104, ActionBlue, ActionBluePressed);
            onlinePullButton.Name = "RalroRoLabelingLicensePull";
            onlinePullButton.AccessibleName = "RalroRoLabelingLicensePull";
            _actionPanel.Controls.Add(onlinePullButton);
            _actionPanel.Controls.Add(CreateColoredButton("WhatsApp", async (sender, _) => await RunTrackedActionButtonAsync(sender, OpenWhatsAppManualRequestAsync).ConfigureAwait(true), 96, ActionBlue, ActionBluePressed));
            // Applies the current submit state to the new button, so a running cooldown or a
            // Submitted state carries over when the user switches modes.
            RefreshOnlineRequestButton();
        }
    }

    /// <summary>
    /// Marks the submit as in progress and shows "Gönderiliyor..." before any await. A failed
    /// health probe counts as a failed attempt and starts the backoff.
    /// </summary>
    private async Task RunOnlineSubmitActionAsync()
    {
        if (!CanStartOnlineRequest())
            return;

        _onlineRequestInProgress = true;
        SetOnlineRequestButtonState(OnlineRequestButtonState.Sending);
        try
        {
            if (!await EnsureInternetReadyAsync().ConfigureAwait(true))
            {
                RegisterOnlineRequestFailure(null);
                return;
            }

            await SendOnlineRequestAsync().ConfigureAwait(true);
        }
        finally
        {
            _onlineRequestInProgress = false;
            if (_onlineRequestButtonState == OnlineRequestButtonState.Sending)
                RestoreOnlineRequestButtonAfterCancelledAttempt();
        }
    }

    /// <summary>
    /// Rejects a submit while anything else is running, while a cooldown is active, or after a
    /// confirmed submission. In the cooldown case it refreshes the countdown, which can flip the
    /// state to RetryReady, but this click still starts nothing.
    /// </summary>
    private bool CanStartOnlineRequest()
    {
        if (_trackedActionInProgress || _onlineRequestInProgress || _onlineRequestButtonState == OnlineRequestButtonState.Sending)
        {
            SetStatus("Online lisans talebi zaten gönderiliyor; ikinci kez gönderilmedi.", LicenseStage.Pending);
            return false;
        }

        if (_onlineRequestButtonState == OnlineRequestButtonState.RetryCooldown)
        {
            RefreshOnlineRequestCooldown();
            return false;
        }

        if (_onlineRequestButtonState == OnlineRequestButtonState.Submitted)
        {
            SetStatus("Lisans talebi daha önce başarıyla gönderildi. Onaydan sonra Lisansı Çek kullanın.", LicenseStage.Pending);
            return false;
        }

        return true;
    }

    private void SetOnlineRequestButtonState(OnlineRequestButtonState state)
    {
        _onlineRequestButtonState = state;
        RefreshOnlineRequestButton();
    }

    /// <summary>
    /// Maps the submit state to text, enabled flag and colour; the button is clickable only in
    /// Initial and RetryReady. With 42 seconds left, for example, it shows "Tekrar Gönder (42 sn)"
    /// on orange and stays disabled.
    /// </summary>
    private void RefreshOnlineRequestButton()
    {
        if (_onlineSubmitButton is null)
            return;

        var remainingSeconds = GetOnlineRetryRemainingSeconds();
        _onlineSubmitButton.Text = _onlineRequestButtonState switch
        {
            OnlineRequestButtonState.Sending => "Gönderiliyor...",
            OnlineRequestButtonState.RetryCooldown => "Tekrar Gönder (" + remainingSeconds + " sn)",
            OnlineRequestButtonState.RetryReady => "Tekrar Gönder",
            OnlineRequestButtonState.Submitted => "Talep Gönderildi",
            _ => "Online Lisansla"
        };
        _onlineSubmitButton.Enabled = _onlineRequestButtonState is OnlineRequestButtonState.Initial or OnlineRequestButtonState.RetryReady;

        var (buttonNormal, buttonPressed) = _onlineRequestButtonState switch
        {
            OnlineRequestButtonState.RetryCooldown => (Color.FromArgb(234, 88, 12), Color.FromArgb(194, 65, 12)),
            OnlineRequestButtonState.RetryReady => (ActionGreen, ActionGreenPressed),
            OnlineRequestButtonState.Submitted => (ActionGreen, ActionGreenPressed),
            _ => (ActionBlue, ActionBluePressed)
        };
        ApplyButtonPalette(_onlineSubmitButton, buttonNormal, buttonPressed);
    }

    /// <summary>
    /// Each failure in a row picks the next backoff step, and a server Retry-After is clamped to
    /// 30–300 seconds; the longer of the two wins. Trace: first failure gives 30 s; third failure
    /// with Retry-After 500 gives max(120, 300) = 300 s; from the fourth failure on, the local step
    /// stays at 300 s.
    /// </summary>
    private void RegisterOnlineRequestFailure(int? retryAfterSeconds)
    {
        _consecutiveOnlineRequestFailures = Math.Min(_consecutiveOnlineRequestFailures + 1, 4);
        int[] backoff = [30, 60, 120, 300];
        var localDelay = backoff[_consecutiveOnlineRequestFailures - 1];
        var serverDelay = retryAfterSeconds.HasValue ? Math.Clamp(retryAfterSeconds.Value, 30, 300) : 0;
        var delay = Math.Max(localDelay, serverDelay);
        _onlineRetryAvailableUtc = DateTimeOffset.UtcNow.AddSeconds(delay);
        SetOnlineRequestButtonState(OnlineRequestButtonState.RetryCooldown);
        _onlineRetryTimer.Start();
    }

    /// <summary>
    /// A confirmed or duplicate submission clears the failure count and any countdown, and locks
    /// the button in Submitted, where CanStartOnlineRequest rejects further submits.
    /// </summary>
    private void CompleteOnlineRequestSubmission()
    {
        _consecutiveOnlineRequestFailures = 0;
        _onlineRetryTimer.Stop();
        SetOnlineRequestButtonState(OnlineRequestButtonState.Submitted);
    }

    /// <summary>
    /// Used when an attempt ends without reaching the gateway; it keeps the "Tekrar Gönder" wording
    /// only if earlier attempts failed.
    /// </summary>
    private void RestoreOnlineRequestButtonAfterCancelledAttempt()
    {
        SetOnlineRequestButtonState(_consecutiveOnlineRequestFailures > 0 ? OnlineRequestButtonState.RetryReady : OnlineRequestButtonState.Initial);
    }

    /// <summary>
    /// Runs on each one-second tick; when the remaining time reaches 0, it stops the timer and
    /// enables the button as RetryReady.
    /// </summary>
    private void RefreshOnlineRequestCooldown()
    {
        if (_onlineRequestButtonState != OnlineRequestButtonState.RetryCooldown)
            return;

        if (GetOnlineRetryRemainingSeconds() <= 0)
        {
            _onlineRetryTimer.Stop();
            SetOnlineRequestButtonState(OnlineRequestButtonState.RetryReady);
            return;
        }

        RefreshOnlineRequestButton();
    }

    /// <summary>
    /// Rounds up so the label never shows 0 while time remains: 29.2 seconds left displays as 30,
    /// and any time past the deadline yields 0.
    /// </summary>
    private int GetOnlineRetryRemainingSeconds()
    {
        return Math.Max(0, (int)Math.Ceiling((_onlineRetryAvailableUtc - DateTimeOffset.UtcNow).TotalSeconds));
    }

    /// <summary>
    /// Runs one license action at a time. A second click while any tracked action or online submit
    /// runs only writes a Pending notice. The clicked button stays disabled during the action, and
    /// exceptions become an Error status instead of escaping the async event handler.
    /// </summary>
    private async Task RunTrackedActionButtonAsync(object? sender, Func<Task> action)
    {
        if (_trackedActionInProgress || _onlineRequestInProgress)
        {
            SetStatus("Başka bir lisans işlemi devam ediyor; ikinci komut başlatılmadı.", LicenseStage.Pending);
            return;
        }

        _trackedActionInProgress = true;
        var button = sender as Button;
        if (button is not null)
            button.Enabled = false;
        try
        {
            await action().ConfigureAwait(true);
            // The action reports its outcome only through SetStatus, so _lastStage decides
            // success: any stage other than Error marks the button green.
            if (_lastStage != LicenseStage.Error)
                MarkActionButtonCompleted(sender);
        }
        catch (Exception ex)
        {
            SetStatus("Lisans işlemi tamamlanamadı:" + Environment.NewLine + ex.Message, LicenseStage.Error);
        }
        finally
        {
            _trackedActionInProgress = false;
            // The button may have been disposed while the action ran, so it is re-enabled only if
            // it still exists.
            if (button is not null && !button.IsDisposed)
                button.Enabled = true;
        }
    }
    /// <summary>
    /// Colours a finished action button green; the colour lasts until RebuildActionButtons replaces
    /// the buttons.
    /// </summary>
    private static void MarkActionButtonCompleted(object? sender)
    {
        if (sender is Button button)
            ApplyButtonPalette(button, ActionGreen, ActionGreenPressed);
    }

    /// <summary>
    /// Shows or hides the log. Row 3 of the root grid becomes 108 pixels or 0, and the window
    /// height moves between 560 and 480, so the other rows keep their size.
    /// </summary>
    private void SetLogVisible(bool visible)
    {
        _logVisible = visible;
        _logPanel.Visible = visible;
        _statusBox.Visible = visible;
        _logToggleButton.Text = visible ? "Gizle" : "Göster";
        if (_rootLayout is not null && _rootLayout.RowStyles.Count >= 4)
        {
            _rootLayout.RowStyles[3].SizeType = SizeType.Absolute;
            _rootLayout.RowStyles[3].Height = visible ? 108 : 0;
        }
        Height = visible ? 560 : 480;
    }

    /// <summary>
    /// Fills the fixed combo lists, computes the machine fingerprint once, and pre-fills the phone
    /// box with the prefix. The first status combines the caller's message with a short guide to
    /// both modes.
    /// </summary>
    private void LoadDefaults(string initialMessage)
    {
        _programBox.Items.AddRange(new object[] { "Etiket Bastırma Programı" });
        _programBox.SelectedIndex = 0;
        _intendedUseBox.Items.AddRange(new object[] { "ETIKET_YAZDIRMA", "DATAMATRIX", "BARKOD", "KOLİLEME", "SERİLEŞTİRME" });
        _intendedUseBox.SelectedIndex = 0;
        // Later requests and gateway lookups read the fingerprint from this read-only box rather
        // than calling the service again.
        _fingerprintBox.Text = _fingerprintService.GetFingerprint();
        _facilityBox.Text = string.Empty;
        _phoneBox.Text = TurkishMobilePrefix;
        SetStatus(initialMessage + Environment.NewLine + "Manuel: Talep dosyası oluşturur, klasörü açar veya .lic yükler." + Environment.NewLine + "Online: Talep gönderir, durumu kontrol eder ve onaylı lisansı çeker.");
    }

    /// <summary>
    /// Both normalisers throw on malformed phone or e-mail input, so callers run
    /// ValidateManualRequestInputs before building a request. An untouched phone prefix or an empty
    /// e-mail local part becomes an empty string.
    /// </summary>
    private ActivationRequest BuildManualRequest()
    {
        var normalizedPhone = NormalizeTurkishMobilePhoneOrEmpty(_phoneBox.Text);
        var normalizedEmail = BuildEmailAddress();
        var request = LicenseProductProfile.CreateRequest(
            _customerBox.Text,
            _facilityBox.Text,
            _customerBox.Text,
            normalizedPhone,
            normalizedEmail,
            _programBox.SelectedItem?.ToString() ?? "Etiket Bastırma Programı",
            _intendedUseBox.SelectedItem?.ToString() ?? "ETIKET_YAZDIRMA",
            _fingerprintBox.Text,
            _serverUrlBox.Text,
            _noteBox.Text);
        // These fixed values overwrite what CreateRequest produced, so every request from this
        // form carries the same scope, role, deployment and usage. The scope string equals the
        // ExpectedLicenseScope written into the reports.
        request.RequestType = "Manual";
        request.FacilityName = _facilityBox.Text.Trim();
        request.ContactName = _customerBox.Text.Trim();
        request.LicenseDurationText = string.Empty;
        request.RequestedDurationDays = 0;
        request.LicenseScope = "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA";
        request.ProductRole = "ZebraLabelEditor";
        request.DeploymentMode = "WindowsStandalone";
        request.UsageType = "ETIKET_YAZDIRMA";
        request.IntendedUse = "ETIKET_YAZDIRMA";
        request.ProductEdition = "Zebra ZT411 Etiket Yazdırma";
        return request;
    }

    /// <summary>
    /// An online request is identical to a manual one except for its RequestType, so the request
    /// key and the stored files describe the same data.
    /// </summary>
    private ActivationRequest BuildOnlineRequest()
    {
        var request = BuildManualRequest();
        request.RequestType = "Online";
        return request;
    }

    /// <summary>
    /// Clears earlier red highlights, then collects every problem instead of stopping at the first.
    /// Invalid fields turn MistyRose and focus moves to the first one. The fingerprint is checked
    /// only when all visible fields are valid.
    /// </summary>
    private bool ValidateManualRequestInputs()
    {
        foreach (var control in new Control[] { _customerBox, _facilityBox, _phoneBox, _emailBox, _emailDomainBox, _emailCustomDomainBox })
            control.BackColor = Color.White;

        var errors = new List<string>();
        Control? firstInvalid = null;

        void Invalid(Control control, string message)
        {
            control.BackColor = Color.MistyRose;
            firstInvalid ??= control;
            errors.Add("- " + message);
        }

        if (string.IsNullOrWhiteSpace(_customerBox.Text))
            Invalid(_customerBox, "Ad Soyad boş bırakılamaz.");
        if (string.IsNullOrWhiteSpace(_facilityBox.Text))
            Invalid(_facilityBox, "Firma bilgisi zorunludur.");

        try
        {
            // An empty result means the box is blank or holds only the prefix ("missing"); an
            // exception means malformed digits, which gets the format hint instead.
            if (string.IsNullOrWhiteSpace(LicenseActivationForm.NormalizeTurkishMobilePhoneOrEmpty(_phoneBox.Text)))
                Invalid(_phoneBox, "GSM numarası eksik veya geçersizdir.");
        }
        catch
        {
            Invalid(_phoneBox, "GSM numarası +90 5XX XXX XX XX formatında olmalıdır.");
        }

        try
        {
            // Only the local-part box is tested for emptiness; an invalid domain throws from
            // BuildEmailAddress and lands in the catch, which also highlights the custom domain
            // box when it is shown.
            if (string.IsNullOrWhiteSpace(BuildEmailAddress()))
                Invalid(_emailBox, "E-posta adresi tamamlanmamıştır.");
        }
        catch
        {
            Invalid(_emailBox, "E-posta adresi tamamlanmamış veya geçersizdir.");
            if (_emailCustomDomainBox.Visible)
                _emailCustomDomainBox.BackColor = Color.MistyRose;
        }

        if (errors.Count > 0)
        {
            firstInvalid?.Focus();
            SetStatus("Lisans talebi gönderilemedi.\r\n\r\nLütfen aşağıdaki alanları kontrol edin:\r\n" + string.Join("\r\n", errors), LicenseStage.Error);
            return false;
        }

        if (string.IsNullOrWhiteSpace(_fingerprintBox.Text))
        {
            SetStatus("Makine parmak izi boş olamaz.", LicenseStage.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stops early if a valid license is already installed. Otherwise it writes the pending request
    /// file, records it in the request index with that path, saves a success report and opens the
    /// containing folder. Any exception becomes an Error status.
    /// </summary>
    private async Task SaveManualRequestAsync()
    {
        try
        {
            if (await TryGetValidLocalLicenseMessageAsync().ConfigureAwait(true))
                return;

            if (!ValidateManualRequestInputs())
                return;
            var request = BuildManualRequest();
            var pendingPath = await _requestStore.SavePendingFileAsync(request).ConfigureAwait(true);
            _lastManualRequestPath = pendingPath;
            await _requestStore.AddAsync(request, "ManualRequestFolderOpened", pendingPath).ConfigureAwait(true);
            await _reportStore.SaveAsync(new Licensing.LicenseValidationReport
            {
                Operation = "ManualLicenseRequestCreateAndOpenFolder",
                Success = true,
                Message = "Manuel lisans isteği oluşturuldu ve klasör açıldı.",
                FailureReason = "None",
                LicenseScope = request.LicenseScope,
                ExpectedLicenseScope = "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA",
                MachineFingerprint = request.MachineFingerprint,
                ExpectedMachineFingerprint = _fingerprintService.GetFingerprint(),
                LicenseServerUrl = request.LicenseServerUrl,
                OnlineStatus = "ManualOffline",
                Checks =
                [
                    "CONTROL_TOKEN=FAZ260_ZEBRA_MANUAL_REQUEST_FOLDER_OPENED",
                    "RequestType=" + request.RequestType,
                    "RequestId=" + request.RequestId,
                    "OperationalDataTouched=NO",
                    "ExportPath=" + pendingPath
                ]
            }).ConfigureAwait(true);

            // Falls back to the store's pending folder when the returned path has no directory
            // part.
            var folder = Path.GetDirectoryName(pendingPath) ?? _requestStore.PendingFolder;
            OpenFolder(folder);
            SetStatus("Manuel lisans isteği oluşturuldu. Klasör açıldı:" + Environment.NewLine + folder + Environment.NewLine + Environment.NewLine + "Dosya:" + Environment.NewLine + pendingPath, LicenseStage.Pending);
        }
        catch (Exception ex)
        {
            SetStatus("Manuel lisans isteği oluşturulamadı:" + Environment.NewLine + ex.Message, LicenseStage.Error);
        }
    }

    /// <summary>
    /// Makes sure a request file exists, selects it in Explorer, copies the chat text to the
    /// clipboard and opens the chat with the same text. The user still attaches the file by hand. A
    /// validation failure arrives here as an exception and becomes an Error status.
    /// </summary>
    private async Task OpenWhatsAppManualRequestAsync()
    {
        try
        {
            var pendingPath = await EnsureManualRequestFileForWhatsAppAsync().ConfigureAwait(true);
            TrySelectFileInExplorer(pendingPath);
            CopyWhatsAppMessageToClipboard(pendingPath);
            OpenWhatsAppChat(pendingPath);
            SetStatus("WhatsApp açıldı. Talep dosyası hazırlandı ve klasörde seçildi. Dosyayı WhatsApp'a ekleyip Gönder'e basınız:" + Environment.NewLine + pendingPath, LicenseStage.Pending);
        }
        catch (Exception ex)
        {
            SetStatus("WhatsApp hazırlığı yapılamadı:" + Environment.NewLine + ex.Message, LicenseStage.Error);
        }
    }

    /// <summary>
    /// Reuses the last request file while it still exists on disk. Otherwise it validates, writes a
    /// new pending file and records it in the index with the WhatsApp operation name.
    /// </summary>
    private async Task<string> EnsureManualRequestFileForWhatsAppAsync()
    {
        if (!string.IsNullOrWhiteSpace(_lastManualRequestPath) && File.Exists(_lastManualRequestPath))
            return _lastManualRequestPath;

        if (!ValidateManualRequestInputs())
            throw new InvalidOperationException("Önce zorunlu müşteri bilgilerini doldurun.");

        var request = BuildManualRequest();
        var pendingPath = await _requestStore.SavePendingFileAsync(request).ConfigureAwait(true);
        _lastManualRequestPath = pendingPath;
        await _requestStore.AddAsync(request, "ManualRequestWhatsappPrepared", pendingPath).ConfigureAwait(true);
        return pendingPath;
    }

    /// <summary>
    /// Explorer's /select switch opens the folder with the file highlighted. If the file is gone,
    /// or starting Explorer throws, it falls back to opening the folder itself.
    /// </summary>
    private static void TrySelectFileInExplorer(string pendingPath)
    {
        try
        {
            if (File.Exists(pendingPath))
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + pendingPath + "\"",
                    UseShellExecute = true
                };
                Process.Start(psi);
                return;
            }

            var folder = Path.GetDirectoryName(pendingPath);
            if (!string.IsNullOrWhiteSpace(folder))
                OpenFolder(folder);
        }
        catch
        {
            var folder = Path.GetDirectoryName(pendingPath);
            if (!string.IsNullOrWhiteSpace(folder))
                OpenFolder(folder);
        }
    }

    private static void CopyWhatsAppMessageToClipboard(string requestPath)
    {
        try
        {
            Clipboard.SetText(BuildWhatsAppMessage(requestPath));
        }
        catch
        {
            // Clipboard may be locked by another application. WhatsApp can still be opened with the same prefilled message.
        }
    }

    /// <summary>
    /// EscapeDataString encodes the line breaks and Turkish letters of the message for the query
    /// string, and UseShellExecute hands the link to the default browser or registered handler.
    /// </summary>
    private static void OpenWhatsAppChat(string requestPath)
    {
        const string phone = "905000000000";
        var message = BuildWhatsAppMessage(requestPath);
        var url = "https://wa.me/" + phone + "?text=" + Uri.EscapeDataString(message);
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Only the file name is included, so no local path appears in the chat text.
    /// </summary>
    private static string BuildWhatsAppMessage(string requestPath)
    {
        return "Merhaba RalroRo, manuel lisans talep dosyam hazır." + Environment.NewLine +
               "Dosya adı: " + Path.GetFileName(requestPath) + Environment.NewLine +
               "Lütfen bu dosyayı inceleyip lisans işlemini başlatır mısınız?";
    }

    /// <summary>
    /// Submits an online request once. It stops if a valid license exists or input is invalid, and
    /// treats a recent identical request as already submitted. Otherwise it saves a pending file,
    /// calls the gateway, then writes receipt, outcome file, index entry and report. The flags
    /// below decide how a later exception is reported and whether it triggers backoff.
    /// </summary>
    private async Task SendOnlineRequestAsync()
    {
        // These locals survive into the catch block: what was built, whether the gateway was
        // called, whether it confirmed success, and the Retry-After it returned.
        ActivationRequest? requestForFailure = null;
        string? requestKeyForFailure = null;
        var gatewaySubmissionAttempted = false;
        var gatewayConfirmedSuccess = false;
        int? gatewayRetryAfterSeconds = null;

        try
        {
            if (await TryGetValidLocalLicenseMessageAsync().ConfigureAwait(true))
                return;

            if (!ValidateManualRequestInputs())
                return;
            var request = BuildOnlineRequest();
            requestForFailure = request;
            var requestKey = BuildOnlineRequestKey(request);
            requestKeyForFailure = requestKey;
            // A receipt or in-session key for the same key counts as a duplicate, and
            // CompleteOnlineRequestSubmission then locks the button as Submitted without
            // contacting the gateway again.
            var duplicate = await IsRecentOnlineRequestDuplicateAsync(requestKey, request.LicenseServerUrl).ConfigureAwait(true);
            if (duplicate.IsDuplicate)
            {
                CompleteOnlineRequestSubmission();
                SetStatus(duplicate.Message, LicenseStage.Pending);
                return;
            }
            // The pending file is written before the gateway call, so the request stays on disk
            // even if the call fails or throws.
            var pendingPath = await _requestStore.SavePendingFileAsync(request).ConfigureAwait(true);
            SetStatus("Online lisans başvurusu gönderiliyor..." + Environment.NewLine + request.RequestId, LicenseStage.Pending);

            // Set just before the call, so an exception from SubmitRequestAsync itself still
            // counts as an attempt and starts the backoff.
            gatewaySubmissionAttempted = true;
            var result = await _gateway.SubmitRequestAsync(request).ConfigureAwait(true);
            gatewayConfirmedSuccess = result.Success;
            gatewayRetryAfterSeconds = result.RetryAfterSeconds;

            if (gatewayConfirmedSuccess)
            {
                // After a confirmed submit, the pending file is rebound to the gateway's
                // RequestId. The key and a "Submitted" receipt are recorded before the button
                // locks, so the next click finds the duplicate.
                pendingPath = await _requestStore.RebindPendingRequestIdAsync(pendingPath, request, result.RequestId).ConfigureAwait(true);
                _lastOnlineRequestKey = requestKey;
                SaveOnlineRequestReceipt(requestKey, request, "Submitted");
                CompleteOnlineRequestSubmission();
            }

            // The outcome file is written whatever the result. A failed submit gets a
            // "QueuedLocal" receipt, which IsRecentOnlineRequestDuplicateAsync does not treat as a
            // duplicate, so a later retry is allowed.
            var outcomePath = await _requestStore.SaveOutcomeFileAsync(request, result.Success, result).ConfigureAwait(true);
            if (!gatewayConfirmedSuccess)
                SaveOnlineRequestReceipt(requestKey, request, "QueuedLocal");
            await _requestStore.AddAsync(request, result.Success ? "Submitted" : "QueuedLocal", result.Message + " | Pending=" + pendingPath + " | Outcome=" + outcomePath).ConfigureAwait(true);
            await _reportStore.SaveAsync(new Licensing.LicenseValidationReport
            {
                Operation = "OnlineRequestSubmit",
                Success = result.Success,
                Message = result.Message,
                FailureReason = result.Success ? "None" : "GatewayUnavailable",
                LicenseScope = request.LicenseScope,
                ExpectedLicenseScope = "ZebraLabelEditor:WindowsStandalone:ETIKET_YAZDIRMA",
                MachineFingerprint = request.MachineFingerprint,
                ExpectedMachineFingerprint = _fingerprintService.GetFingerprint(),
                LicenseServerUrl = request.LicenseServerUrl,
                GatewayEndpoint = result.Endpoint,
                OnlineStatus = string.IsNullOrWhiteSpace(result.Status) ? "Local" : result.Status,
                Checks =
                [
                    "RequestId=" + (string.IsNullOrWhiteSpace(result.RequestId) ? request.RequestId : result.RequestId),
                    "RequestSubmitted=" + result.Success,
                    "OperationalDataTouched=NO"
                ]
            }).ConfigureAwait(true);

            // On failure, the status lists the local file paths and the button goes into cooldown,
            // using the gateway's Retry-After when one was given.
            if (!result.Success)
            {
                SetStatus("Lisans talebi merkeze kaydedilemedi. Süre dolunca Tekrar Gönder ile yeniden deneyin." + Environment.NewLine + "Talep ID: " + request.RequestId + Environment.NewLine + result.Message + Environment.NewLine + "Yerel pending: " + pendingPath + Environment.NewLine + "Yerel sonuç: " + outcomePath, LicenseStage.Error);
                RegisterOnlineRequestFailure(result.RetryAfterSeconds);
                return;
            }

            SetStatus("Müşteri lisans talebi gönderdi. Onay bekliyor." + Environment.NewLine + result.Message + Environment.NewLine + "Talep ID: " + (string.IsNullOrWhiteSpace(result.RequestId) ? request.RequestId : result.RequestId) + Environment.NewLine + "Durum: " + (string.IsNullOrWhiteSpace(result.Status) ? "Local" : result.Status) + Environment.NewLine + "Endpoint: " + (string.IsNullOrWhiteSpace(result.Endpoint) ? "-" : result.Endpoint) + Environment.NewLine + "Yerel pending: " + pendingPath + Environment.NewLine + "Yerel sonuç: " + outcomePath + Environment.NewLine + "Onaydan sonra 'Lisansı Çek' düğmesine basın.", LicenseStage.Pending);
        }
        catch (Exception ex)
        {
            // Once the gateway confirmed success, the button is already Submitted, so a later
            // failure while writing local records is only reported as Pending.
            if (gatewayConfirmedSuccess)
            {
                SetStatus("Lisans talebi gateway tarafından başarıyla alındı; yalnızca yerel sonuç kaydı tamamlanamadı." + Environment.NewLine + ex.Message, LicenseStage.Pending);
                return;
            }

            // If the request was built, it is queued locally with a failure outcome and a
            // "QueuedLocal" receipt; a failure during that queuing is reported together with the
            // original error.
            if (requestForFailure is not null)
            {
                try
                {
                    var requestKey = requestKeyForFailure ?? BuildOnlineRequestKey(requestForFailure);
                    var pendingPath = await _requestStore.SavePendingFileAsync(requestForFailure).ConfigureAwait(true);
                    var failedPath = await _requestStore.SaveOutcomeFileAsync(requestForFailure, false, new { error = ex.Message }).ConfigureAwait(true);
                    SaveOnlineRequestReceipt(requestKey, requestForFailure, "QueuedLocal");
                    await _requestStore.AddAsync(requestForFailure, "QueuedLocal", ex.Message + " | Pending=" + pendingPath + " | Failed=" + failedPath).ConfigureAwait(true);
                    SetStatus("Online gönderim yapılamadı. Talep yerel kayıt altına alındı." + Environment.NewLine + "Pending: " + pendingPath + Environment.NewLine + "Failed: " + failedPath + Environment.NewLine + ex.Message, LicenseStage.Error);
                }
                catch (Exception queueEx)
                {
                    SetStatus("Online gönderim ve yerel kuyruk kaydı tamamlanamadı." + Environment.NewLine + ex.Message + Environment.NewLine + queueEx.Message, LicenseStage.Error);
                }
            }
            else
            {
                SetStatus("Online lisans talebi hazırlanamadı: " + ex.Message, LicenseStage.Error);
            }

            // Backoff applies only when the gateway was actually contacted. Failures before that
            // point, such as building the request, return the button to its resting state. After
            // an exception from SubmitRequestAsync, gatewayRetryAfterSeconds is still null, so
            // only the local backoff step applies.
            if (gatewaySubmissionAttempted)
                RegisterOnlineRequestFailure(gatewayRetryAfterSeconds);
            else
                RestoreOnlineRequestButtonAfterCancelledAttempt();
        }
    }

    /// <summary>
    /// Runs silent recovery first, so a standard or gateway license found on the way is installed
    /// before the check. It then verifies what storage holds, saves a report and shows Active or
    /// Error.
    /// </summary>
    private async Task CheckLocalLicenseStatusAsync()
    {
        await TryRecoverStandardLicenseAsync(writeStatus: false).ConfigureAwait(true);
        var license = await _storage.LoadAsync().ConfigureAwait(true);
        var result = _verifier.Verify(license);
        RefreshLicenseSummary();
        await _reportStore.SaveAsync(_verifier.BuildReport(license, result, "ManualLocalLicenseStatusCheck")).ConfigureAwait(true);
        SetStatus(result.Success
            ? "Lisans Durumu AKTİF" + Environment.NewLine + BuildLocalSummaryText(license, result)
            : "Lisans durumu aktif değil:" + Environment.NewLine + result.Message, result.Success ? LicenseStage.Active : LicenseStage.Error);
    }

    /// <summary>
    /// Reads only the gateway status for this fingerprint and installs nothing; the pull button
    /// does the download.
    /// </summary>
    private async Task CheckOnlineLicenseStatusAsync()
    {
        SetStatus("Online lisans durumu kontrol ediliyor...", LicenseStage.Pending);
        var status = await _gateway.FetchApprovedLicenseByFingerprintAsync(_serverUrlBox.Text, _fingerprintBox.Text).ConfigureAwait(true);
        if (status is null)
        {
            SetStatus("Online lisans bilgisi bulunamadı veya gateway yanıt vermedi.", LicenseStage.Error);
            return;
        }

        // A revoked license is Error. An active one, or one that comes with a license body, is
        // WaitingPull, meaning ready to download. Anything else is still Pending approval.
        var stage = status.Revoked ? LicenseStage.Error : status.Active || status.License is not null ? LicenseStage.WaitingPull : LicenseStage.Pending;
        SetStatus("Online lisans durumu:" + Environment.NewLine + "Durum: " + (string.IsNullOrWhiteSpace(status.Status) ? "-" : status.Status) + Environment.NewLine + "Bilinen: " + (status.Known ? "Evet" : "Hayır") + Environment.NewLine + "Aktif: " + (status.Active ? "Evet" : "Hayır") + Environment.NewLine + "Revoked: " + (status.Revoked ? "Evet" : "Hayır") + Environment.NewLine + "Endpoint: " + status.SourceUrl + Environment.NewLine + status.Message, stage);
    }

    /// <summary>
    /// Tries sources in order: recovery (existing, standard file, gateway), then local data applied
    /// to the form, then the approved-license pull in online mode. After a successful recovery it
    /// returns even when no form field changed.
    /// </summary>
    private async Task FetchDataAsync()
    {
        if (await TryRecoverStandardLicenseAsync(writeStatus: true).ConfigureAwait(true))
        {
            if (await ApplyLocalLicenseDataToFormAsync().ConfigureAwait(true))
            {
                RefreshLicenseSummary();
                SetStatus("Lisans verisi lokal kayıttan alındı ve sol müşteri formuna işlendi.", LicenseStage.Active);
            }
            return;
        }

        if (await ApplyLocalLicenseDataToFormAsync().ConfigureAwait(true))
        {
            RefreshLicenseSummary();
            SetStatus("Lisans verisi lokal kayıttan alındı ve sol müşteri formuna işlendi.", LicenseStage.Active);
            return;
        }

        if (_currentMode == LicenseMode.Online)
        {
            await RunOnlineActionAsync(CheckApprovedLicenseAsync).ConfigureAwait(true);
            return;
        }

        SetStatus("Lokal lisans verisi bulunamadı. Manuel modda .lic dosyası yükleyin veya manuel talep oluşturun.", LicenseStage.Error);
    }

    /// <summary>
    /// Fills the form from the stored license and then from the newest matching request. The
    /// license's customer name overwrites the name box; company and contact are filled only when
    /// empty. Returns whether anything changed, and false on any exception.
    /// </summary>
    private async Task<bool> ApplyLocalLicenseDataToFormAsync()
    {
        try
        {
            var changed = false;
            var license = await _storage.LoadAsync().ConfigureAwait(true);
            var customer = license?.CustomerName?.Trim() ?? string.Empty;
            var program = license?.ProductName?.Trim() ?? string.Empty;
            var edition = license?.ProductEdition?.Trim() ?? string.Empty;
            var usage = license?.UsageType?.Trim() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(customer))
            {
                _customerBox.Text = customer;
                if (string.IsNullOrWhiteSpace(_facilityBox.Text))
                    _facilityBox.Text = customer;
                if (string.IsNullOrWhiteSpace(_contactBox.Text))
                    _contactBox.Text = customer;
                changed = true;
            }

            // The || short-circuits, so the edition is tried only when the product name matches no
            // item in the program list.
            if (SelectComboValue(_programBox, program) || SelectComboValue(_programBox, edition))
                changed = true;
            if (SelectComboValue(_intendedUseBox, usage))
                changed = true;

            if (await ApplyLastActivationRequestDataToFormAsync().ConfigureAwait(true))
                changed = true;

            return changed;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks stored requests newest first, skipping other machines and other product roles. It
    /// stops at the first request that filled at least one field, so older requests only fill in
    /// when newer ones added nothing.
    /// </summary>
    private async Task<bool> ApplyLastActivationRequestDataToFormAsync()
    {
        var applied = false;
        var currentFingerprint = _fingerprintBox.Text.Trim();
        foreach (var request in await LoadRecentActivationRequestsAsync().ConfigureAwait(true))
        {
            if (!IsSameMachineRequest(request, currentFingerprint))
                continue;

            // The |= operator does not short-circuit, so every field gets its chance even after an
            // earlier one was filled. Later arguments of SetTextIfEmpty are fallbacks when the
            // first value is blank.
            applied |= SetTextIfEmpty(_customerBox, request.CustomerName, request.DisplayName);
            applied |= SetTextIfEmpty(_facilityBox, request.FacilityName, request.CompanyName, request.CustomerName);
            applied |= SetTextIfEmpty(_contactBox, request.ContactName, request.CustomerName);
            applied |= SetTextIfEmpty(_phoneBox, request.ContactPhone);
            applied |= ApplyEmailAddressIfEmpty(request.ContactEmail);
            applied |= SelectComboValue(_programBox, FirstNonEmpty(request.ProgramName, request.TrackingSystem, request.ProductName, request.ProductEdition));
            applied |= SelectComboValue(_intendedUseBox, FirstNonEmpty(request.IntendedUse, request.UsageType));
            if (applied)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Merges index entries with up to 50 newest JSON files from each of the sent, pending, failed
    /// and receipt folders, then sorts everything by stored time, newest first. The same request
    /// can appear twice; later copies fill nothing new because SetTextIfEmpty skips filled boxes.
    /// </summary>
    private async Task<IReadOnlyList<ActivationRequest>> LoadRecentActivationRequestsAsync()
    {
        var requests = new List<(ActivationRequest Request, DateTimeOffset StoredUtc)>();
        try
        {
            var document = await _requestStore.LoadAsync().ConfigureAwait(true);
            if (document?.Items is not null)
            {
                foreach (var item in document.Items)
                {
                    if (item.Request is not null)
                        requests.Add((item.Request, item.StoredUtc));
                }
            }
        }
        catch
        {
            // Index corruption is optional; fall back to request JSON files below.
        }

        foreach (var folder in new[] { _requestStore.SentFolder, _requestStore.PendingFolder, _requestStore.FailedFolder, GetOnlineRequestReceiptDir() })
        {
            try
            {
                if (!Directory.Exists(folder))
                    continue;
                foreach (var path in Directory.EnumerateFiles(folder, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(50))
                {
                    var request = TryLoadActivationRequest(path);
                    if (request is not null)
                        requests.Add((request, File.GetLastWriteTimeUtc(path)));
                }
            }
            catch
            {
                // Best effort only.
            }
        }

        return requests.OrderByDescending(item => item.StoredUtc).Select(item => item.Request).ToList();
    }

    /// <summary>
    /// A blank fingerprint on either side never matches. Fingerprints compare trimmed and
    /// case-insensitively, and a request without a product role is accepted as belonging to this
    /// product.
    /// </summary>
    private bool IsSameMachineRequest(ActivationRequest request, string fingerprint)
    {
        return !string.IsNullOrWhiteSpace(fingerprint)
            && !string.IsNullOrWhiteSpace(request.MachineFingerprint)
            && string.Equals(request.MachineFingerprint.Trim(), fingerprint, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(request.ProductRole) || string.Equals(request.ProductRole.Trim(), "ZebraLabelEditor", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts either a wrapper object with a "request" or "Request" property, as in the receipt
    /// files, or a bare request; a file that is empty, unreadable or not JSON yields null.
    /// </summary>
    private static ActivationRequest? TryLoadActivationRequest(string path)
    {
        try
        {
            var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json))
                return null;
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("request", out var requestElement) || document.RootElement.TryGetProperty("Request", out requestElement))
                return JsonSerializer.Deserialize<ActivationRequest>(requestElement.GetRawText(), JsonOptions);
            return JsonSerializer.Deserialize<ActivationRequest>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Counts a box as empty when it is blank or holds only the phone prefix, then writes the first
    /// non-blank value, trimmed. Returns false when the box was already filled or every value is
    /// blank.
    /// </summary>
    private static bool SetTextIfEmpty(TextBox box, params string[] values)
    {
        if (!string.IsNullOrWhiteSpace(box.Text) && !string.Equals(box.Text.Trim(), TurkishMobilePrefix, StringComparison.OrdinalIgnoreCase))
            return false;
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
                continue;
            box.Text = value.Trim();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Typing in the phone box accepts only digits, spaces, '+' and control keys such as Backspace.
    /// Pasted text does not pass through KeyPress; NormalizeTurkishMobilePhoneOrEmpty rejects other
    /// characters at validation.
    /// </summary>
    private void ConfigureContactValidation()
    {
        _phoneBox.KeyPress += (_, e) =>
        {
            if (!char.IsControl(e.KeyChar)
                && !char.IsDigit(e.KeyChar)
                && !char.IsWhiteSpace(e.KeyChar)
                && e.KeyChar != '+')
            {
                e.Handled = true;
            }
        };

        // On entry, the caret goes after the prepared prefix; on leaving, the text is reformatted.
        _phoneBox.Enter += (_, _) => MoveCaretToPreparedPhonePrefix(_phoneBox);
        _phoneBox.Leave += (_, _) => NormalizePhoneBoxText();
    }

    /// <summary>
    /// Blocks typing '@' in the local part, since the domain comes from the combo. The list is
    /// filled only once, and index 0 is selected before the change handler is attached, so the
    /// handler does not run at start-up.
    /// </summary>
    private void ConfigureEmailDomainBox()
    {
        _emailBox.KeyPress += (_, e) =>
        {
            if (e.KeyChar == '@')
                e.Handled = true;
        };

        if (_emailDomainBox.Items.Count == 0)
            _emailDomainBox.Items.AddRange(new object[] { "hotmail.com", "gmail.com", "outlook.com", "yahoo.com", "icloud.com", "Özel" });
        _emailDomainBox.SelectedIndex = 0;
        _emailDomainBox.SelectedIndexChanged += (_, _) => ApplyEmailDomainSelection();
    }

    /// <summary>
    /// Both spellings, with and without the Turkish letter, count as the custom choice, and focus
    /// jumps to the custom box so the domain can be typed at once.
    /// </summary>
    private void ApplyEmailDomainSelection()
    {
        var selected = _emailDomainBox.SelectedItem?.ToString()?.Trim();
        var isCustom = string.Equals(selected, "Özel", StringComparison.OrdinalIgnoreCase)
            || string.Equals(selected, "Ozel", StringComparison.OrdinalIgnoreCase);

        _emailCustomDomainBox.Visible = isCustom;
        if (isCustom)
            _emailCustomDomainBox.Focus();
    }

    private bool ApplyEmailAddressIfEmpty(string address)
    {
        if (!string.IsNullOrWhiteSpace(_emailBox.Text))
            return false;

        var normalized = (address ?? string.Empty).Trim();
        var at = normalized.LastIndexOf('@');
        if (at <= 0 || at == normalized.Length - 1)
            return false;

        _emailBox.Text = normalized[..at];
        var domain = normalized[(at + 1)..].ToLowerInvariant();
        var index = _emailDomainBox.Items.Cast<object>()
            .Select((item, i) => new { item, i })
            .FirstOrDefault(x => string.Equals(x.item?.ToString(), domain, StringComparison.OrdinalIgnoreCase))?.i ?? -1;
        if (index >= 0)
        {
            _emailDomainBox.SelectedIndex = index;
        }
        else
        {
            _emailDomainBox.SelectedIndex = _emailDomainBox.Items.Count - 1;
            _emailCustomDomainBox.Text = domain;
        }
        return true;
    }

    private string BuildEmailAddress()
    {
        var local = (_emailBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(local))
            return string.Empty;

        if (local.Contains('@') || local.Any(char.IsWhiteSpace))
            throw new InvalidOperationException("E-posta kullanıcı adı @ veya boşluk içeremez.");

        var selected = _emailDomainBox.SelectedItem?.ToString()?.Trim() ?? "hotmail.com";
        var domain = string.Equals(selected, "Özel", StringComparison.OrdinalIgnoreCase)
            || string.Equals(selected, "Ozel", StringComparison.OrdinalIgnoreCase)
            ? _emailCustomDomainBox.Text
            : selected;

        domain = domain.Trim().TrimStart('@').ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(domain) || domain.Any(char.IsWhiteSpace) || !domain.Contains('.') || domain.StartsWith('.') || domain.EndsWith('.'))
            throw new InvalidOperationException("E-posta alan adı geçersiz.");

        return NormalizeEmailOrEmpty(local + "@" + domain);
    }

    /// <summary>
    /// Puts the caret after "+90 5" only when the box holds just the prefix and nothing is
    /// selected, so typing continues the number.
    /// </summary>
    private static void MoveCaretToPreparedPhonePrefix(TextBox box)
    {
        if (string.Equals(box.Text, TurkishMobilePrefix, StringComparison.Ordinal) && box.SelectionLength == 0)
            box.SelectionStart = box.TextLength;
    }

    /// <summary>
    /// Reformats the phone text on leaving the box. Unchanged text is left alone so the caret and
    /// undo history stay put; otherwise the caret moves to the end of the new text.
    /// </summary>
    private void NormalizePhoneBoxText()
    {
        if (_normalizingPhoneBox)
            return;

        var original = _phoneBox.Text ?? string.Empty;
        var normalized = EnsureTurkishMobilePrefix(original);
        if (string.Equals(original, normalized, StringComparison.Ordinal))
            return;

        _normalizingPhoneBox = true;
        try
        {
            _phoneBox.Text = normalized;
            _phoneBox.SelectionStart = _phoneBox.Text.Length;
        }
        finally
        {
            _normalizingPhoneBox = false;
        }
    }

    /// <summary>
    /// Reformats partial input for display, tolerating any length. A leading 90 or 0 is dropped
    /// from the digits. "0532 123 4567" becomes "+90 532 123 45 67", blank input gives the bare
    /// prefix, and digits not starting with 5 are appended after the prefix, so "212" gives "+90
    /// 5212".
    /// </summary>
    private static string EnsureTurkishMobilePrefix(string text)
    {
        var value = (text ?? string.Empty).TrimStart();
        if (string.IsNullOrWhiteSpace(value))
            return TurkishMobilePrefix;

        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.StartsWith("90", StringComparison.Ordinal))
            digits = digits[2..];
        else if (digits.StartsWith("0", StringComparison.Ordinal))
            digits = digits[1..];

        if (string.IsNullOrWhiteSpace(digits))
            return TurkishMobilePrefix;

        if (!digits.StartsWith("5", StringComparison.Ordinal))
            return TurkishMobilePrefix + digits;

        return FormatTurkishMobileDigitsForDisplay(digits);
    }

    /// <summary>
    /// Cuts the digits to ten and groups them 3-3-2-2, showing only the groups reached so far:
    /// "53212" gives "+90 532 12", and "5321234567" gives "+90 532 123 45 67".
    /// </summary>
    private static string FormatTurkishMobileDigitsForDisplay(string digits)
    {
        if (digits.Length > 10)
            digits = digits[..10];

        if (digits.Length <= 3)
            return "+90 " + digits;
        if (digits.Length <= 6)
            return "+90 " + digits[..3] + " " + digits[3..];
        if (digits.Length <= 8)
            return "+90 " + digits[..3] + " " + digits.Substring(3, 3) + " " + digits[6..];

        return "+90 " + digits[..3] + " " + digits.Substring(3, 3) + " " + digits.Substring(6, 2) + " " + digits[8..];
    }

    /// <summary>
    /// Strict form used for requests. Only digits, spaces and '+' are allowed. It drops a leading
    /// 90 and then a leading 0, and requires exactly ten digits starting with 5: "+90 0532 123 45
    /// 67" passes as "+90 532 123 45 67", while nine digits throw.
    /// </summary>
    private static string NormalizeTurkishMobilePhoneOrEmpty(string phone)
    {
        var value = (phone ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, TurkishMobilePrefix, StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        if (value.Any(ch => !char.IsDigit(ch) && !char.IsWhiteSpace(ch) && ch != '+'))
            throw new InvalidOperationException("GSM sadece rakamlardan olusmali ve +90 5 ile baslamalidir.");

        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.StartsWith("90", StringComparison.Ordinal))
            digits = digits[2..];

        if (digits.StartsWith("0", StringComparison.Ordinal))
            digits = digits[1..];

        if (digits.Length != 10 || digits[0] != '5')
            throw new InvalidOperationException("GSM +90 5XX XXX XX XX formatinda olmalidir.");

        return "+90 " + digits[..3] + " " + digits.Substring(3, 3) + " " + digits.Substring(6, 2) + " " + digits.Substring(8, 2);
    }

    /// <summary>
    /// Lower-cases the address and requires exactly one '@' that is not first, no spaces, and a dot
    /// at least two places after the '@' that is not last. "user@.com" throws because the last dot
    /// sits right after the '@'.
    /// </summary>
    private static string NormalizeEmailOrEmpty(string email)
    {
        var value = (email ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var at = value.IndexOf('@');
        if (value.Any(char.IsWhiteSpace) || at <= 0 || at != value.LastIndexOf('@') || value.LastIndexOf('.') <= at + 1 || value.EndsWith(".", StringComparison.Ordinal))
            throw new InvalidOperationException("E-posta adresi gecersiz.");

        return value;
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Selects the first item whose text equals the value, ignoring case. A blank or unmatched
    /// value leaves the selection unchanged and returns false.
    /// </summary>
    private static bool SelectComboValue(ComboBox combo, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (string.Equals(combo.Items[i]?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Gate for online actions: the action runs only after the health probe reports the gateway
    /// reachable.
    /// </summary>
    private async Task RunOnlineActionAsync(Func<Task> action)
    {
        if (!await EnsureInternetReadyAsync().ConfigureAwait(true))
            return;

        await action().ConfigureAwait(true);
    }

    /// <summary>
    /// Returns true when a verified license is already stored. It then fills the form, refreshes
    /// the summary and writes an Active status, and callers treat true as a reason to send no new
    /// request.
    /// </summary>
    private async Task<bool> TryGetValidLocalLicenseMessageAsync()
    {
        await TryRecoverStandardLicenseAsync(writeStatus: false).ConfigureAwait(true);
        var existing = await _storage.LoadAsync().ConfigureAwait(true);
        var existingResult = _verifier.Verify(existing);
        if (existing is not null && existingResult.Success)
        {
            await ApplyLocalLicenseDataToFormAsync().ConfigureAwait(true);
            RefreshLicenseSummary();
            SetStatus("Bu makinede gecerli lisans zaten kayitli. Tekrar lisans talebi gonderilmedi." + Environment.NewLine + BuildLocalSummaryText(existing, existingResult), LicenseStage.Active);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Hashes only product, device, role, deployment, usage, scope and server fields, not contact
    /// data. The same machine and scope therefore give the same key even after the name or phone
    /// changes. Values are trimmed and upper-cased and joined with the U+001F separator, then
    /// hashed to 64 hex characters with SHA-256.
    /// </summary>
    private static string BuildOnlineRequestKey(ActivationRequest request)
    {
        var canonical = string.Join("\u001F", new[]
        {
            request.ProductId,
            request.ProductDeviceId,
            request.CanonicalDeviceId,
            request.CanonicalDeviceIdStandard,
            request.ProductRole,
            request.DeploymentMode,
            request.UsageType,
            request.LicenseScope
            ,request.LicenseServerUrl
        }.Select(value => (value ?? string.Empty).Trim().ToUpperInvariant()));
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Decides whether a submit would repeat one already made. Without a receipt file, only the
    /// in-session key counts. A receipt that is not "Submitted", is older than 24 hours, is
    /// unreadable, or that the gateway reports as missing, does not block; the last three are moved
    /// aside. A gateway answer that cannot be verified blocks the submit.
    /// </summary>
    private async Task<(bool IsDuplicate, string Message)> IsRecentOnlineRequestDuplicateAsync(string requestKey, string baseUrl)
    {
        var path = GetOnlineRequestReceiptPath(requestKey);
        if (!File.Exists(path))
            return string.Equals(_lastOnlineRequestKey, requestKey, StringComparison.OrdinalIgnoreCase)
                ? (true, "Bu lisans talebi bu oturumda zaten gonderildi. Tekrar gonderilmedi.")
                : (false, string.Empty);

        try
        {
            var json = File.ReadAllText(path);
            var receipt = JsonSerializer.Deserialize<OnlineRequestReceipt>(json, JsonOptions);
            if (receipt?.Request is null || !string.Equals(receipt.LocalStatus, "Submitted", StringComparison.OrdinalIgnoreCase))
                return (false, string.Empty);

            // A receipt older than 24 hours is moved to the Stale folder tagged "expired", and the
            // session key is dropped, so the request may be sent again.
            if (DateTimeOffset.UtcNow - receipt.StoredUtc.ToUniversalTime() > TimeSpan.FromHours(24))
            {
                QuarantineOnlineRequestReceipt(path, "expired");
                _lastOnlineRequestKey = null;
                return (false, string.Empty);
            }

            var requestJson = JsonSerializer.Serialize(receipt.Request, JsonOptions);
            // Checks against the server URL stored in the receipt when it has one, so a receipt is
            // tested against the gateway it was sent to, even if the URL box changed since.
            var presence = await RalroRo.Licensing.Core.GatewayRequestPresenceProbe
                .CheckAsync(string.IsNullOrWhiteSpace(receipt.LicenseServerUrl) ? baseUrl : receipt.LicenseServerUrl, requestJson)
                .ConfigureAwait(true);

            if (presence == RalroRo.Licensing.Core.GatewayRequestPresence.Missing)
            {
                QuarantineOnlineRequestReceipt(path, "gateway-missing");
                _lastOnlineRequestKey = null;
                return (false, string.Empty);
            }

            // When the gateway state cannot be verified, the submit is blocked rather than risking
            // a second request; the user is pointed to retrying or pulling the license.
            if (presence == RalroRo.Licensing.Core.GatewayRequestPresence.NotVerified)
            {
                return (true,
                    "Önceki online lisans talebinin gateway durumu doğrulanamadı. Güvenlik için ikinci talep gönderilmedi." + Environment.NewLine +
                    "Bağlantıyı kontrol edip tekrar deneyin veya Lisansı Çek kullanın.");
            }

            return (true,
                "Bu lisans talebi gateway üzerinde hâlâ kayıtlı. Tekrar gönderilmedi." + Environment.NewLine +
                "Talep ID: " + receipt.RequestId + Environment.NewLine +
                "Onaydan sonra Lisansı Çek kullanın.");
        }
        catch
        {
            QuarantineOnlineRequestReceipt(path, "unreadable");
            _lastOnlineRequestKey = null;
            return (false, string.Empty);
        }
    }

    /// <summary>
    /// Moves a receipt into a "Stale" subfolder, naming the new file after the old one plus a
    /// millisecond UTC timestamp and the reason. Any failure, including an existing target since
    /// overwrite is off, is ignored.
    /// </summary>
    private static void QuarantineOnlineRequestReceipt(string path, string reason)
    {
        try
        {
            if (!File.Exists(path))
                return;
            var directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
                return;
            var staleDir = Path.Combine(directory, "Stale");
            Directory.CreateDirectory(staleDir);
            var target = Path.Combine(staleDir, Path.GetFileNameWithoutExtension(path) + "." + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff") + "." + reason + ".json");
            File.Move(path, target, overwrite: false);
        }
        catch
        {
            // Stale receipt cleanup is best-effort.
        }
    }

    /// <summary>
    /// Writes or replaces the receipt for this key, with contact fields and the full request
    /// embedded; write failures are swallowed.
    /// </summary>
    private void SaveOnlineRequestReceipt(string requestKey, ActivationRequest request, string localStatus)
    {
        try
        {
            var path = GetOnlineRequestReceiptPath(requestKey);
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? GetOnlineRequestReceiptDir());
            var receipt = new OnlineRequestReceipt
            {
                RequestKey = requestKey,
                RequestId = request.RequestId,
                ProductRole = request.ProductRole,
                MachineFingerprint = request.MachineFingerprint,
                CustomerName = request.CustomerName,
                FacilityName = request.FacilityName,
                ContactPhone = request.ContactPhone,
                ContactEmail = request.ContactEmail,
                LicenseServerUrl = request.LicenseServerUrl,
                LocalStatus = localStatus,
                StoredUtc = DateTimeOffset.UtcNow,
                Request = request
            };
            File.WriteAllText(path, JsonSerializer.Serialize(receipt, JsonOptions), System.Text.Encoding.UTF8);
        }
        catch
        {
            // Local receipt is a duplicate-submit guard only.
        }
    }

    /// <summary>
    /// Receipts live under the standard requests root, and LoadRecentActivationRequestsAsync also
    /// scans this folder for autofill.
    /// </summary>
    private string GetOnlineRequestReceiptDir()
    {
        return Path.Combine(_requestStore.StandardRequestsRoot, "receipts");
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_' in the file name; the hex keys from
    /// BuildOnlineRequestKey pass unchanged, and an empty result falls back to "request.json".
    /// </summary>
    private string GetOnlineRequestReceiptPath(string requestKey)
    {
        var safeName = string.Concat((requestKey ?? string.Empty).Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')).Trim();
        return Path.Combine(GetOnlineRequestReceiptDir(), (string.IsNullOrWhiteSpace(safeName) ? "request" : safeName) + ".json");
    }

    /// <summary>
    /// Probes again only when the last known state is offline, so a cached online state from the
    /// timer is trusted without a new call.
    /// </summary>
    private async Task<bool> EnsureInternetReadyAsync()
    {
        if (!_internetAvailable)
            await RefreshInternetStatusAsync(writeStatus: false).ConfigureAwait(true);

        if (_internetAvailable)
            return true;

        SetStatus("İNTERNET GEREKİR", LicenseStage.Error);
        return false;
    }

    /// <summary>
    /// Updates _internetAvailable from a gateway health call. With writeStatus false, the compact
    /// label changes only when availability flips, so the seven-second timer stays quiet while
    /// nothing changes. Any exception counts as offline.
    /// </summary>
    private async Task RefreshInternetStatusAsync(bool writeStatus)
    {
        if (_internetProbeRunning)
            return;

        _internetProbeRunning = true;
        try
        {
            var previous = _internetAvailable;
            var result = await _gateway.CheckHealthAsync(_serverUrlBox.Text).ConfigureAwait(true);
            _internetAvailable = result.Success;
            UpdateInternetBadge(_internetAvailable, result.Message);
            if (writeStatus)
                SetCompactStatus(_internetAvailable ? "İnternet/gateway hazır." : "İnternet/gateway yok.", _internetAvailable ? LicenseStage.Active : LicenseStage.Error);
            else if (previous != _internetAvailable)
                SetCompactStatus(_internetAvailable ? "İnternet bağlantısı algılandı." : "İnternet bağlantısı kesildi.", _internetAvailable ? LicenseStage.Active : LicenseStage.Error);
        }
        catch (Exception ex)
        {
            _internetAvailable = false;
            UpdateInternetBadge(false, ex.Message);
            if (writeStatus)
                SetCompactStatus("İnternet/gateway yok.", LicenseStage.Error);
        }
        finally
        {
            _internetProbeRunning = false;
        }
    }

    /// <summary>
    /// Keeps the probe message in the label's Tag and repaints the mode buttons, which read
    /// _internetAvailable.
    /// </summary>
    private void UpdateInternetBadge(bool available, string message)
    {
        _internetStatusLabel.Tag = message;
        UpdateModeVisuals();
    }

    /// <summary>
    /// Tries to end up with a valid stored license without user input. A valid stored license wins.
    /// Otherwise the standard license file is verified and saved to storage and to the central
    /// format. When that file is missing, invalid or unreadable, the gateway is asked for an
    /// approved license. Status is written only when writeStatus is true.
    /// </summary>
    private async Task<bool> TryRecoverStandardLicenseAsync(bool writeStatus)
    {
        var existing = await _storage.LoadAsync().ConfigureAwait(true);
        var existingResult = _verifier.Verify(existing);
        if (existing is not null && existingResult.Success)
        {
            RefreshLicenseSummary();
            if (writeStatus)
                SetStatus("Lokal lisans verisi zaten aktif." + Environment.NewLine + BuildLocalSummaryText(existing, existingResult), LicenseStage.Active);
            return true;
        }

        if (!File.Exists(_storage.StandardLicensePath))
        {
            if (await TryInstallApprovedLicenseFromGatewayAsync(writeStatus).ConfigureAwait(true))
                return true;
            RefreshLicenseSummary();
            if (writeStatus)
                SetStatus("Otomatik çekilecek lokal lisans verisi bulunamadı." + Environment.NewLine + _storage.StandardLicensePath, LicenseStage.Error);
            return false;
        }

        try
        {
            using var stream = File.OpenRead(_storage.StandardLicensePath);
            var standardLicense = await JsonSerializer.DeserializeAsync<LicenseFile>(stream, JsonOptions).ConfigureAwait(true);
            var standardResult = _verifier.Verify(standardLicense);
            if (standardLicense is null || !standardResult.Success)
            {
                if (await TryInstallApprovedLicenseFromGatewayAsync(writeStatus).ConfigureAwait(true))
                    return true;
                RefreshLicenseSummary();
                if (writeStatus)
                    SetStatus("Standart lisans verisi bulundu ama doğrulanamadı:" + Environment.NewLine + standardResult.Message, LicenseStage.Error);
                return false;
            }

            // Storage is written first, then the same license is mirrored through the bridge into
            // the central license format.
            await _storage.SaveAsync(standardLicense).ConfigureAwait(true);
            await ZebraMerkeziLisansBridge.SaveLegacyLicenseAsCentralAsync(standardLicense, (MachineFingerprintService?)null).ConfigureAwait(true);
            RefreshLicenseSummary();
            if (writeStatus)
                SetStatus("Lisans verisi otomatik çekildi ve lokal kayıt güncellendi." + Environment.NewLine + BuildLocalSummaryText(standardLicense, standardResult), LicenseStage.Active);
            return true;
        }
        catch (Exception ex)
        {
            if (await TryInstallApprovedLicenseFromGatewayAsync(writeStatus).ConfigureAwait(true))
                return true;
            RefreshLicenseSummary();
            if (writeStatus)
                SetStatus("Lokal lisans verisi çekilemedi:" + Environment.NewLine + ex.Message, LicenseStage.Error);
            return false;
        }
    }

    /// <summary>
    /// Downloads and installs an approved license for this fingerprint. No answer, a revoked status
    /// or a missing license body returns false without a report. A license that fails verification
    /// is reported as rejected and not installed.
    /// </summary>
    private async Task<bool> TryInstallApprovedLicenseFromGatewayAsync(bool writeStatus)
    {
        var result = await _gateway.FetchApprovedLicenseByFingerprintAsync(_serverUrlBox.Text, _fingerprintBox.Text).ConfigureAwait(true);
        if (result is null || result.Revoked || result.License is null)
            return false;

        var verify = _verifier.Verify(result.License);
        if (!verify.Success)
        {
            await _reportStore.SaveAsync(_verifier.BuildReport(result.License, verify, "AutoRecoverGatewayLicenseRejected", string.Empty, result.SourceUrl, result)).ConfigureAwait(true);
            if (writeStatus)
                SetStatus("Sunucuda lisans bulundu fakat dogrulanamadi: " + verify.Message, LicenseStage.Error);
            return false;
        }

        await SaveGatewayLicenseTransactionAsync(result.License, result.RequestId, result.RequestProof).ConfigureAwait(true);
        await _reportStore.SaveAsync(_verifier.BuildReport(result.License, verify, "AutoRecoveredGatewayLicenseSaved", string.Empty, result.SourceUrl, result)).ConfigureAwait(true);
        RefreshLicenseSummary();
        if (writeStatus)
            SetStatus("Lisans sunucuda bulundu, otomatik cekildi ve lokale yazildi." + Environment.NewLine + BuildLocalSummaryText(result.License, verify), LicenseStage.Active);
        return true;
    }
    /// <summary>
    /// Runs the end-to-end probe against the current license and server and shows its text with the
    /// report path; the displayed note states that nothing is submitted or saved.
    /// </summary>
    private async Task RunReadOnlyFlowReportAsync()
    {
        try
        {
            SetStatus("Lisans uçtan uca read-only akış raporu hazırlanıyor...");
            var license = await _storage.LoadAsync().ConfigureAwait(true);
            var probe = new LicenseEndToEndProbe(_gateway, _verifier, _fingerprintService, _reportStore);
            var report = await probe.RunReadOnlyProbeAsync(_serverUrlBox.Text, license).ConfigureAwait(true);
            SetStatus(report.ToDisplayText()
                + Environment.NewLine
                + Environment.NewLine
                + "Rapor dosyası: " + _reportStore.LatestPath
                + Environment.NewLine
                + "Bu işlem başvuru göndermez, lisans kaydetmez, aktif iş/print-state/audit/geçmiş dosyalarına dokunmaz.");
        }
        catch (Exception ex)
        {
            SetStatus("Lisans akış raporu hatası:" + Environment.NewLine + ex.Message, LicenseStage.Error);
        }
    }

    /// <summary>
    /// Calls the health endpoint directly, without the _internetProbeRunning guard, updates the
    /// availability state and shows the endpoint, service and version details.
    /// </summary>
    private async Task CheckGatewayHealthAsync()
    {
        try
        {
            SetStatus("Gateway health kontrol ediliyor...");
            var result = await _gateway.CheckHealthAsync(_serverUrlBox.Text).ConfigureAwait(true);
            _internetAvailable = result.Success;
            UpdateInternetBadge(result.Success, result.Message);
            SetStatus("Gateway health sonucu: " + (result.Success ? "OK" : "FAIL") + Environment.NewLine + "Endpoint: " + (string.IsNullOrWhiteSpace(result.Endpoint) ? "-" : result.Endpoint) + Environment.NewLine + "Service: " + (string.IsNullOrWhiteSpace(result.Service) ? "-" : result.Service) + Environment.NewLine + "Version: " + (string.IsNullOrWhiteSpace(result.Version) ? "-" : result.Version) + Environment.NewLine + result.Message + Environment.NewLine + Environment.NewLine + "Bu işlem hiçbir lisans/iş/geçmiş/print-state dosyasını değiştirmez.", result.Success ? LicenseStage.Active : LicenseStage.Error);
        }
        catch (Exception ex)
        {
            SetStatus("Gateway health kontrol hatası:" + Environment.NewLine + ex.Message, LicenseStage.Error);
        }
    }

    /// <summary>
    /// Pulls the approved license. No answer, revoked, or still waiting each produce their own
    /// status. A downloaded license is verified before install; a rejected one is only reported. On
    /// success, LicenseAccepted and DialogResult.OK close the modal dialog.
    /// </summary>
    private async Task CheckApprovedLicenseAsync()
    {
        try
        {
            SetStatus("Onaylı lisans çekiliyor...", LicenseStage.Pending);
            var result = await _gateway.FetchApprovedLicenseByFingerprintAsync(_serverUrlBox.Text, _fingerprintBox.Text).ConfigureAwait(true);
            if (result is null)
            {
                SetStatus("Gateway yanıtı alınamadı veya onaylı lisans bulunamadı.", LicenseStage.Error);
                return;
            }

            if (result.Revoked)
            {
                SetStatus("Lisans merkezi kullanım için kapalı durum döndürdü: " + result.Status, LicenseStage.Error);
                return;
            }

            if (result.License is null)
            {
                // IsIssuedWaitingPullStatus separates "license issued, waiting to be pulled" from
                // "request still awaiting approval", and picks the stage accordingly.
                SetStatus(IsIssuedWaitingPullStatus(result.Status)
                    ? "Lisans gönderildi. Müşterinin lisansı çekmesi bekleniyor. Durum: " + result.Status + Environment.NewLine + "Endpoint: " + result.SourceUrl + Environment.NewLine + result.Message
                    : "Müşteri lisans talebi gönderdi. Onay bekliyor. Durum: " + result.Status + Environment.NewLine + "Endpoint: " + result.SourceUrl + Environment.NewLine + result.Message, IsIssuedWaitingPullStatus(result.Status) ? LicenseStage.WaitingPull : LicenseStage.Pending);
                return;
            }

            var check = _verifier.Verify(result.License);
            if (!check.Success)
            {
                await _reportStore.SaveAsync(_verifier.BuildReport(result.License, check, "ApprovedLicenseDownloadedButRejected", string.Empty, result.SourceUrl, result)).ConfigureAwait(true);
                SetStatus("Onaylı lisans indirildi ama doğrulanamadı: " + check.Message, LicenseStage.Error);
                return;
            }

            await SaveGatewayLicenseTransactionAsync(result.License, result.RequestId, result.RequestProof).ConfigureAwait(true);
            await _reportStore.SaveAsync(_verifier.BuildReport(result.License, check, "ApprovedLicenseDownloadedVerifiedAndSavedAndMirroredToMerkeziLisans", string.Empty, result.SourceUrl, result)).ConfigureAwait(true);
            LicenseAccepted = true;
            RefreshLicenseSummary();
            SetStatus("✅ Müşteri lisansı çekti. Lisans aktif. Ana ekran açılıyor." + Environment.NewLine + "Endpoint: " + result.SourceUrl, LicenseStage.Active);
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            // Exceptions are written to the technical log under the storage root, and the user
            // sees a short message that the previous license state was kept.
            ZebraLicenseInstallTransaction.AppendTechnicalError(_storage.Root, "ONLINE_LICENSE_PULL_ERROR", ex);
            SetStatus("Onaylı lisans güvenli biçimde alınamadı. Önceki lisans durumu korundu. Ayrıntılar teknik loga yazıldı.", LicenseStage.Error);
        }
    }

    /// <summary>
    /// Installs through the shared transaction with the gateway's request id and proof, the same
    /// routine ImportLicenseAsync uses with empty id and proof.
    /// </summary>
    private async Task SaveGatewayLicenseTransactionAsync(LicenseFile license, string? requestId, string? requestProof)
    {
        await ZebraLicenseInstallTransaction.InstallAsync(_storage, _verifier, _fingerprintService, license, requestId, requestProof).ConfigureAwait(true);
    }

    /// <summary>
    /// Lets the user pick a license file and imports it. The validation report is saved whether or
    /// not verification passes. Only a verified license is installed, and then the dialog closes
    /// with DialogResult.OK.
    /// </summary>
    private async Task ImportLicenseAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Lisans Dosyası Seç",
            Filter = "License Files (*.lic)|*.lic|JSON Files (*.json)|*.json|All Files (*.*)|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            var license = await _storage.ImportFromFileAsync(dialog.FileName).ConfigureAwait(true);
            var check = _verifier.Verify(license);
            await _reportStore.SaveAsync(_verifier.BuildReport(license, check, "ManualLicenseFileImportLocalOnly", dialog.FileName)).ConfigureAwait(true);
            if (!check.Success)
            {
                SetStatus("Lisans içe alındı fakat doğrulanamadı. Yerel license.lic üzerine yazılmadı: " + check.Message, LicenseStage.Error);
                return;
            }

            await ZebraLicenseInstallTransaction.InstallAsync(_storage, _verifier, _fingerprintService, license, string.Empty, string.Empty).ConfigureAwait(true);
            LicenseAccepted = true;
            RefreshLicenseSummary();
            SetStatus("Manuel lisans dosyası lokal olarak doğrulandı, güvenli şekilde kaydedildi ve Merkezi_Lisans formatına bağlandı. Ana ekran açılıyor." + Environment.NewLine + "Kaydedilen dosya: " + _storage.LicensePath, LicenseStage.Active);
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            ZebraLicenseInstallTransaction.AppendTechnicalError(_storage.Root, "MANUAL_LICENSE_IMPORT_ERROR", ex);
            SetStatus("Lisans güvenli biçimde içe aktarılamadı. Önceki lisans durumu korundu. Ayrıntılar teknik loga yazıldı.", LicenseStage.Error);
        }
    }

    private void CopyFingerprint()
    {
        try
        {
            Clipboard.SetText(_fingerprintBox.Text ?? string.Empty);
            SetStatus("Makine parmak izi panoya kopyalandı.");
        }
        catch (Exception ex)
        {
            SetStatus("Kopyalama hatası: " + ex.Message, LicenseStage.Error);
        }
    }

    /// <summary>
    /// Creates the folder if needed and opens it through the shell; any failure is silently
    /// ignored.
    /// </summary>
    private static void OpenFolder(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shorthand for a button in the blue action palette.
    /// </summary>
    private static Button Button(string text, EventHandler click, int width)
    {
        return CreateColoredButton(text, click, width, Color.FromArgb(37, 99, 235), Color.FromArgb(30, 64, 175));
    }

    /// <summary>
    /// Adds a labelled row 30 pixels high, except that row index 9 gets 62 pixels.
    /// </summary>
    private static void AddRow(TableLayoutPanel table, int row, string label, Control control)
    {
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, row == 9 ? 62 : 30));
        table.Controls.Add(new Label
        {
            Text = label,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 5, 0, 0)
        }, 0, row);
        table.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Compares the trimmed, lower-cased status against the four spellings the gateway may use for
    /// an issued license waiting to be pulled.
    /// </summary>
    private static bool IsIssuedWaitingPullStatus(string? status)
    {
        var value = (status ?? string.Empty).Trim().ToLowerInvariant();
        return value is "issuedwaitingpull"
            or "issued_waiting_pull"
            or "issued"
            or "license_issued";
    }

    /// <summary>
    /// Single entry point for status messages; the stage defaults to Neutral.
    /// </summary>
    private void SetStatus(string message, LicenseStage stage = LicenseStage.Neutral)
    {
        SetLicenseStageStatus(message, stage);
    }

    /// <summary>
    /// Refreshes the submit button and the summary labels from disk first, so the status box shows
    /// a local timestamp, the current summary block and then the message. The compact label and the
    /// colours follow the stage.
    /// </summary>
    private void SetLicenseStageStatus(string message, LicenseStage stage = LicenseStage.Neutral)
    {
        _lastStage = stage;
        RefreshOnlineRequestButton();
        RefreshLicenseSummary();
        var summary = BuildCurrentSummaryText();
        _statusBox.Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + Environment.NewLine + summary + Environment.NewLine + Environment.NewLine + message;
        SetCompactStatus(message, stage);
    }

    /// <summary>
    /// Shows only the first line of the message in the compact label and recolours both it and the
    /// status box; stage Pending is blue, WaitingPull and Error share the red palette, Active is
    /// green, and the rest are neutral.
    /// </summary>
    private void SetCompactStatus(string message, LicenseStage stage = LicenseStage.Neutral)
    {
        _lastStage = stage;
        _compactStatusLabel.Text = FirstLine(message);
        switch (stage)
        {
            case LicenseStage.Pending:
                _compactStatusLabel.BackColor = Color.FromArgb(239, 246, 255);
                _compactStatusLabel.ForeColor = Color.FromArgb(29, 78, 216);
                _statusBox.BackColor = Color.FromArgb(239, 246, 255);
                _statusBox.ForeColor = Color.FromArgb(29, 78, 216);
                break;
            case LicenseStage.WaitingPull:
            case LicenseStage.Error:
                _compactStatusLabel.BackColor = Color.FromArgb(254, 242, 242);
                _compactStatusLabel.ForeColor = Color.FromArgb(185, 28, 28);
                _statusBox.BackColor = Color.FromArgb(254, 242, 242);
                _statusBox.ForeColor = Color.FromArgb(185, 28, 28);
                break;
            case LicenseStage.Active:
                _compactStatusLabel.BackColor = Color.FromArgb(236, 253, 245);
                _compactStatusLabel.ForeColor = Color.FromArgb(4, 120, 87);
                _statusBox.BackColor = Color.FromArgb(236, 253, 245);
                _statusBox.ForeColor = Color.FromArgb(4, 120, 87);
                break;
            default:
                _compactStatusLabel.BackColor = Color.White;
                _compactStatusLabel.ForeColor = Color.FromArgb(30, 41, 59);
                _statusBox.BackColor = Color.FromArgb(248, 250, 252);
                _statusBox.ForeColor = Color.FromArgb(30, 41, 59);
                break;
        }
    }

    /// <summary>
    /// Strips carriage returns and cuts the text at the first line feed: "A\r\nB" gives "A".
    /// </summary>
    private static string FirstLine(string? value)
    {
        var text = (value ?? string.Empty).Replace("\r", string.Empty);
        var index = text.IndexOf('\n');
        return index < 0 ? text : text[..index];
    }

    /// <summary>
    /// Builds the runtime summary synchronously and falls back to the label-based summary text on
    /// any exception.
    /// </summary>
    private string TryBuildRuntimeSummaryText()
    {
        try
        {
            var service = new LicenseRuntimeSummaryService(_storage, _verifier, _fingerprintService);
            var summary = service.BuildAsync().GetAwaiter().GetResult();
            return summary.ToShortDisplayText();
        }
        catch
        {
            return BuildCurrentSummaryText();
        }
    }

    /// <summary>
    /// Reloads and verifies the license synchronously on each call. The source shows "Lokal" when
    /// the license file exists, otherwise "Standart Veri" when the standard file exists, otherwise
    /// "Yok". Any exception resets the labels to placeholder values.
    /// </summary>
    private void RefreshLicenseSummary()
    {
        try
        {
            var license = _storage.LoadAsync().GetAwaiter().GetResult();
            var result = _verifier.Verify(license);
            ApplyLicenseSummary(license, result, File.Exists(_storage.LicensePath) ? "Lokal" : File.Exists(_storage.StandardLicensePath) ? "Standart Veri" : "Yok");
        }
        catch
        {
            _summaryStatusValue.Text = "Bilinmiyor";
            _summaryStartValue.Text = "-";
            _summaryEndValue.Text = "-";
            _summaryUsedValue.Text = "-";
            _summaryRemainingValue.Text = "-";
            _summaryProductValue.Text = "Datamatrix Yazdırma";
            _summaryUsageValue.Text = "ETIKET_YAZDIRMA";
            _summaryTypeValue.Text = "Tek PC";
            _summaryDurationValue.Text = "-";
            _summarySourceValue.Text = "-";
        }
    }

    /// <summary>
    /// A missing license shows grey, a verified one green, and one that fails verification red.
    /// Lifetime licenses show "Ömür Boyu" as end date, and product and type are always the fixed
    /// texts.
    /// </summary>
    private void ApplyLicenseSummary(LicenseFile? license, LicenseCheckResult result, string source)
    {
        _summaryStatusValue.Text = license is null ? "Lisans Kaydı Bulunamadı" : result.Success ? "Lisans Aktif" : "Lisans Aktif Değil";
        _summaryStatusValue.BackColor = license is null ? Color.FromArgb(100, 116, 139) : result.Success ? Color.FromArgb(22, 163, 74) : Color.FromArgb(185, 28, 28);
        _summaryStatusValue.ForeColor = Color.White;
        _summaryStatusValue.Padding = new Padding(6, 0, 4, 0);
        _summaryStartValue.Text = license is null ? "-" : FormatDate(license.IssuedUtc);
        _summaryEndValue.Text = license is null ? "-" : license.IsLifetimeLicense ? "Ömür Boyu" : FormatDate(license.ExpiresUtc);
        _summaryUsedValue.Text = BuildUsedText(license);
        _summaryRemainingValue.Text = BuildRemainingText(license);
        _summaryProductValue.Text = "Datamatrix Yazdırma";
        _summaryUsageValue.Text = license?.UsageType ?? "ETIKET_YAZDIRMA";
        _summaryTypeValue.Text = "Tek PC";
        _summaryDurationValue.Text = license?.LicenseDurationText ?? "-";
        _summarySourceValue.Text = source;
    }

    /// <summary>
    /// Reads back the label texts, so it reflects the last summary refresh rather than loading the
    /// license again.
    /// </summary>
    private string BuildCurrentSummaryText()
    {
        return "Lisans Durumu  : " + _summaryStatusValue.Text + Environment.NewLine
            + "Lisans Süresi  : " + _summaryDurationValue.Text + Environment.NewLine
            + "Başlama Tarihi : " + _summaryStartValue.Text + Environment.NewLine
            + "Bitiş Tarihi   : " + _summaryEndValue.Text + Environment.NewLine
            + "Kullanılan Gün : " + _summaryUsedValue.Text + Environment.NewLine
            + "Kalan Gün      : " + _summaryRemainingValue.Text;
    }

    /// <summary>
    /// Builds a plain-text summary from the given license and check result instead of the labels,
    /// for licenses not yet shown there, such as a freshly recovered one.
    /// </summary>
    private static string BuildLocalSummaryText(LicenseFile? license, LicenseCheckResult result)
    {
        if (license is null)
            return "Lisans Durumu  : KAYIT YOK";
        return "Lisans Durumu  : " + (result.Success ? "Lisans Aktif" : "Lisans Aktif Değil") + Environment.NewLine
            + "Lisans Süresi  : " + (license.IsLifetimeLicense ? "Ömür Boyu" : license.LicenseDurationText) + Environment.NewLine
            + "Başlama Tarihi : " + FormatDate(license.IssuedUtc) + Environment.NewLine
            + "Bitiş Tarihi   : " + (license.IsLifetimeLicense ? "Ömür Boyu" : FormatDate(license.ExpiresUtc)) + Environment.NewLine
            + "Kullanılan Gün : " + BuildUsedText(license) + Environment.NewLine
            + "Kalan Gün      : " + BuildRemainingText(license) + Environment.NewLine
            + "Ürün           : Datamatrix Yazdırma" + Environment.NewLine
            + "Kullanım       : " + license.UsageType + Environment.NewLine
            + "Ürün Tipi      : Tek PC";
    }

    /// <summary>
    /// Converts to local time before formatting day.month.year; null gives "-".
    /// </summary>
    private static string FormatDate(DateTimeOffset? value)
    {
        return value?.ToLocalTime().ToString("dd.MM.yyyy") ?? "-";
    }

    /// <summary>
    /// Rounds the days left upward: 0.2 days left gives "1 gün", half a day past expiry rounds to 0
    /// and shows "Bugün bitiyor", and 1.2 days past gives -1 and "Süresi doldu".
    /// </summary>
    private static string BuildRemainingText(LicenseFile? license)
    {
        if (license is null)
            return "-";
        if (license.IsLifetimeLicense)
            return "Ömür Boyu";
        if (license.ExpiresUtc is null)
            return "-";

        var days = (int)Math.Ceiling((license.ExpiresUtc.Value - DateTimeOffset.UtcNow).TotalDays);
        if (days < 0)
            return "Süresi doldu";
        if (days == 0)
            return "Bugün bitiyor";
        return days + " gün";
    }

    /// <summary>
    /// Counts calendar days between the UTC issue date and today's UTC date; an issue date in the
    /// future is shown as 0 days, and a default issue date as "-".
    /// </summary>
    private static string BuildUsedText(LicenseFile? license)
    {
        if (license is null || license.IssuedUtc == default)
            return "-";
        var used = (DateTimeOffset.UtcNow.Date - license.IssuedUtc.UtcDateTime.Date).Days;
        return Math.Max(0, used) + " gün";
    }

    /// <summary>
    /// Submit button states: Initial → Sending → Submitted on success, or RetryCooldown on failure
    /// → RetryReady once the countdown ends → Sending again. A cancelled attempt drops from Sending
    /// back to Initial or RetryReady.
    /// </summary>
    private enum OnlineRequestButtonState
    {
        Initial,
        Sending,
        RetryCooldown,
        RetryReady,
        Submitted
    }

    private enum LicenseMode
    {
        Manual,
        Online
    }

    /// <summary>
    /// Outcome category of a status message; it picks the colours and tells
    /// RunTrackedActionButtonAsync whether an action failed.
    /// </summary>
    private enum LicenseStage
    {
        Neutral,
        Pending,
        WaitingPull,
        Active,
        Error
    }

    /// <summary>
    /// Serialized with the Web defaults, so the embedded request is written as a "request"
    /// property, which TryLoadActivationRequest recognises. LocalStatus is "Submitted" or
    /// "QueuedLocal", and only "Submitted" receipts block a new submit.
    /// </summary>
    private sealed class OnlineRequestReceipt
    {
        public string RequestKey { get; set; } = string.Empty;
        public string RequestId { get; set; } = string.Empty;
        public string ProductRole { get; set; } = string.Empty;
        public string MachineFingerprint { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string FacilityName { get; set; } = string.Empty;
        public string ContactPhone { get; set; } = string.Empty;
        public string ContactEmail { get; set; } = string.Empty;
        public string LicenseServerUrl { get; set; } = string.Empty;
        public string LocalStatus { get; set; } = string.Empty;
        public DateTimeOffset StoredUtc { get; set; } = DateTimeOffset.UtcNow;
        public ActivationRequest? Request { get; set; }
    }

    /// <summary>
    /// Kept in each button's Tag, so the shared mouse handlers can switch between the normal and
    /// pressed colours without a field per button.
    /// </summary>
    private sealed class ButtonPalette
    {
        public ButtonPalette(Color normal, Color pressed)
        {
            Normal = normal;
            Pressed = pressed;
        }

        public Color Normal { get; }
        public Color Pressed { get; }
    }
}
