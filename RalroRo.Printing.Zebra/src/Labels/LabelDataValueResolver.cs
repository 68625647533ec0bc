/*
 * Produces the text for one label element from one data row. A non-blank BindingKey is looked up
 * as a dynamic field first, then the Binding enum is tried, then LiteralText, and finally an empty
 * string. Enum fields read typed properties when the row is the matching concrete type. Otherwise
 * they fall back to a dynamic lookup under the enum member's name.
 */
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.Labels;

/// <summary>
/// Etiket alanlarını, eski saha adını kırmadan sonsuz EAV bağlamasına dönüştürür.
/// </summary>
public static class LabelDataValueResolver
{
    public static string Resolve(ILabelRow row, LabelElement element)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(element);

        return !string.IsNullOrWhiteSpace(element.BindingKey)
            ? ResolveDynamic(row, element.BindingKey)
            : element.Binding.HasValue
                ? Resolve(row, element.Binding.Value)
                : element.LiteralText ?? string.Empty;
    }

    public static string Resolve(ILabelRow row, LabelDataField field)
    {
        ArgumentNullException.ThrowIfNull(row);
        // No and Status come from the ILabelRow interface itself. The other fields need a
        // ProductLabelRow or BoxLabelRow, and enum members not listed here go straight to the
        // dynamic lookup.
        return field switch
        {
            LabelDataField.No => row.No,
            LabelDataField.ProductRawData => row is ProductLabelRow product ? product.ProductRawData : ResolveDynamic(row, field.ToString()),
            LabelDataField.ProductCode => row is ProductLabelRow product ? product.ProductCode : ResolveDynamic(row, field.ToString()),
            LabelDataField.ProductionDate => row is ProductLabelRow product ? product.ProductionDate : ResolveDynamic(row, field.ToString()),
            LabelDataField.ExpireDate => row is ProductLabelRow product ? product.ExpireDate : ResolveDynamic(row, field.ToString()),
            LabelDataField.BoxRawData => row is BoxLabelRow box ? box.BoxRawData : ResolveDynamic(row, field.ToString()),
            LabelDataField.Status => row.Status,
            _ => ResolveDynamic(row, field.ToString())
        };
    }

    /// <summary>
    /// The result is empty when the row is not an IDynamicLabelRow or the field is absent. It never
    /// returns null from this path unless TryGetExtraField supplies null.
    /// </summary>
    private static string ResolveDynamic(ILabelRow row, string fieldName) =>
        row is IDynamicLabelRow dynamicRow && dynamicRow.TryGetExtraField(fieldName, out var value)
            ? value
            : string.Empty;
}
