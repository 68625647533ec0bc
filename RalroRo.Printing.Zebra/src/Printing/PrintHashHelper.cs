/*
 * Derives short, repeatable identifiers for print jobs and for individual labels. Sha256Short is
 * the shared building block: the first 16 hex characters of the SHA-256 of the UTF-8 text.
 * ComputeFileJobId hashes a file's full path together with its size and last-write time, so the
 * job id changes when the file is edited. BuildLabelKey joins the job id, item kind, row numbers,
 * a hash of the row's raw content and, for boxes, the copy position. BuildLegacyPrintOrderLabelKey
 * produces the same key with the print order added.
 */
using System.Security.Cryptography;
using System.Text;
using RalroRo.Printing.Zebra.Models;

namespace RalroRo.Printing.Zebra.Printing;

public static class PrintHashHelper
{
    public static string Sha256Short(string value)
    {
        value ??= string.Empty;
        // Null is hashed as the empty string. Convert.ToHexString writes uppercase, and 16
        // characters cover the first 8 of the 32 digest bytes.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).Substring(0, 16);
    }

    public static string ComputeFileJobId(string filePath)
    {
        var fullPath = Path.GetFullPath(filePath);
        var fileInfo = new FileInfo(fullPath);
        // A file that does not exist still gets an id, built from its path and "missing". That id
        // changes once the file appears.
        var fingerprint = fileInfo.Exists
            ? $"{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}"
            : "missing";
        return Sha256Short(fullPath + "|" + fingerprint);
    }

    public static string GetRawCode(ILabelRow row)
    {
        // Products take the first non-empty value from raw data, code, production date, expiry
        // date, then the joined extra fields. Boxes take raw data, then extra fields. Any other
        // row type gives the empty string, which is still hashed.
        return row switch
        {
            ProductLabelRow product => FirstNonEmpty(
                product.ProductRawData,
                product.ProductCode,
                product.ProductionDate,
                product.ExpireDate,
                JoinExtraFields(product.ExtraFields)),
            BoxLabelRow box => FirstNonEmpty(box.BoxRawData, JoinExtraFields(box.ExtraFields)),
            _ => string.Empty
        };
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrEmpty(value)) return value;
        return string.Empty;
    }

    private static string JoinExtraFields(IReadOnlyDictionary<string, string> fields)
    {
        if (fields.Count == 0) return string.Empty;
        // Sorting keys case-insensitively makes the result independent of the dictionary's
        // enumeration order. Only values are joined, so {b:"2", A:"1"} gives "1|2".
        return string.Join("|", fields.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                                      .Select(x => x.Value ?? string.Empty));
    }

    public static string BuildLabelKey(string jobId, PrintSequenceItem item)
    {
        var rawHash = Sha256Short(GetRawCode(item.Row));
        // Math.Max lifts a copy index or count below 1 up to 1, so a box whose values are 0 gets
        // "|COPY:1/1".
        var boxCopySuffix = item.Kind == PrintSequenceItemKind.Box
            ? $"|COPY:{Math.Max(1, item.BoxCopyIndex)}/{Math.Max(1, item.BoxCopyCount)}"
            : string.Empty;
        return $"{jobId}|{item.Kind}|{item.Row.No}|{item.Row.SourceRowIndex}|{rawHash}{boxCopySuffix}";
    }

    /// <summary>
    /// This key includes PrintOrder, so it changes whenever the item moves within the sequence,
    /// while BuildLabelKey does not.
    /// </summary>
    public static string BuildLegacyPrintOrderLabelKey(string jobId, PrintSequenceItem item)
    {
        var rawHash = Sha256Short(GetRawCode(item.Row));
        var boxCopySuffix = item.Kind == PrintSequenceItemKind.Box
            ? $"|COPY:{Math.Max(1, item.BoxCopyIndex)}/{Math.Max(1, item.BoxCopyCount)}"
            : string.Empty;
        return $"{jobId}|{item.Kind}|{item.PrintOrder}|{item.Row.No}|{item.Row.SourceRowIndex}|{rawHash}{boxCopySuffix}";
    }
}
