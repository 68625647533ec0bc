/*
 * Keeps the label editor's templates, print profiles, special profiles and editor settings in step
 * across three places: the runtime data stores, the bundled package defaults and the source
 * project's default files. The static helpers at the top rescale an element when its DataMatrix or
 * barcode module size changes, keeping its centre fixed. The save paths first call
 * ApplySelectedElementPanel so that pending panel edits reach the in-memory template before
 * anything is written. The source-default write depends on
 * SaveRuntimeDefaultsBeforeSourceWriteAsync having refreshed _productPrintProfile,
 * _boxPrintProfile and _specialProfileDocument. Loading bundled defaults copies files into the
 * data folders and then reloads each store from them.
 */
using RalroRo.Printing.Zebra.App.Special;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Repositories;
using RalroRo.Printing.Zebra.Scenarios;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Templates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Scales both width and height by the ratio of the new module size to the old one. For
    /// example, a 10 x 10 mm element going from module 4 to module 6 gets scale 1.5 and becomes 15
    /// x 15 mm around the same centre. Module values below 1 are treated as 1, which also keeps the
    /// division away from zero.
    /// </summary>
    private static LabelElement ApplyDataMatrixModuleVisualScale(LabelElement original, LabelElement updated, int requestedModule, decimal labelWidthMm, decimal labelHeightMm)
    {
        var currentModule = Math.Max(1, original.DataMatrixModuleSizeDot);
        var targetModule = Math.Max(1, requestedModule);
        var withModule = updated.Clone(dataMatrixModuleSizeDot: targetModule);
        // When the module is unchanged, only the rounding and minimum size are applied, and
        // position and size are otherwise kept.
        if (currentModule == targetModule)
        {
            return NormalizeFreeElementSize(withModule);
        }

        var scale = (decimal)targetModule / currentModule;
        var width = Math.Max(0.5m, RoundMm(withModule.WidthMm * scale));
        var height = Math.Max(0.5m, RoundMm(withModule.HeightMm * scale));
        return ResizeElementAroundCenter(withModule, width, height, labelWidthMm, labelHeightMm);
    }

    /// <summary>
    /// Unlike the DataMatrix case, only the width follows the module ratio, and the height is kept
    /// but not allowed below 0.5 mm. For example, going from module 2 to module 3 turns a 30 mm
    /// wide barcode into 45 mm, with its centre unchanged.
    /// </summary>
    private static LabelElement ApplyBarcodeModuleVisualScale(LabelElement original, LabelElement updated, int requestedModule, decimal labelWidthMm, decimal labelHeightMm)
    {
        var currentModule = Math.Max(1, original.BarcodeModuleWidthDot);
        var targetModule = Math.Max(1, requestedModule);
        var withModule = updated.Clone(barcodeModuleWidthDot: targetModule);
        if (currentModule == targetModule)
        {
            return NormalizeFreeElementSize(withModule);
        }

        var scale = (decimal)targetModule / currentModule;
        var width = Math.Max(0.5m, RoundMm(withModule.WidthMm * scale));
        return ResizeElementAroundCenter(withModule, width, Math.Max(0.5m, withModule.HeightMm), labelWidthMm, labelHeightMm);
    }

    /// <summary>
    /// Moves the top-left corner so that the element's centre stays where it was. For example, X=10
    /// and W=20 give centre 20, and a new width of 30 gives left 5. The result is not limited to
    /// the label, so an element near an edge can end up with a negative X or Y.
    /// </summary>
    private static LabelElement ResizeElementAroundCenter(LabelElement element, decimal targetWidth, decimal targetHeight, decimal labelWidthMm, decimal labelHeightMm)
    {
        var width = Math.Max(0.1m, targetWidth);
        var height = Math.Max(0.1m, targetHeight);
        var centerX = element.XMm + element.WidthMm / 2m;
        var centerY = element.YMm + element.HeightMm / 2m;
        var left = centerX - width / 2m;
        var top = centerY - height / 2m;
        return element.Clone(
            xMm: RoundMm(left),
            yMm: RoundMm(top),
            widthMm: RoundMm(width),
            heightMm: RoundMm(height));
    }

    /// <summary>
    /// Rounds position and size to hundredths of a millimetre and raises width and height to at
    /// least 0.1 mm.
    /// </summary>
    private static LabelElement NormalizeFreeElementSize(LabelElement element)
    {
        return element.Clone(
            xMm: RoundMm(element.XMm),
            yMm: RoundMm(element.YMm),
            widthMm: RoundMm(Math.Max(0.1m, element.WidthMm)),
            heightMm: RoundMm(Math.Max(0.1m, element.HeightMm)));
    }

    /// <summary>
    /// Returns 1 instead of dividing when the current value is zero or negative. For example,
    /// target 4 with current 0 gives 1, and target 4 with current 2 gives 2.
    /// </summary>
    private static decimal SafeScaleFactor(decimal target, decimal current)
    {
        return current <= 0m ? 1m : target / current;
    }

    /// <summary>
    /// Rounds to two decimals with midpoints going away from zero, so 1.005 becomes 1.01 and -1.005
    /// becomes -1.01.
    /// </summary>
    private static decimal RoundMm(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Saves only the currently active label type (product or box). Failures are logged but never
    /// shown in a dialog, and anything already written before the failure stays written.
    /// </summary>
    private async Task SaveTemplatesAsync()
    {
        try
        {
            // Pushes the element panel's pending values into the template so that the save
            // includes them.
            ApplySelectedElementPanel(false);
            var activeTemplate = _activeLabelType == LabelType.Product ? _productTemplate : _boxTemplate;
            var activePath = _activeLabelType == LabelType.Product ? _productTemplatePath : _boxTemplatePath;
            if (activeTemplate is null || string.IsNullOrWhiteSpace(activePath))
            {
                Log("Kaydedilecek aktif profil/template bulunamadı.");
                return;
            }

            await _templateRepository.SaveAsync(activePath, activeTemplate, default).ConfigureAwait(true);
            // The profile snapshot is built from the template that was just saved, and SetProfile
            // makes the in-memory profile match what is on disk.
            var profile = CreateActiveLabelPrintProfileSnapshot(activeTemplate);
            await _labelPrintProfileStore.SaveAsync(profile, default).ConfigureAwait(true);
            SetProfile(_activeLabelType, profile);
            _editorSettings = CreateEditorSettingsSnapshot();
            await _editorSettingsStore.SaveAsync(_editorSettings, default).ConfigureAwait(true);
            // The active ÖZEL profile's template copies are applied again at start, so they take
            // the saved values too, as SaveRuntimeDefaultsBeforeSourceWriteAsync does.
            if (_activeSpecialProfile is not null)
            {
                var snapshot = CreateCurrentSpecialProfileSnapshot(_activeSpecialProfile.ProfileName, _activeSpecialProfile.ProfileId);
                UpsertSpecialProfileInDocument(snapshot);
                _activeSpecialProfile = CloneSpecialProfile(snapshot);
                await _specialProfileStore.SaveDocumentAsync(_specialProfileDocument, default).ConfigureAwait(true);
            }

            // The log names the store path of the active label type's profile, so the user can
            // find the file that will be loaded on next start.
            var display = GetLabelTypeDisplay(_activeLabelType);
            Log($"FAZ208: {display} profili kaydedildi. Kapanıp açılsa da en son KAYDEDİLEN {display} ayarı yüklenecek. Kayıt: {_labelPrintProfileStore.GetPath(_activeLabelType)}");
        }
        catch (Exception ex)
        {
            Log("Template/profil kaydetme hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the current design into the source project's default files, which happens only when a
    /// source root is found and the user confirms. Any exception in either step is logged and shown
    /// as an error dialog.
    /// </summary>
    private async Task SaveCurrentStateAsSourceDefaultsAsync()
    {
        try
        {
            if (!TryResolveSourceProjectRoot(out var sourceRoot))
            {
                Log("Kaynak varsayılan kaydı atlandı: yazdırma kaynak proje kökü bulunamadı.");
                MessageBox.Show(this, "Kaynak proje kökü bulunamadı. Kurulu müşteri ekranından gerçek kaynak dosyaları değiştirilmez.", "Kaynak Varsayılan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var message = "Mevcut ÜRÜN/KOLİ tasarımı, ÖZEL profil ve koli baskı ayarları kaynak varsayılan dosyalarına yazılacak."
                + Environment.NewLine + Environment.NewLine
                + sourceRoot
                + Environment.NewLine + Environment.NewLine
                + "Devam edilsin mi?";
            // The second button (No) is the default, so pressing Enter cancels the write.
            if (MessageBox.Show(this, message, "Kaynak Varsayılan Kaydı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                Log("Kaynak varsayılan kaydı kullanıcı tarafından iptal edildi.");
                return;
            }

            // This must run first: it saves both templates and rebuilds the profile fields and
            // special profile document that WriteSourceDefaultsAsync then writes into the source
            // folders.
            await SaveRuntimeDefaultsBeforeSourceWriteAsync().ConfigureAwait(true);
            await WriteSourceDefaultsAsync(sourceRoot).ConfigureAwait(true);
            Log("Kaynak varsayılan dosyaları güncellendi: " + sourceRoot);
            MessageBox.Show(this, "Kaynak varsayılan dosyaları güncellendi. Menü 4 ile yeniden üretilecek setup bu dosyaları paketler.", "Kaynak Varsayılan", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Log("Kaynak varsayılan kaydı başarısız: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Kaynak Varsayılan", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Saves both product and box data, whatever the active type, and throws instead of logging so
    /// that the caller aborts the source write.
    /// </summary>
    private async Task SaveRuntimeDefaultsBeforeSourceWriteAsync()
    {
        ApplySelectedElementPanel(false);
        ApplyFormatSettingsToActiveTemplate(false, false);
        if (_productTemplate is null || _boxTemplate is null)
        {
            // Both templates are needed because each one is saved below and then written to the
            // source folders.
            throw new InvalidOperationException("Ürün/Koli template bellekte hazır değil.");
        }

        await _templateRepository.SaveAsync(_productTemplatePath, _productTemplate, default).ConfigureAwait(true);
        await _templateRepository.SaveAsync(_boxTemplatePath, _boxTemplate, default).ConfigureAwait(true);
        // The "SOURCE_DEFAULT_RUNTIME" marker is passed as the savedBy value, which sets these
        // profiles apart from the ones saved by SaveTemplatesAsync.
        _productPrintProfile = CreateLabelPrintProfileSnapshot(_productTemplate, "SOURCE_DEFAULT_RUNTIME");
        _boxPrintProfile = CreateLabelPrintProfileSnapshot(_boxTemplate, "SOURCE_DEFAULT_RUNTIME");
        await _labelPrintProfileStore.SaveAsync(_productPrintProfile, default).ConfigureAwait(true);
        await _labelPrintProfileStore.SaveAsync(_boxPrintProfile, default).ConfigureAwait(true);

        // If no special profile is active, or its name is blank, a snapshot named "Varsayılan
        // Profil" is created, and its id may be null.
        var profileName = _activeSpecialProfile?.ProfileName;
        if (string.IsNullOrWhiteSpace(profileName))
        {
            profileName = "Varsayılan Profil";
        }

        var profileId = _activeSpecialProfile?.ProfileId;
        var snapshot = CreateCurrentSpecialProfileSnapshot(profileName, profileId);
        UpsertSpecialProfileInDocument(snapshot);
        _activeSpecialProfile = CloneSpecialProfile(snapshot);
        await _specialProfileStore.SaveDocumentAsync(_specialProfileDocument, default).ConfigureAwait(true);
        await SaveKoliPrintSettingsAsync().ConfigureAwait(true);
        _editorSettings = CreateEditorSettingsSnapshot();
        await _editorSettingsStore.SaveAsync(_editorSettings, default).ConfigureAwait(true);
    }

    /// <summary>
    /// Validate runs first, so an invalid profile leaves the document unchanged. Matching is by
    /// ProfileId, ignoring case, so "abc" replaces an existing "ABC". The first match is replaced;
    /// otherwise the copy is appended. Either way it becomes the document's active profile.
    /// </summary>
    private void UpsertSpecialProfileInDocument(SpecialPrintProfile profile)
    {
        profile.Validate();
        var copy = CloneSpecialProfile(profile);
        // FindIndex returns -1 when nothing matches, which leads to the append branch.
        var index = _specialProfileDocument.Profiles.FindIndex(x => string.Equals(x.ProfileId, copy.ProfileId, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            _specialProfileDocument.Profiles[index] = copy;
        }
        else
        {
            _specialProfileDocument.Profiles.Add(copy);
        }

        _specialProfileDocument.ActiveProfileId = copy.ProfileId;
    }

    /// <summary>
    /// Takes speed, darkness, direction, grid and zoom from the form controls. Numeric values are
    /// cast to int, and "N" is used when no direction is selected.
    /// </summary>
    private ZebraLabelPrintProfile CreateLabelPrintProfileSnapshot(LabelTemplate template, string savedBy)
    {
        return ZebraLabelPrintProfile.FromTemplate(
            template,
            savedBy,
            (int)_speedNumber.Value,
            (int)_darknessNumber.Value,
            _directionCombo.SelectedItem?.ToString() ?? "N",
            _gridCheck.Checked,
            (int)_zoomNumber.Value);
    }

    /// <summary>
    /// Writes into fixed file names under the templates, profiles and config folders, creating
    /// those folders if needed. Templates go through the repository, and every other file goes
    /// through AtomicFileWriter with the source-default JSON options.
    /// </summary>
    private async Task WriteSourceDefaultsAsync(string sourceRoot)
    {
        var templatesDir = Path.Combine(sourceRoot, "templates");
        var profilesDir = Path.Combine(sourceRoot, "profiles");
        var configDir = Path.Combine(sourceRoot, "config");
        Directory.CreateDirectory(templatesDir);
        Directory.CreateDirectory(profilesDir);
        Directory.CreateDirectory(configDir);

        await _templateRepository.SaveAsync(Path.Combine(templatesDir, "PRODUCT.json"), _productTemplate, default).ConfigureAwait(true);
        await _templateRepository.SaveAsync(Path.Combine(templatesDir, "BOX.json"), _boxTemplate, default).ConfigureAwait(true);

        var options = CreateSourceDefaultJsonOptions();
        await AtomicFileWriter.WriteJsonAsync(Path.Combine(profilesDir, "URUN_SON_KAYDEDILEN_PRINT_PROFILE.json"), _productPrintProfile, options, default).ConfigureAwait(true);
        await AtomicFileWriter.WriteJsonAsync(Path.Combine(profilesDir, "KOLI_SON_KAYDEDILEN_PRINT_PROFILE.json"), _boxPrintProfile, options, default).ConfigureAwait(true);
        await AtomicFileWriter.WriteJsonAsync(Path.Combine(profilesDir, "OZEL_DINAMIK_PROFILLER.json"), _specialProfileDocument, options, default).ConfigureAwait(true);

        // The koli settings are taken from the current controls rather than loaded from the store,
        // and are stamped "SOURCE_DEFAULT" with the current UTC time before Normalize.
        var koliSettings = new KoliPrintOrderSettingsDocument
        {
            KoliPrintOrderMode = _koliPrintOrderMode,
            KoliIcerigi = (int)_koliIcerigiNumber.Value,
            KoliKopyaAdedi = (int)_koliKopyaNumber.Value,
            UpdatedBy = "SOURCE_DEFAULT",
            UpdatedAtUtc = DateTimeOffset.UtcNow
        }.Normalize();
        await AtomicFileWriter.WriteJsonAsync(Path.Combine(configDir, "koli-print-order.json"), koliSettings, options, default).ConfigureAwait(true);
        // A fresh editor settings snapshot is written here rather than the _editorSettings field.
        await AtomicFileWriter.WriteJsonAsync(Path.Combine(configDir, "zebra-editor-settings.json"), CreateEditorSettingsSnapshot(), options, default).ConfigureAwait(true);
    }

    /// <summary>
    /// Restores the defaults shipped beside the application into the runtime data folders and then
    /// reloads the UI from them. The confirm flag decides whether a Yes/No question comes first.
    /// Errors are logged and shown, and a failure partway through leaves the steps already done in
    /// place.
    /// </summary>
    private async Task LoadBundledDefaultsAsync(bool confirm)
    {
        try
        {
            var appRoot = ResolveAppRoot();
            var bundledProduct = Path.Combine(appRoot, "templates", "PRODUCT.json");
            var bundledBox = Path.Combine(appRoot, "templates", "BOX.json");
            // Both bundled templates must exist before anything is copied, so a missing one
            // changes nothing.
            if (!File.Exists(bundledProduct) || !File.Exists(bundledBox))
            {
                throw new FileNotFoundException("Paket varsayılan template dosyaları bulunamadı.", appRoot);
            }

            if (confirm)
            {
                var message = "Paket içindeki onaylı varsayılan ÜRÜN/KOLİ konumları, profil ve koli baskı ayarları yüklenecek."
                    + Environment.NewLine + Environment.NewLine
                    + "Mevcut ProgramData ayarları bu komutla güncellenir. Devam edilsin mi?";
                if (MessageBox.Show(this, message, "Varsayılanı Yükle", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
            }

            // The copy overwrites existing files and has to come before the store loads below,
            // because those loads read these copied files.
            CopyDirectoryFiles(Path.Combine(appRoot, "profiles"), _dataPaths.ProfilesRoot, true);
            CopyDirectoryFiles(Path.Combine(appRoot, "config"), _dataPaths.ConfigRoot, true);

            var loadedProduct = await _templateRepository.LoadAsync(bundledProduct, default).ConfigureAwait(true);
            // The migrations run from the inside out: legacy margin, then print offset model, then
            // canonical name.
            _productTemplate = MigrateCanonicalTemplateNameIfNeeded(MigratePrintOffsetModelIfNeeded(MigrateLegacyMarginIfNeeded(loadedProduct)));
            var loadedBox = await _templateRepository.LoadAsync(bundledBox, default).ConfigureAwait(true);
            _boxTemplate = MigrateCanonicalTemplateNameIfNeeded(MigratePrintOffsetModelIfNeeded(MigrateLegacyMarginIfNeeded(loadedBox)));

            // The migrated templates replace the runtime template files, so the next start loads
            // the bundled design.
            await _templateRepository.SaveAsync(_productTemplatePath, _productTemplate, default).ConfigureAwait(true);
            await _templateRepository.SaveAsync(_boxTemplatePath, _boxTemplate, default).ConfigureAwait(true);

            // The editor settings, koli order, label profiles and special profiles are reloaded
            // from the stores that were just overwritten. After that, the controls, format fields
            // and sample preview are refreshed for the active type.
            _editorSettings = await _editorSettingsStore.LoadAsync(default).ConfigureAwait(true);
            ApplyPersistentEditorSettingsToControls();
            await LoadKoliPrintOrderPreferenceAsync().ConfigureAwait(true);
            await LoadSavedLabelPrintProfilesAsync().ConfigureAwait(true);
            await LoadSpecialProfilesAsync().ConfigureAwait(true);
            ApplyProfileSettingsToControls(_activeLabelType);
            LoadFormatSettingsFromTemplate(_activeLabelType == LabelType.Product ? _productTemplate : _boxTemplate);
            ShowSample(_activeLabelType);
            Log("Paket varsayılanları yüklendi: " + appRoot);
        }
        catch (Exception ex)
        {
            Log("Varsayılan yükleme hatası: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Varsayılanı Yükle", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Copies every file under source into target recursively, keeping the relative subfolders and
    /// skipping .bak and .tmp files. A missing source folder is a no-op.
    /// </summary>
    private static void CopyDirectoryFiles(string source, string target, bool overwrite)
    {
        if (!Directory.Exists(source))
        {
            return;
        }

        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            if (file.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var relative = Path.GetRelativePath(source, file);
            var destination = Path.Combine(target, relative);
            var destinationDir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }

            File.Copy(file, destination, overwrite);
        }
    }

    /// <summary>
    /// Walks up from the application base directory, then from the current directory, and returns
    /// the first folder that passes IsZebraSourceRoot. Each walk ends at the filesystem root,
    /// either when GetParent returns null (which turns current into an empty string) or when the
    /// parent equals the current folder.
    /// </summary>
    private static bool TryResolveSourceProjectRoot(out string sourceRoot)
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            var current = string.IsNullOrWhiteSpace(start) ? string.Empty : Path.GetFullPath(start);
            while (!string.IsNullOrWhiteSpace(current))
            {
                if (IsZebraSourceRoot(current))
                {
                    sourceRoot = current;
                    return true;
                }

                var parent = Directory.GetParent(current)?.FullName;
                if (string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                current = parent ?? string.Empty;
            }
        }

        sourceRoot = string.Empty;
        return false;
    }

    /// <summary>
    /// All four markers must be present: the solution file, the app project, and the templates and
    /// profiles folders. A folder that merely holds templates is not treated as a source root. The
    /// program's own project folder (RalroRo.csproj beside its bundled templates and profiles) counts too.
    /// </summary>
    private static bool IsZebraSourceRoot(string directory)
    {
        // Because && binds tighter than ||, this reads as ((solution and app project) or
        // RalroRo.csproj) and templates and profiles.
        return (File.Exists(Path.Combine(directory, "RalroRo.Printing.Zebra.sln"))
            && File.Exists(Path.Combine(directory, "src", "RalroRo.Printing.Zebra.App", "RalroRo.Printing.Zebra.App.csproj"))
            || File.Exists(Path.Combine(directory, "RalroRo.csproj")))
            && Directory.Exists(Path.Combine(directory, "templates"))
            && Directory.Exists(Path.Combine(directory, "profiles"));
    }

    /// <summary>
    /// The JSON uses camelCase property names, indented output and enums written as camelCase
    /// strings. On reading, it accepts any property case, comments, trailing commas and integer
    /// enum values.
    /// </summary>
    private static JsonSerializerOptions CreateSourceDefaultJsonOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
        };
    }

    /// <summary>
    /// Runs the koli order probe on the imported rows, or on sample rows sized by the koli content
    /// count when nothing is imported. It writes the report text to the runtime folder and shows
    /// PASS or a warning depending on report.Passed.
    /// </summary>
    private async Task ShowKoliOrderBehaviorReportAsync()
    {
        try
        {
            var rows = _importResult?.ImportedRows ?? DualPrinterKoliScenarioProbe.CreateSampleImportedRows((int)_koliIcerigiNumber.Value);
            var sourceDescription = _importResult is null
                ? "Örnek senaryo - aktif dosya yok"
                : "Aktif dosya: " + Path.GetFileName(_importResult.DataFilePath);
            // When no job is current, the fixed id "faz39b-ui-behavior" is passed to the probe.
            var jobId = string.IsNullOrWhiteSpace(_currentJobId) ? "faz39b-ui-behavior" : _currentJobId;
            var report = KoliOrderBehaviorProbe.Run(rows, (int)_koliIcerigiNumber.Value, jobId, sourceDescription);

            Directory.CreateDirectory(_dataPaths.RuntimeRoot);
            // The name uses local time down to the second, so two reports created in the same
            // second overwrite one file.
            var path = Path.Combine(_dataPaths.RuntimeRoot, "FAZ39B_KoliOrderBehavior_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            // UTF8Encoding(false) writes the text without a byte order mark.
            await File.WriteAllTextAsync(path, report.ToReportText(), new UTF8Encoding(false), default).ConfigureAwait(true);
            Log("FAZ39B koli sırası davranış raporu oluşturuldu: " + path);

            var summary = (report.Passed ? "PASS" : "Kontrol gereken madde var") + Environment.NewLine + Environment.NewLine + path;
            MessageBox.Show(this, summary, "Koli Sırası Davranış Raporu", MessageBoxButtons.OK, report.Passed ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            Log("FAZ39B koli sırası davranış raporu hatası: " + ex.Message);
            MessageBox.Show(this, ex.Message, "FAZ39B Rapor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
