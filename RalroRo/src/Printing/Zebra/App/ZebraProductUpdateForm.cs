/*
 * Runs a three-step update dialog: Check asks an update endpoint for the latest package, Download
 * stages that package, and Install hands it to an external coordinator and closes the form. The
 * check first loads and verifies the stored licence. It then posts the channel constants and
 * current version as JSON, and it needs both a direct-download flag and a package ownership check
 * before it builds a VerifiedUpdateRequest. That request and the staged operation id are the state
 * the later buttons depend on, and _busy stops operations from overlapping.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using RalroRo.Printing.Zebra.Licensing;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.UpdateClient;

namespace RalroRo.Printing.Zebra.App;

public sealed class ZebraProductUpdateForm : Form
{
    /// <summary>
    /// These four constants go into the check request, the ownership validation and the update
    /// request, so changing one affects all three.
    /// </summary>
    const string ChannelRole = "ZebraZT411";
    const string ChannelMode = "Standalone";
    const string ChannelUsage = "YAZICI";
    const string ChannelScope = ChannelRole + ":" + ChannelMode + ":" + ChannelUsage;
    const string ExecutableName = "RalroRo.Zebra.Editor.exe";
    readonly ApplicationDataPaths _paths;
    readonly Label _status;
    readonly TextBox _notes;
    readonly Button _check;
    readonly Button _download;
    readonly Button _install;
    readonly Button _close;
    /// <summary>
    /// Set by a check that finds a newer version and cleared when the check finds none; a check
    /// that fails earlier leaves the previous value.
    /// </summary>
    VerifiedUpdateRequest? _request;
    /// <summary>
    /// Comes from FindPreparedAsync during a check or from StageAsync after a download, and Install
    /// refuses to run while it is blank.
    /// </summary>
    string? _operationId;
    bool _busy;

    public ZebraProductUpdateForm(ApplicationDataPaths paths)
    {
        _status = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 72 };
        _notes = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        _check = new Button { Text = "Kontrol Et", AutoSize = true };
        _download = new Button { Text = "İndir", AutoSize = true, Enabled = false };
        _install = new Button { Text = "Şimdi Yükle", AutoSize = true, Enabled = false };
        _close = new Button { Text = "Kapat", AutoSize = true };
        _paths = paths;
        Text = "Güncelleme";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;
        ClientSize = new Size(560, 360);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // With right-to-left flow the first-added Close button sits at the right edge, so the
        // buttons read Check, Download, Install, Close from left to right.
        buttons.Controls.AddRange(new Control[] { _close, _install, _download, _check });
        Controls.Add(_notes); Controls.Add(_status); Controls.Add(buttons);
        // The handlers are fire-and-forget async lambdas, so the _busy flag in each operation, not
        // the await, is what prevents re-entry.
        _check.Click += async (_, _) => await CheckAsync(); _download.Click += async (_, _) => await DownloadAsync(); _install.Click += async (_, _) => await InstallAsync(); _close.Click += (_, _) => Close();
        _status.Text = "Kurulu sürüm " + CurrentVersion() + ". Kontrol Et, yayınlanan Zebra paketini sorar.";
    }

    async Task CheckAsync()
    {
        if (_busy) { return; }
        SetBusy(true);
        try
        {
            // The licence is checked against this machine's fingerprint before any network request
            // is made.
            var license = await new LicenseStorageService(_paths.LicenseRoot).LoadAsync();
            var validation = new LicenseVerifier(new MachineFingerprintService()).Verify(license);
            if (!validation.Success) { ShowStatus(validation.Message); return; }
            // Only an explicit false stops the check; a licence with no Features object goes on.
            if (license?.Features?.AllowUpdates == false) { ShowStatus("Bu lisans için güncelleme kapalı."); return; }
            var url = UpdateCheckUrl(license?.LicenseServerUrl);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var info = new
            {
                productRole = ChannelRole,
                deploymentMode = ChannelMode,
                usageType = ChannelUsage,
                licenseScope = ChannelScope,
                currentVersion = CurrentVersion(),
                displayVersion = CurrentVersion(),
                licenseId = license?.LicenseId ?? string.Empty,
                machineFingerprint = license?.MachineFingerprint ?? string.Empty,
                machineName = Environment.MachineName
            };
            using var content = new StringContent(JsonSerializer.Serialize(info), System.Text.Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(url, content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) { ShowStatus("Güncelleme kanalı şu anda doğrulanamadı. Bir süre sonra yeniden deneyin."); return; }
            // The contract helper reads the latest version, and the body is then parsed a second
            // time for the package fields.
            if (!UpdatePackageContract.TryReadVerifiedLatestVersion(body, out var latest)) { ShowStatus("Sunucudan geçerli sürüm bilgisi alınamadı. Kurulu sürüm korunuyor."); return; }
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            string downloadUrl = ReadString(root, "downloadUrl"), sha256 = ReadString(root, "sha256"), file = ReadString(root, "packageFileName");
            // Falls back to "fileName" when "packageFileName" is missing, blank or not a string.
            if (string.IsNullOrWhiteSpace(file)) { file = ReadString(root, "fileName"); }
            bool directAllowed = ReadBool(root, "directDownloadAllowed");
            bool ownershipValid = UpdatePackageContract.TryValidate(ChannelRole, ChannelMode, ChannelUsage, ChannelScope, file, downloadUrl, out var ownershipDetail);
            // A refused direct download or a blank ownership detail gives the generic message;
            // otherwise the validator's own detail is shown.
            if (!directAllowed || !ownershipValid) { ShowStatus(!directAllowed || string.IsNullOrWhiteSpace(ownershipDetail) ? "Yayın bilgisi kullanıcı onaylı indirme izni vermiyor." : ownershipDetail); return; }
            var current = CurrentVersion();
            // Release notes are shown even when the installed version turns out to be current.
            _notes.Text = string.Join(Environment.NewLine, ReadNotes(root));
            // IsNewer returns false when either version fails to parse, so an unparseable version
            // is reported as up to date and the buttons are disabled.
            if (!IsNewer(latest, current)) { _request = null; _download.Enabled = false; _install.Enabled = false; ShowStatus("Son sürümü kullanıyorsunuz. Yayındaki sürüm " + latest + "."); return; }
            var exe = Path.Combine(AppContext.BaseDirectory, ExecutableName);
            _request = new VerifiedUpdateRequest
            {
                ProductTitle = "RalroRo Datamatrix Yazdırma",
                ProductRole = ChannelRole,
                DeploymentMode = ChannelMode,
                UsageType = ChannelUsage,
                LicenseScope = ChannelScope,
                CurrentVersion = current,
                LatestVersion = latest,
                ManifestBaseUrl = new Uri(url).GetLeftPart(UriPartial.Authority),
                DownloadUrl = downloadUrl,
                Sha256 = sha256,
                PackageFileName = file,
                ProtectedRelativePaths = new[] { Path.Combine(ChannelRole, "config"), Path.Combine(ChannelRole, "data"), Path.Combine(ChannelRole, "templates"), Path.Combine(ChannelRole, "profiles"), Path.Combine(ChannelRole, "license"), Path.Combine(ChannelRole, "history") },
                InstallRootPath = AppContext.BaseDirectory,
                VersionExecutablePath = exe,
                RestartExecutablePath = exe,
                RestartProcessName = Path.GetFileNameWithoutExtension(ExecutableName)
            };
            // When a package is already staged for this request, Install is offered straight away
            // and no new download is needed.
            var prepared = await VerifiedUpdateStager.FindPreparedAsync(_request);
            _operationId = prepared?.OperationId;
            _download.Enabled = prepared is null;
            _install.Enabled = prepared is not null;
            ShowStatus(prepared is null ? "Yeni sürüm " + current + " → " + latest + ". İndir ile paket alınır." : "İndirme hazır. Şimdi Yükle kurulumu başlatır ve bitince pencereyi yeniden açar.");
        }
        catch (Exception ex) { ShowStatus(VerifiedUpdateStager.DescribeInstallStartFailure(ex)); }
        finally { SetBusy(false); }
    }

    async Task DownloadAsync()
    {
        if (_busy || _request is null) { return; }
        SetBusy(true);
        try
        {
            // A Progress created on the UI thread posts its reports back to that thread, so
            // ShowStatus can update the label safely.
            var progress = new Progress<string>(ShowStatus);
            var result = await VerifiedUpdateStager.StageAsync(_request, progress);
            // Success alone is not enough; the stager must also report the ReadyToInstall state.
            if (!result.Success || result.State != "ReadyToInstall") { ShowStatus(result.Message); return; }
            _operationId = result.OperationId; _install.Enabled = true; ShowStatus("İndirme hazır. Şimdi Yükle kurulumu başlatır ve bitince pencereyi yeniden açar.");
        }
        catch (Exception ex) { ShowStatus(VerifiedUpdateStager.DescribeInstallStartFailure(ex)); }
        finally { SetBusy(false); }
    }

    async Task InstallAsync()
    {
        if (_busy || _request is null || string.IsNullOrWhiteSpace(_operationId)) { return; }
        // This check runs before SetBusy, so a missing coordinator leaves the buttons as they
        // were.
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "Updater", "RalroRo.UpdateCoordinator.exe"))) { ShowStatus("Güncelleme koordinatörü kurulu değil. Bir sonraki kurulum paketi onu yanında getirmelidir."); return; }
        SetBusy(true);
        try
        {
            var progress = new Progress<string>(ShowStatus);
            var result = await VerifiedUpdateStager.InstallAsync(_request, _operationId!, progress);
            ShowStatus(result.Message);
            // The form closes only when the coordinator process started; otherwise the message
            // stays and Install stays disabled until the next check.
            if (result.CoordinatorStarted) { Close(); }
        }
        catch (Exception ex) { ShowStatus(VerifiedUpdateStager.DescribeInstallStartFailure(ex)); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Leaving busy re-enables only Check; Download and Install stay disabled until a check or
    /// download turns them back on.
    /// </summary>
    void SetBusy(bool busy) { _busy = busy; _check.Enabled = !busy; if (busy) { _download.Enabled = false; _install.Enabled = false; } UseWaitCursor = busy; }
    /// <summary>
    /// A blank message is replaced by a generic in-progress text, so the label never goes empty.
    /// </summary>
    void ShowStatus(string text) => _status.Text = string.IsNullOrWhiteSpace(text) ? "Güncelleme işlemi sürüyor." : text;

    /// <summary>
    /// Uses the informational version with build metadata removed, e.g. "2.4.1+abc123" gives
    /// "2.4.1". Otherwise it takes the first three parts of the assembly version, or "0.0.0" when
    /// there is none.
    /// </summary>
    static string CurrentVersion()
    {
        var assembly = typeof(ZebraProductUpdateForm).Assembly;
        var attribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(attribute)) { return attribute.Split('+')[0].Trim(); }
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
    static string UpdateCheckUrl(string? serverUrl)
    {
        // With no server URL in the licence, the check goes to JT_UPDATE_SERVER_URL or else the
        // built-in default host; the result always ends in exactly one "/api/license/update-check".
        var url = string.IsNullOrWhiteSpace(serverUrl) ? Environment.GetEnvironmentVariable("JT_UPDATE_SERVER_URL") is { Length: > 0 } configured ? configured.Trim() : "https://www.vendor-updates.example" : serverUrl!.Trim();
        url = url.TrimEnd('/');
        foreach (var suffix in new[] { "/api/license/update-check", "/license-api/api/license/update-check", "/license-api", "/api/license/requests" })
        { if (url.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { url = url[..^suffix.Length].TrimEnd('/'); } }
        return url + "/api/license/update-check";
    }
    /// <summary>
    /// Version.TryParse needs two to four numeric parts, so a tag such as "1.2.3-beta" on either
    /// side makes this false.
    /// </summary>
    static bool IsNewer(string latest, string current) => Version.TryParse(latest, out var l) && Version.TryParse(current, out var c) && l > c;
    /// <summary>
    /// Returns empty for a missing property, a non-string value or a JSON null.
    /// </summary>
    static string ReadString(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
    /// <summary>
    /// Only a JSON true literal counts, so the string "true" reads as false.
    /// </summary>
    static bool ReadBool(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Yields nothing when releaseNotes is absent or not an array, and skips items that are not
    /// strings or are blank; the rest are trimmed.
    /// </summary>
    static IEnumerable<string> ReadNotes(JsonElement root) { if (root.TryGetProperty("releaseNotes", out var value)) { if (value.ValueKind != JsonValueKind.Array) { yield break; } foreach (var item in value.EnumerateArray()) { if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString())) { yield return item.GetString()!.Trim(); } } } }
}
