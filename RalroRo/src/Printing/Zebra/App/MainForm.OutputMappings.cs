/*
 * Rewrites label templates so that dynamic output column mappings decide which elements show and
 * what they print. Mappings that name an existing element re-bind it, and the rest become new
 * "auto_" elements laid out on the label. A bound element that no mapping names is hidden. The
 * other helpers set the print offset, list element ids, pick a data file and insert special
 * characters into the selected text element.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using RalroRo.Ai.Desktop;
using RalroRo.Licensing.Core;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.PrintEngine;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Templates;
using RalroRo.RusCodes;
using ZXing;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns a new template, except when no mapping is active. In that case the same instance
    /// comes back unchanged. Anchored mappings are applied before unanchored ones are added.
    /// </summary>
    private static LabelTemplate ApplyOutputMappingsToTemplate(
        LabelTemplate template,
        IEnumerable<DynamicOutputColumnMapping> mappings,
        LabelType targetType)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(mappings);

        // Only visible, non-SplitCode mappings for the target label type count. Sorting by
        // SortOrder, then ColumnIndex, fixes the autoIndex order and so the stacking of auto
        // elements.
        var active = mappings
            .Where(x => targetType == LabelType.Product ? x.AppliesToProduct : x.AppliesToBox)
            .Where(x => x.Visible && x.OutputKind != OutputFieldKind.SplitCode)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.ColumnIndex)
            .ToArray();
        if (active.Length == 0)
            return template;

        // Ids are trimmed and compared case-insensitively, so " Price " and "price" both protect
        // an element with Id "PRICE" from being hidden.
        var mappedIds = active
            .Where(x => !string.IsNullOrWhiteSpace(x.TemplateElementId))
            .Select(x => x.TemplateElementId!.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Every element is cloned. Elements with a Binding or BindingKey that no mapping names are
        // hidden, while purely static ones keep their visibility.
        var elements = template.Elements
            .Select(x => ShouldHideUnmappedDynamicElement(x, mappedIds)
                ? x.Clone(visible: false)
                : x.Clone(visible: null))
            .ToList();

        foreach (var mapping in active.Where(x => !string.IsNullOrWhiteSpace(x.TemplateElementId)))
        {
            // The first case-insensitive Id match is used. A mapping whose element no longer
            // exists is skipped without error.
            var index = elements.FindIndex(x => string.Equals(x.Id, mapping.TemplateElementId, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                continue;

            var element = elements[index];
            var outputType = ToTemplateElementType(mapping.OutputKind, element.Type);
            // Literal mappings clear the binding key to an empty string and carry
            // EffectiveStaticValue as text. Other mappings bind to EffectiveFieldName.
            elements[index] = element.Clone(
                null,
                outputType,
                null,
                true,
                bindingKey: ShouldUseLiteral(mapping) ? string.Empty : mapping.EffectiveFieldName,
                literalText: ShouldUseLiteral(mapping) ? mapping.EffectiveStaticValue : null,
                visible: mapping.Visible && mapping.OutputKind != OutputFieldKind.SplitCode,
                barcodeType: mapping.BarcodeType,
                imagePath: mapping.OutputKind == OutputFieldKind.Image ? mapping.ImagePath : null);
        }

        // Counts only unanchored mappings, so the first auto element gets index 0 and sits at the
        // top.
        var autoIndex = 0;
        foreach (var mapping in active.Where(x => string.IsNullOrWhiteSpace(x.TemplateElementId)))
        {
            var next = CreateAutoDynamicElement(template, mapping, autoIndex++, elements);
            // An auto id built from PoolItemId repeats on each call, so re-applying mappings
            // replaces that element instead of duplicating it.
            var existing = elements.FindIndex(x => string.Equals(x.Id, next.Id, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
                elements[existing] = next;
            else
                elements.Add(next);
        }

        return template.Clone(elements: elements);
    }

    /// <summary>
    /// QrCode is drawn as a DataMatrix element. Kinds not listed here become StaticText.
    /// </summary>
    private static LabelElementType ToTemplateElementType(OutputFieldKind outputKind, LabelElementType fallback)
        => outputKind switch
        {
            OutputFieldKind.Barcode => LabelElementType.Barcode,
            OutputFieldKind.DataMatrix => LabelElementType.DataMatrix,
            OutputFieldKind.QrCode => LabelElementType.DataMatrix,
            OutputFieldKind.Rectangle => LabelElementType.Rectangle,
            OutputFieldKind.Image => LabelElementType.Image,
            OutputFieldKind.SplitCode => fallback,
            _ => LabelElementType.StaticText
        };

    /// <summary>
    /// These pool kinds print fixed or generated text from EffectiveStaticValue rather than looking
    /// up a data field.
    /// </summary>
    private static bool ShouldUseLiteral(DynamicOutputColumnMapping mapping)
        => mapping.PoolItemKind == OutputDataPoolItemKind.StaticText
           || mapping.PoolItemKind is OutputDataPoolItemKind.GeneratedDateTime or OutputDataPoolItemKind.RuntimeVariable;

    /// <summary>
    /// Stacks new elements down the left edge by autoIndex. Example with a 50×30 mm label: a
    /// barcode gets width min(max(10, 25), 16) = 16 and a row step of min(17, 7) = 7. At index 2, y
    /// = 16, and 16 + 16 &gt; 29, so the overflow rule moves it to y = 13 and x = min(26, 33) = 26.
    /// </summary>
    private static LabelElement CreateAutoDynamicElement(
        LabelTemplate template,
        DynamicOutputColumnMapping mapping,
        int autoIndex,
        IReadOnlyList<LabelElement> existingElements)
    {
        var type = ToTemplateElementType(mapping.OutputKind, LabelElementType.StaticText);
        // Keeps at least 8 mm of content width on very narrow labels.
        var contentWidth = Math.Max(8m, template.LabelWidthMm - 4m);
        var x = 2m;
        var y = 2m + autoIndex * 4.8m;
        var width = Math.Min(contentWidth, 34m);
        var height = 4m;
        var fontSize = 7.2m;
        var bold = false;
        var moduleWidth = 1;
        var dmSize = 5;

        if (type is LabelElementType.Barcode or LabelElementType.DataMatrix)
        {
            width = Math.Min(Math.Max(10m, template.LabelHeightMm - 5m), 16m);
            height = width;
            y = 2m + autoIndex * Math.Min(width + 1m, 7m);
            dmSize = 6;
        }
        else if (type is LabelElementType.Rectangle)
        {
            width = Math.Min(contentWidth, 42m);
            height = 10m;
            y = 2m + autoIndex * 8m;
            moduleWidth = 1;
            fontSize = 6m;
        }
        else if (mapping.PoolItemKind is OutputDataPoolItemKind.GeneratedDateTime or OutputDataPoolItemKind.RuntimeVariable)
        {
            width = 10m;
            height = 4.5m;
            fontSize = 8.6m;
            bold = true;
        }

        // An element that would run past the bottom 1 mm margin is pinned to the bottom edge. It
        // is shifted right in 12 mm steps cycling every three indexes, and clamped to the right
        // margin.
        if (y + height > template.LabelHeightMm - 1m)
        {
            y = Math.Max(1m, template.LabelHeightMm - height - 1m);
            x = Math.Min(Math.Max(2m, 2m + ((autoIndex % 3) * 12m)), Math.Max(2m, template.LabelWidthMm - width - 1m));
        }

        // Without a PoolItemId, a random GUID is used, so the element is added again on every
        // apply instead of replacing the earlier one.
        var id = string.IsNullOrWhiteSpace(mapping.PoolItemId)
            ? Guid.NewGuid().ToString("N")
            : mapping.PoolItemId;

        // Places the element above every existing one. The caller's list already holds earlier
        // auto elements, so each new one stacks higher still.
        var zIndex = (existingElements.Select(x => x.ZIndex).DefaultIfEmpty(0).Max()) + 10 + autoIndex;

        return new LabelElement
        {
            Id = $"auto_{id}",
            Type = type,
            Binding = null,
            BindingKey = ShouldUseLiteral(mapping) ? null : mapping.EffectiveFieldName,
            LiteralText = ShouldUseLiteral(mapping) ? mapping.EffectiveStaticValue : null,
            XMm = x,
            YMm = y,
            WidthMm = width,
            HeightMm = height,
            FontFamily = "Arial",
            FontSizePt = fontSize,
            Bold = bold,
            Visible = mapping.Visible && mapping.OutputKind != OutputFieldKind.SplitCode,
            BarcodeType = mapping.BarcodeType,
            ShowHumanReadable = true,
            BarcodeModuleWidthDot = moduleWidth,
            DataMatrixModuleSizeDot = dmSize,
            ImagePath = mapping.OutputKind == OutputFieldKind.Image ? mapping.ImagePath : string.Empty,
            ZIndex = zIndex
        };
    }

    private static bool ShouldHideUnmappedDynamicElement(
        LabelElement element,
        ISet<string> mappedIds)
    {
        // The caller supplies a case-insensitive set, so Id casing does not matter here.
        if (mappedIds.Contains(element.Id))
            return false;

        return element.Binding is not null
               || !string.IsNullOrWhiteSpace(element.BindingKey);
    }

    /// <summary>
    /// A null template passes through as null.
    /// </summary>
    private static LabelTemplate? ApplyFirstHomeToTemplate(LabelTemplate? template, decimal xMm, decimal yMm)
        => template?.Clone(physicalPrintOffsetXMm: xMm, physicalPrintOffsetYMm: yMm);

    /// <summary>
    /// Merges ids from the product and box templates, drops blank ones, removes case-insensitive
    /// duplicates and sorts them.
    /// </summary>
    private IEnumerable<string> GetTemplateElementIds()
        => (_productTemplate?.Elements ?? Enumerable.Empty<LabelElement>())
            .Concat(_boxTemplate?.Elements ?? Enumerable.Empty<LabelElement>())
            .Select(x => x.Id)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);

    private string? SelectDataPath(string title)
    {
        using var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = "Veri/Arşiv|*.csv;*.txt;*.xlsx;*.xlsm;*.zip;*.rar|Tüm dosyalar|*.*",
            Multiselect = false
        };
        // Returns null when the dialog is cancelled.
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }

    private void InsertSpecialCharacterIntoSelectedText(string value, string display)
    {
        if (string.IsNullOrEmpty(value))
            return;

        var selected = _surface.SelectedElement;
        // With no static text element selected, the character becomes its own element.
        if (selected is null || selected.Type != LabelElementType.StaticText)
        {
            AddStandaloneSpecialCharacterElement(value, display);
            return;
        }

        LabelElement next;
        // Unbound text gets the character appended to its literal text. Bound text gets it in the
        // suffix, so the data value still prints first.
        if (!selected.Binding.HasValue && string.IsNullOrWhiteSpace(selected.BindingKey))
        {
            next = selected.Clone(
                literalText: (selected.LiteralText ?? string.Empty) + value,
                binding: null);
        }
        else
        {
            next = selected.Clone(
                suffix: (selected.Suffix ?? string.Empty) + value,
                binding: null);
        }

        _surface.ReplaceSelectedElement(next);
        // Re-applies the surface template after the replacement, so the form's template state
        // picks up the change.
        ApplySurfaceTemplate(_surface.Template);
        Log($"Özel karakter metne eklendi: {display}");
    }
}
