/*
 * Represents one carton label row as an immutable record. It holds a box code, row number, status
 * and a case-insensitive map of extra fields, and the map is normalized whenever it is assigned.
 * NormalizeRawData returns a copy with the box code, status and extra fields passed through the
 * imported-cell normalizer. Validate first requires a row number and some payload. It then
 * normalizes placeholders in the box code and rejects regulated GS1 candidates that are not
 * printable, along with SSCC-shaped codes whose check digit fails.
 */
using System.Collections.ObjectModel;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Encoding;
using RalroRo.RusCodes;

namespace RalroRo.Printing.Zebra.Models;

/// <summary>
/// Represents a box (carton) label row.
/// </summary>
/// <param name="No">Row number</param>
/// <param name="BoxRawData">Box code</param>
/// <param name="SourceRowIndex">Source row index</param>
/// <param name="Status">Row status</param>
public sealed record BoxLabelRow(
    string No,
    string BoxRawData,
    int SourceRowIndex = 0,
    string Status = "") : IDynamicLabelRow
{
    /// <summary>
    /// This is the case-insensitive empty map used when ExtraFields is never set. A `with` copy
    /// takes this backing field as it is, without calling init again.
    /// </summary>
    private IReadOnlyDictionary<string, string> _extraFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public LabelType LabelType => LabelType.Box;
    public int SourceRowNumber => SourceRowIndex;
    public IReadOnlyDictionary<string, string> ExtraFields
    {
        get => _extraFields;
        // Every init assignment is rebuilt through NormalizeExtraFields, so stored keys are always
        // trimmed and non-blank and the lookup ignores case.
        init => _extraFields = NormalizeExtraFields(value);
    }

    public BoxLabelRow NormalizeRawData()
    {
        return this with
        {
            BoxRawData = ZplFieldDataEncoder.NormalizeImportedCell(BoxRawData),
            Status = ZplFieldDataEncoder.NormalizeImportedCell(Status, preserveGroupSeparator: false),
            ExtraFields = NormalizeExtraFields(ExtraFields)
        };
    }

    public bool TryGetExtraField(string fieldName, out string value)
    {
        // The out value is set first, so a blank field name returns false with an empty string.
        // Otherwise the trimmed name is looked up case-insensitively.
        value = string.Empty;
        return !string.IsNullOrWhiteSpace(fieldName)
               && ExtraFields.TryGetValue(fieldName.Trim(), out value!);
    }

    public void Validate()
    {
        RowValidation.Required(No, nameof(No));
        // The box code is required only when no extra field carries a non-empty value, so a row
        // with only extra fields passes.
        if (!HasAnyPrintablePayload())
            RowValidation.Required(BoxRawData, nameof(BoxRawData));
        // An empty box code has nothing to check, so the code-format checks below are skipped.
        if (string.IsNullOrEmpty(BoxRawData)) return;

        string normalizedCode = ZplFieldDataEncoder.NormalizeGsPlaceholders(BoxRawData);
        RegulatedGs1CodeValidationResult regulatedResult = RegulatedGs1CodeFormat.Validate(normalizedCode);
        if (regulatedResult.IsCandidate && !regulatedResult.IsPrintableMarkingCode)
            throw new ArgumentException($"Düzenlemeye tabi GS1 koli ham kodu baskıya uygun değil: {regulatedResult.Error}", nameof(BoxRawData));

        // An 18-digit all-numeric code is treated as a bare SSCC and its last digit must match the
        // check digit.
        if ((normalizedCode.Length == 18 && normalizedCode.All(char.IsDigit) && !ChestnyCodeFormat.HasValidSsccCheckDigit(normalizedCode)))
            throw new ArgumentException("Koli SSCC kontrol basamağı geçersiz.", nameof(BoxRawData));

        // For a 20-digit numeric code that starts with "00", the prefix is removed with [2..]. The
        // remaining 18 digits are then checked as an SSCC.
        if (normalizedCode.Length == 20
            && normalizedCode.StartsWith("00", StringComparison.Ordinal)
            && normalizedCode.All(char.IsDigit)
            && !ChestnyCodeFormat.HasValidSsccCheckDigit(normalizedCode[2..]))
            throw new ArgumentException("AI 00 SSCC kontrol basamağı geçersiz.", nameof(BoxRawData));
    }

    private bool HasAnyPrintablePayload()
        => !string.IsNullOrEmpty(BoxRawData) || ExtraFields.Values.Any(x => !string.IsNullOrEmpty(x));

    private static IReadOnlyDictionary<string, string> NormalizeExtraFields(IReadOnlyDictionary<string, string>? value)
    {
        // Null or empty input yields a fresh empty read-only map that ignores key case.
        if (value is null || value.Count == 0) return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

        Dictionary<string, string> normalized = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> item in value)
        {
            if (!string.IsNullOrWhiteSpace(item.Key))
                normalized[item.Key.Trim()] = ZplFieldDataEncoder.NormalizeImportedCell(item.Value ?? string.Empty);
        }

        return new ReadOnlyDictionary<string, string>(normalized);
    }
}
