/*
 * Throws an ArgumentException naming the field when a required value is null or empty;
 * whitespace-only values pass.
 */
namespace RalroRo.Printing.Zebra.Models;

/// <summary>Model tarafındaki yardımcı boş alan kontrolleri.</summary>
internal static class RowValidation
{
    public static void Required(string value, string fieldName)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException($"'{fieldName}' alanı boş olamaz.", fieldName);
        }
    }

}
