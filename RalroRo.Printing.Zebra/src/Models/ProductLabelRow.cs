/*
 * Holds one imported row of product label data. Every entry in the extra-field map is normalized
 * on assignment, and NormalizeRawData returns a copy with all text cells passed through the same
 * import normalization. Validate requires a row number and at least one printable value. When the
 * raw product code is recognized as a regulated GS1 candidate, it must also be printable.
 * RowValidation supplies the empty-field exception.
 */
using RalroRo.Printing.Zebra.Encoding;
using RalroRo.Printing.Zebra.Labels;
using System.Collections.ObjectModel;
using RalroRo.RusCodes;

namespace RalroRo.Printing.Zebra.Models;

/// <summary>
/// Ürün etiketi satır verisi.
/// </summary>
public sealed record ProductLabelRow(
    string No,
    string ProductRawData,
    string ProductCode,
    string ProductionDate,
    string ExpireDate,
    int SourceRowIndex = 0,
    string Status = "") : IDynamicLabelRow
{
    /// <summary>
    /// The initial map matches keys case-insensitively. Any value assigned through the init
    /// accessor is rebuilt into a read-only, case-insensitive copy.
    /// </summary>
    private IReadOnlyDictionary<string, string> _extraFields =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, string> ExtraFields
    {
        get => _extraFields;
        // Normalizing here means every row, whether constructed or copied with "with", holds
        // trimmed non-blank keys and normalized values.
        init => _extraFields = NormalizeExtraFields(value);
    }

    public string LinkedBoxRawData { get; init; } = string.Empty;

    public LabelType LabelType => LabelType.Product;
    public int SourceRowNumber => SourceRowIndex;

    /// <summary>
    /// Raw data fields and extra fields keep the group separator, which GS1 data needs. The code,
    /// dates and status are normalized without it.
    /// </summary>
    public ProductLabelRow NormalizeRawData() => this with
    {
        ProductRawData = ZplFieldDataEncoder.NormalizeImportedCell(ProductRawData, preserveGroupSeparator: true),
        LinkedBoxRawData = ZplFieldDataEncoder.NormalizeImportedCell(LinkedBoxRawData, preserveGroupSeparator: true),
        ProductCode = ZplFieldDataEncoder.NormalizeImportedCell(ProductCode),
        ProductionDate = ZplFieldDataEncoder.NormalizeImportedCell(ProductionDate),
        ExpireDate = ZplFieldDataEncoder.NormalizeImportedCell(ExpireDate),
        Status = ZplFieldDataEncoder.NormalizeImportedCell(Status),
        ExtraFields = NormalizeExtraFields(ExtraFields)
    };

    /// <summary>
    /// A blank name returns false with an empty value. Otherwise the name is trimmed before the
    /// case-insensitive lookup.
    /// </summary>
    public bool TryGetExtraField(string fieldName, out string value)
    {
        value = string.Empty;
        return !string.IsNullOrWhiteSpace(fieldName) && ExtraFields.TryGetValue(fieldName.Trim(), out value);
    }

    /// <summary>Satır bazında doğrulama.</summary>
    public void Validate()
    {
        RowValidation.Required(No, nameof(No));
        // Ürün alanı boş olsa da başka basılabilir alan taşıyan satırlar kabul
        // edilir. Hiçbir ürün/ek alan yoksa basılacak bir etiket içeriği
        // bulunmadığı için hata verilir.
        if (!HasAnyPrintablePayload())
        {
            // Reached only when every field is empty, so this always throws, naming
            // ProductRawData.
            RowValidation.Required(ProductRawData, nameof(ProductRawData));
        }

        // Raw data that is not recognized as a GS1 candidate skips this check. A candidate that
        // fails the printable test throws with the validator's error text.
        if (!string.IsNullOrEmpty(ProductRawData))
        {
            var gs1 = RegulatedGs1CodeFormat.Validate(ProductRawData);
            if (gs1.IsCandidate && !gs1.IsPrintableMarkingCode)
            {
                throw new ArgumentException(
                    "Düzenlemeye tabi GS1 ham kodu baskıya uygun değil: " + gs1.Error,
                    nameof(ProductRawData));
            }
        }
    }


    /// <summary>
    /// Uses IsNullOrEmpty, so a whitespace-only value still counts as printable content.
    /// </summary>
    private bool HasAnyPrintablePayload()
        => !string.IsNullOrEmpty(ProductRawData)
           || !string.IsNullOrEmpty(ProductCode)
           || !string.IsNullOrEmpty(ProductionDate)
           || !string.IsNullOrEmpty(ExpireDate)
           || ExtraFields.Values.Any(x => !string.IsNullOrEmpty(x));

    private static IReadOnlyDictionary<string, string> NormalizeExtraFields(IReadOnlyDictionary<string, string>? value)
    {
        if (value is null || value.Count == 0)
        {
            return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }

        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in value)
        {
            // Entries with blank keys are dropped. When keys differ only in case or surrounding
            // spaces, the later entry wins, and a null value becomes an empty string.
            if (string.IsNullOrWhiteSpace(pair.Key)) continue;
            normalized[pair.Key.Trim()] = ZplFieldDataEncoder.NormalizeImportedCell(pair.Value ?? string.Empty, preserveGroupSeparator: true);
        }

        return new ReadOnlyDictionary<string, string>(normalized);
    }

}
