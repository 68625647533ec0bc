/*
 * Saves and restores the form's special print profile. ReloadSpecialProfileDocumentSafeAsync loads
 * the profile document and falls back to an empty one on any exception.
 * CreateCurrentSpecialProfileSnapshot first pushes pending panel and format edits into the
 * templates, then builds a new profile from the controls, the templates and the output workspace,
 * taking fields the UI does not hold from the active profile. The Clone helpers build new mapping,
 * pool item, counter, symbol and workspace objects and new lists. ApplySpecialProfileToCurrentUi
 * validates a profile, keeps a clone as the active one, rebuilds both templates from its mappings,
 * writes its settings into the controls and redraws the active label.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using RalroRo.Printing.Zebra.App.Special;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Templates;
using LabelTemplate = RalroRo.Printing.Zebra.Templates.LabelTemplate;
namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    private async Task ReloadSpecialProfileDocumentSafeAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, the UI thread when called from
            // the form, so the field is assigned there.
            _specialProfileDocument = await _specialProfileStore.LoadDocumentAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any exception is logged, not rethrown, and the field gets a new empty document
            // instead of keeping the previous one.
            Log("ÖZEL profil dosyası okunamadı: " + ex.Message);
            _specialProfileDocument = new SpecialPrintProfileDocument();
        }
    }

    private SpecialPrintProfile CreateCurrentSpecialProfileSnapshot(string profileName, string? profileId)
    {
        // Both calls write the UI's unapplied edits into the templates before they are read;
        // without them the snapshot would miss the latest changes. Logging is turned off because
        // this is an internal step.
        ApplySelectedElementPanel(writeLog: false);
        ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: false, writeLog: false);

        // The profile stores what ApplyFirstHomeToTemplate returns for the current physical X/Y
        // offsets, not the template fields as passed in.
        var productTemplate = ApplyFirstHomeToTemplate(_productTemplate, _physicalOffsetXNumber.Value, _physicalOffsetYNumber.Value);
        var boxTemplate = ApplyFirstHomeToTemplate(_boxTemplate, _physicalOffsetXNumber.Value, _physicalOffsetYNumber.Value);
        // The row number is at least 1, and the decimal cast truncates: a control value of 0 gives
        // 1, and 2.7 gives 2.
        var dataStartRowNumber = Math.Max(1, (int)_dataStartRowNumber.Value);
        // The workspace starts as a clone of the active profile's workspace, or an empty one if
        // there is none. Only its row number is refreshed, so it matches the profile's
        // DataStartRowNumber.
        var outputWorkspace = CloneOutputWorkspace(_activeSpecialProfile?.OutputWorkspace);
        outputWorkspace.DataStartRowNumber = dataStartRowNumber;

        // The original import path wins over the data file path. With no import result both are
        // null, and the profile path or an empty string is used.
        var productSourcePath = string.IsNullOrWhiteSpace(_importResult?.OriginalFilePath)
            ? _importResult?.DataFilePath
            : _importResult!.OriginalFilePath;
        var boxSourcePath = _currentBoxDataFilePath;

        // A blank id gets a new GUID in "N" format, 32 hex digits with no dashes, so the profile
        // is saved as new; a given id keeps its identity. The name is trimmed and a blank one
        // becomes "Yeni Profil". Favorites, last page, preview row and the marker flag come from
        // the active profile or fall back to defaults.
        return new SpecialPrintProfile
        {
            ProfileId = string.IsNullOrWhiteSpace(profileId) ? Guid.NewGuid().ToString("N") : profileId,
            ProfileName = string.IsNullOrWhiteSpace(profileName) ? "Yeni Profil" : profileName.Trim(),
            SavedAtUtc = DateTimeOffset.UtcNow,
            SavedBy = _session.UserName,
            SourceMode = _activeSpecialProfile?.SourceMode ?? _currentSourceMode,
            ProductSourcePath = productSourcePath ?? _activeSpecialProfile?.ProductSourcePath ?? string.Empty,
            BoxSourcePath = boxSourcePath ?? _activeSpecialProfile?.BoxSourcePath ?? string.Empty,
            PrintSpeedIps = (int)_speedNumber.Value,
            Darkness = (int)_darknessNumber.Value,
            PrintDirection = _directionCombo.SelectedItem?.ToString() ?? "N",
            GridVisible = _gridCheck.Checked,
            ZoomPercent = (int)_zoomNumber.Value,
            ProductTemplate = productTemplate,
            BoxTemplate = boxTemplate,
            OutputMappings = GetActiveSpecialMappings().Select(CloneMapping).ToList(),
            FavoriteSpecialCharacters = (_activeSpecialProfile?.FavoriteSpecialCharacters ?? new List<string>()).ToList(),
            OutputWorkspace = outputWorkspace,
            LastOutputPage = _activeSpecialProfile?.LastOutputPage ?? "Tanıt",
            DefaultPreviewRowIndex = _activeSpecialProfile?.DefaultPreviewRowIndex ?? 0,
            DataStartRowNumber = dataStartRowNumber,
            UseFirstRowMarkersManually = _activeSpecialProfile?.UseFirstRowMarkersManually ?? false
        };
    }

    /// <summary>
    /// The mapping lists, the favorites list and the workspace are rebuilt, and null lists become
    /// empty ones. ProductTemplate and BoxTemplate are assigned as the same references.
    /// </summary>
    private static SpecialPrintProfile CloneSpecialProfile(SpecialPrintProfile source)
    {
        return new SpecialPrintProfile
        {
            ProfileId = source.ProfileId,
            ProfileName = source.ProfileName,
            SavedAtUtc = source.SavedAtUtc,
            SavedBy = source.SavedBy,
            SourceMode = source.SourceMode,
            ProductSourcePath = source.ProductSourcePath,
            BoxSourcePath = source.BoxSourcePath,
            PrintSpeedIps = source.PrintSpeedIps,
            Darkness = source.Darkness,
            PrintDirection = source.PrintDirection,
            GridVisible = source.GridVisible,
            ZoomPercent = source.ZoomPercent,
            ProductTemplate = source.ProductTemplate,
            BoxTemplate = source.BoxTemplate,
            OutputMappings = (source.OutputMappings ?? new List<DynamicOutputColumnMapping>()).Select(CloneMapping).ToList(),
            FavoriteSpecialCharacters = (source.FavoriteSpecialCharacters ?? new List<string>()).ToList(),
            OutputWorkspace = CloneOutputWorkspace(source.OutputWorkspace),
            LastOutputPage = source.LastOutputPage,
            DefaultPreviewRowIndex = source.DefaultPreviewRowIndex,
            DataStartRowNumber = source.DataStartRowNumber,
            UseFirstRowMarkersManually = source.UseFirstRowMarkersManually
        };
    }

    /// <summary>
    /// This copies the mapping field by field. A property added to DynamicOutputColumnMapping but
    /// not added here is lost whenever profiles are snapshotted, cloned or applied.
    /// </summary>
    private static DynamicOutputColumnMapping CloneMapping(DynamicOutputColumnMapping mapping)
    {
        return new DynamicOutputColumnMapping
        {
            PoolItemId = mapping.PoolItemId,
            PoolItemKind = mapping.PoolItemKind,
            ColumnIndex = mapping.ColumnIndex,
            ColumnLetter = mapping.ColumnLetter,
            Target = mapping.Target,
            FieldName = mapping.FieldName,
            OutputKind = mapping.OutputKind,
            BarcodeType = mapping.BarcodeType,
            Visible = mapping.Visible,
            IncludeInCode = mapping.IncludeInCode,
            PoolHidden = mapping.PoolHidden,
            TemplateElementId = mapping.TemplateElementId,
            SourceRole = mapping.SourceRole,
            SourceKind = mapping.SourceKind,
            StaticValue = mapping.StaticValue,
            SampleValue = mapping.SampleValue,
            ManualText = mapping.ManualText,
            CounterKind = mapping.CounterKind,
            CounterStartValue = mapping.CounterStartValue,
            CounterStep = mapping.CounterStep,
            CounterFormat = mapping.CounterFormat,
            SymbolKey = mapping.SymbolKey,
            ImagePath = mapping.ImagePath,
            SortOrder = mapping.SortOrder
        };
    }

    /// <summary>
    /// A null source gives a default state. Null inner lists become empty lists, so callers can
    /// enumerate them without null checks.
    /// </summary>
    private static OutputWorkspaceState CloneOutputWorkspace(OutputWorkspaceState? source)
    {
        if (source == null)
        {
            return new OutputWorkspaceState();
        }

        return new OutputWorkspaceState
        {
            PoolItems = (source.PoolItems ?? new List<OutputDataPoolItem>()).Select(ClonePoolItem).ToList(),
            Mappings = (source.Mappings ?? new List<DynamicOutputColumnMapping>()).Select(CloneMapping).ToList(),
            Counters = (source.Counters ?? new List<CounterDefinition>()).Select(CloneCounter).ToList(),
            Symbols = (source.Symbols ?? new List<SymbolDefinition>()).Select(CloneSymbol).ToList(),
            DataStartRowNumber = source.DataStartRowNumber,
            SavedAtUtc = source.SavedAtUtc
        };
    }

    /// <summary>
    /// This is a field-by-field copy, used when a workspace's pool items are cloned.
    /// </summary>
    private static OutputDataPoolItem ClonePoolItem(OutputDataPoolItem item)
    {
        return new OutputDataPoolItem
        {
            PoolItemId = item.PoolItemId,
            Kind = item.Kind,
            SourceRole = item.SourceRole,
            ColumnIndex = item.ColumnIndex,
            ColumnLetter = item.ColumnLetter,
            DisplayName = item.DisplayName,
            SampleValue = item.SampleValue,
            RawValue = item.RawValue,
            Target = item.Target,
            OutputKind = item.OutputKind,
            BarcodeType = item.BarcodeType,
            Visible = item.Visible,
            IncludeInCode = item.IncludeInCode,
            PoolHidden = item.PoolHidden,
            TemplateElementId = item.TemplateElementId,
            ManualText = item.ManualText,
            CounterKind = item.CounterKind,
            CounterStartValue = item.CounterStartValue,
            CounterStep = item.CounterStep,
            CounterFormat = item.CounterFormat,
            SymbolKey = item.SymbolKey,
            SortOrder = item.SortOrder
        };
    }

    /// <summary>
    /// This is a field-by-field copy of a counter definition, used for workspace counters.
    /// </summary>
    private static CounterDefinition CloneCounter(CounterDefinition source)
    {
        return new CounterDefinition
        {
            CounterId = source.CounterId,
            DisplayName = source.DisplayName,
            CounterKind = source.CounterKind,
            StartValue = source.StartValue,
            Step = source.Step,
            Format = source.Format,
            Visible = source.Visible,
            IncludeInCode = source.IncludeInCode
        };
    }

    /// <summary>
    /// This is a field-by-field copy of a symbol definition, used for workspace symbols.
    /// </summary>
    private static SymbolDefinition CloneSymbol(SymbolDefinition source)
    {
        return new SymbolDefinition
        {
            SymbolId = source.SymbolId,
            SymbolKey = source.SymbolKey,
            DisplayName = source.DisplayName,
            Value = source.Value,
            Description = source.Description,
            ImagePath = source.ImagePath
        };
    }

    private void ApplySpecialProfileToCurrentUi(SpecialPrintProfile profile, bool updateSourcePaths)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Validation runs before any field is changed. If Validate throws, the form keeps its
        // previous state.
        profile.Validate();

        // A clone is stored, so later changes to the caller's lists or workspace do not reach the
        // active profile.
        _activeSpecialProfile = CloneSpecialProfile(profile);
        _currentSourceMode = profile.SourceMode;
        // Only the box path is taken from the profile here, and only when asked; the product
        // import state is left as it is.
        if (updateSourcePaths)
        {
            _currentBoxDataFilePath = string.IsNullOrWhiteSpace(profile.BoxSourcePath) ? null : profile.BoxSourcePath;
        }

        // Workspace mappings win only if there is at least one. A null workspace, a null list or
        // an empty list makes the comparison false (null > 0 is false), so profile.OutputMappings
        // is used.
        var derivedMappings = profile.OutputWorkspace?.Mappings?.Count > 0
            ? profile.OutputWorkspace.Mappings
            : profile.OutputMappings;

        // A profile without a product or box template leaves the current template of that type in
        // place.
        if (profile.ProductTemplate != null)
        {
            _productTemplate = ApplyOutputMappingsToTemplate(MigrateCanonicalTemplateNameIfNeeded(profile.ProductTemplate), derivedMappings, LabelType.Product);
        }

        if (profile.BoxTemplate != null)
        {
            _boxTemplate = ApplyOutputMappingsToTemplate(MigrateCanonicalTemplateNameIfNeeded(profile.BoxTemplate), derivedMappings, LabelType.Box);
        }

        // The flag stays true while the controls are set, and finally resets it even if a setter
        // throws.
        _loadingFormatSettings = true;
        try
        {
            // Values pass through ClampDecimal with the control's Minimum and Maximum, because
            // NumericUpDown.Value rejects values outside that range.
            _speedNumber.Value = ClampDecimal(profile.PrintSpeedIps, _speedNumber.Minimum, _speedNumber.Maximum);
            _darknessNumber.Value = ClampDecimal(profile.Darkness, _darknessNumber.Minimum, _darknessNumber.Maximum);
            _zoomNumber.Value = ClampDecimal(profile.ZoomPercent, _zoomNumber.Minimum, _zoomNumber.Maximum);
            // Math.Max runs before clamping, so a stored 0 or a negative row number becomes 1.
            _dataStartRowNumber.Value = ClampDecimal(Math.Max(1, profile.DataStartRowNumber), _dataStartRowNumber.Minimum, _dataStartRowNumber.Maximum);
            _gridCheck.Checked = profile.GridVisible;
            // A blank direction becomes "N", and " r " becomes "R". A value the combo does not
            // contain is ignored, and the previous selection stays.
            var normalizedDirection = string.IsNullOrWhiteSpace(profile.PrintDirection) ? "N" : profile.PrintDirection.Trim().ToUpperInvariant();
            if (_directionCombo.Items.Contains(normalizedDirection))
            {
                _directionCombo.SelectedItem = normalizedDirection;
            }
        }
        finally
        {
            _loadingFormatSettings = false;
        }

        // Only the template of the active label type is redrawn. If the surface has a row, it is
        // reused with the new template; otherwise ShowSample displays the label type.
        var current = _activeLabelType == LabelType.Product ? _productTemplate : _boxTemplate;
        if (current != null)
        {
            LoadFormatSettingsFromTemplate(current);
            if (_surface.Row != null)
            {
                _surface.SetTemplate(current, _surface.Row);
            }
            else
            {
                ShowSample(current.LabelType);
            }
        }
    }
}
