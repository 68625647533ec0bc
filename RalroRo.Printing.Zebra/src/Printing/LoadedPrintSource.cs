/*
 * Verifies that a label row chosen for printing is an unchanged row of the currently imported job,
 * and that template barcodes carry that row's raw code verbatim. FirstActual picks the first
 * product or box row and runs Require on it. Require looks the row up by number, source index and
 * raw code, checks GS1 form, and returns a key built from the job id and a short hash of the row's
 * JSON. EnsureBoundPayload checks template code elements against the same raw code. Every
 * rejection throws ZplBuildException.
 */
using System;
using System.Linq;
using System.Text.Json;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Templates;
using RalroRo.RusCodes;

namespace RalroRo.Printing.Zebra.Printing;

/// <summary>Yüklü gerçek satırlar olmadan ürün/koli sıralamasının bağlanmasını reddeder.</summary>
public static class LoadedPrintSource
{
    /// <summary>
    /// Any row type other than product or box yields an empty string, which Require and
    /// EnsureBoundPayload both reject.
    /// </summary>
    public static string RawCode(ILabelRow row) => row is ProductLabelRow p ? p.ProductRawData : row is BoxLabelRow b ? b.BoxRawData : "";

    /// <summary>UI akışları için örneği reddeden resmi yüklü ilk ürün/koli satırını döndürür.</summary>
    public static ILabelRow? FirstActual(string? jobId, ImportedLabelRows? imported, LabelType target)
    {
        // Box lookups also need at least one product row; with products but no box rows, a Box
        // target returns null.
        if (string.IsNullOrWhiteSpace(jobId) || imported is null || imported.ProductRows.Count == 0) return null;
        ILabelRow? row = target == LabelType.Product ? imported.ProductRows.FirstOrDefault() : imported.BoxRows.FirstOrDefault();
        if (row is null) return null;
        // The key Require returns is discarded here; the call runs only for its validation throws.
        Require(jobId, imported, row);
        return row;
    }

    public static string Require(string? jobId, ImportedLabelRows? imported, ILabelRow requested)
    {
        if (string.IsNullOrWhiteSpace(jobId) || imported is null || imported.ProductRows.Count == 0)
            throw new ZplBuildException("Baskı için yüklü dosya / iş ve gerçek ürün kaydı gerekli.");

        // Any label type other than Product is searched in BoxRows.
        var rows = requested.LabelType == LabelType.Product ? (System.Collections.Generic.IEnumerable<ILabelRow>)imported.ProductRows : imported.BoxRows;
        var raw = RawCode(requested);
        // Blank codes and codes starting with ONIZLEME-, compared case-insensitively, are rejected
        // as sample codes.
        if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("ONIZLEME-", StringComparison.OrdinalIgnoreCase))
            throw new ZplBuildException("Örnek veya boş kod ürün olarak basılamaz.");
        // SingleOrDefault throws InvalidOperationException, not ZplBuildException, when two rows
        // share the same number, index and code.
        var actual = rows.SingleOrDefault(row => row.No == requested.No && row.SourceRowIndex == requested.SourceRowIndex && RawCode(row) == raw);
        // Matching keys is not enough: both rows are serialized by runtime type and must be
        // identical, so a row with any edited field fails.
        if (actual is null || JsonSerializer.Serialize(actual, actual.GetType()) != JsonSerializer.Serialize(requested, requested.GetType()))
            throw new ZplBuildException("Seçilen etiket yüklü dosyanın gerçek satırıyla eşleşmiyor.");
        var validation = RegulatedGs1CodeFormat.ValidateForOutput(raw);
        // Only GS1 candidates are checked; they must be printable and already in normalized form,
        // so the code is never altered to make it print.
        if (validation.IsCandidate && (!validation.IsPrintableMarkingCode || validation.NormalizedCode != raw))
            throw new ZplBuildException("Tam GS1 kaynak kodu veya ayıraçları geçersiz; baskıda düzeltme yapılmadı.");
        // The same row in the same job always yields the same key, for example "job42:" followed
        // by the short hash.
        return jobId + ":" + PrintHashHelper.Sha256Short(JsonSerializer.Serialize(actual, actual.GetType()));
    }

    public static void EnsureBoundPayload(LabelTemplate template, ILabelRow row)
    {
        string raw = RawCode(row);
        var validation = RegulatedGs1CodeFormat.ValidateForOutput(raw);
        // Only visible Barcode, DataMatrix and QR elements are checked, so a template without any
        // of them passes.
        foreach (LabelElement element in template.Elements.Where(e => e.Visible && e.Type is LabelElementType.Barcode or LabelElementType.DataMatrix or LabelElementType.QrCode))
        {
            string payload = element.Prefix + LabelDataValueResolver.Resolve(row, element) + element.Suffix;
            // Prefix, resolved value and suffix must equal the raw code exactly; for raw "ABC",
            // prefix "X" with resolved "ABC" gives "XABC" and fails.
            if (string.IsNullOrEmpty(raw) || payload != raw) throw new ZplBuildException("Tuval kodu tam kaynak koduyla eşleşmiyor. Örnek, önek veya farklı bir alan ürün kodunun yerine basılamaz.");
            // A GS1 candidate on a Barcode or QR element fails even when its payload matches.
            if (validation.IsCandidate && element.Type != LabelElementType.DataMatrix) throw new ZplBuildException("Bu işaretleme kodu GS1 DataMatrix olarak basılmalı.");
        }
    }
}
