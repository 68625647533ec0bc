/*
 * Turns imported product and box label rows into a single ordered print plan with warnings. Both
 * lists are first sorted by source row index. When there are boxes and explicit box rows are
 * enabled, each box is paired with its products, either by linked raw data or by position between
 * box rows, and products left unmatched are appended at the end with a warning. Otherwise products
 * are cut into chunks of the configured box content size, and the n-th chunk is paired with the
 * n-th box if one exists. In both paths a box's copies are emitted before or after its products
 * according to the print order mode, with the order counter and the product and box ordinals
 * passed by ref through the helpers.
 */
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Models;

namespace RalroRo.Printing.Zebra.Printing;

public sealed class PrintSequenceBuilder
{
    public PrintSequencePlan Build(ImportedLabelRows imported, PrintSequenceBuildOptions options)
    {
        ArgumentNullException.ThrowIfNull(imported);
        ArgumentNullException.ThrowIfNull(options);
        // The chunking loop below steps by KoliIcerigi, so it must be positive for that loop to
        // end.
        options.Validate();

        var products = imported.ProductRows
            .OrderBy(x => x.SourceRowIndex)
            .ToList();
        var boxes = imported.BoxRows
            .OrderBy(x => x.SourceRowIndex)
            .ToList();

        // The capacity is only an estimate: each product once, plus each box KoliKopyaAdedi times.
        var items = new List<PrintSequenceItem>(products.Count + boxes.Count * options.KoliKopyaAdedi);
        var warnings = new List<string>();
        // order is 1-based and shared by every item. productOrdinal counts products across all
        // boxes, and boxOrdinal numbers the boxes.
        var order = 1;
        var productOrdinal = 1;
        var boxOrdinal = 1;

        if (boxes.Count > 0 && options.UseExplicitBoxRows)
        {
            // Records every product assigned to some box, so the products left over can be emitted
            // after the box loop.
            var usedProducts = new HashSet<ProductLabelRow>();
            // Only products with a non-blank LinkedBoxRawData are grouped, keyed by an exact,
            // case-sensitive match of that text.
            var productsByBox = products
                .Where(x => !string.IsNullOrWhiteSpace(x.LinkedBoxRawData))
                .GroupBy(x => x.LinkedBoxRawData, StringComparer.Ordinal)
                .ToDictionary(
                    x => x.Key,
                    x => x.OrderBy(p => p.SourceRowIndex).ToList(),
                    StringComparer.Ordinal);

            foreach (var box in boxes)
            {
                var group = ResolveProductsForBox(box, boxes, products, productsByBox);
                foreach (var product in group) usedProducts.Add(product);

                var productRangeStart = productOrdinal;
                // If productOrdinal is 5 and the group has 3 products, the range is "5/7". An
                // empty group gets "BOX" instead.
                var productRangeEnd = group.Count > 0 ? productOrdinal + group.Count - 1 : productRangeStart;
                var range = group.Count > 0 ? $"{productRangeStart}/{productRangeEnd}" : "BOX";
                // The warning applies only to non-empty groups whose size differs from the
                // configured one. The group is still printed as it is.
                if (group.Count > 0 && group.Count != options.KoliIcerigi)
                    warnings.Add($"BOX {box.No} için ürün adedi {group.Count}; kullanıcı koli içeriği {options.KoliIcerigi}.");

                if (options.KoliPrintOrderMode == KoliPrintOrderMode.BoxFirst)
                    AddBoxCopies(items, ref order, box, boxOrdinal, range, group.Count, options.KoliKopyaAdedi);

                AddProductGroup(items, group, ref order, ref productOrdinal, options.KoliIcerigi);

                if (options.KoliPrintOrderMode == KoliPrintOrderMode.BoxAfterProducts)
                    AddBoxCopies(items, ref order, box, boxOrdinal, range, group.Count, options.KoliKopyaAdedi);

                boxOrdinal++;
            }

            // Yurtışı/CSV akışlarında ürün TXT'de BOX ile eşleşmeyebilir. Bu durumda prod baskısını kaybetme.
            foreach (var product in products.Where(x => !usedProducts.Contains(x)).OrderBy(x => x.SourceRowIndex))
            {
                // Leftover products keep their source order and keep advancing productOrdinal, but
                // they get no package range and carry the no-box-match status.
                warnings.Add($"Ürün satırı BOX ile eşleşmedi. Kaynak satır: {product.SourceRowIndex}, No: {product.No}.");
                items.Add(new PrintSequenceItem(
                    order++,
                    PrintSequenceItemKind.Product,
                    product,
                    productOrdinal,
                    null,
                    $"Ürün {productOrdinal}",
                    string.Empty,
                    product.LinkedBoxRawData,
                    "BOX eşleşmesi yok"));
                productOrdinal++;
            }
        }
        else
        {
            // With 10 products and KoliIcerigi 4, the groups hold 4, 4 and 2 products, and the
            // last range is "9/10". If there are only 2 boxes, the third group prints without a
            // box, because boxOrdinal advances only when a box was used. With no products the loop
            // never runs, so this path prints no box labels.
            for (var skip = 0; skip < products.Count; skip += options.KoliIcerigi)
            {
                var group = products.Skip(skip).Take(options.KoliIcerigi).ToList();
                var productRangeStart = productOrdinal;
                var productRangeEnd = productOrdinal + group.Count - 1;
                var box = boxes.ElementAtOrDefault(boxOrdinal - 1);
                var range = group.Count > 0 ? $"{productRangeStart}/{productRangeEnd}" : "BOX";
                if (box is not null && options.KoliPrintOrderMode == KoliPrintOrderMode.BoxFirst)
                    AddBoxCopies(items, ref order, box, boxOrdinal, range, group.Count, options.KoliKopyaAdedi);

                AddProductGroup(items, group, ref order, ref productOrdinal, options.KoliIcerigi);

                if (box is not null && options.KoliPrintOrderMode == KoliPrintOrderMode.BoxAfterProducts)
                    AddBoxCopies(items, ref order, box, boxOrdinal, range, group.Count, options.KoliKopyaAdedi);

                if (box is not null) boxOrdinal++;
            }
        }

        return new PrintSequencePlan(items, options.KoliIcerigi, options.KoliKopyaAdedi, options.KoliPrintOrderMode, products.Count, boxes.Count, warnings);
    }

    private static void AddProductGroup(ICollection<PrintSequenceItem> items, IReadOnlyList<ProductLabelRow> group, ref int order, ref int productOrdinal, int configuredKoliIcerigi)
    {
        for (var i = 0; i < group.Count; i++)
        {
            var product = group[i];
            var packageNo = i + 1;
            var packageTotal = group.Count;
            var range = $"{packageNo}/{packageTotal}";
            // The range uses the actual group size, while the text uses the configured size. A
            // final group of 2 with KoliIcerigi 4 therefore shows range "1/2" and text "Ürün 1/4".
            var sequenceText = $"Ürün {packageNo}/{configuredKoliIcerigi}";
            items.Add(new PrintSequenceItem(order++, PrintSequenceItemKind.Product, product, productOrdinal, null, sequenceText, range, product.LinkedBoxRawData, "Hazır"));
            productOrdinal++;
        }
    }

    private static void AddBoxCopies(ICollection<PrintSequenceItem> items, ref int order, BoxLabelRow box, int boxOrdinal, string range, int groupCount, int copyCount)
    {
        // Copy indexes start at 1. A copyCount of 0 or less adds no box items.
        for (var copyIndex = 1; copyIndex <= copyCount; copyIndex++)
            items.Add(CreateBoxItem(order++, box, boxOrdinal, range, groupCount, copyIndex, copyCount));
    }

    private static PrintSequenceItem CreateBoxItem(int order, BoxLabelRow box, int boxOrdinal, string range, int groupCount, int copyIndex, int copyCount)
    {
        // A single copy omits the "Kopya" part. Box items set boxOrdinal and leave the product
        // ordinal null, the reverse of product items.
        var sequenceText = copyCount <= 1
            ? $"Koli {boxOrdinal}"
            : $"Koli {boxOrdinal} Kopya {copyIndex}/{copyCount}";

        return new PrintSequenceItem(
            order,
            PrintSequenceItemKind.Box,
            box,
            null,
            boxOrdinal,
            sequenceText,
            groupCount == 0 ? "BOX" : range,
            box.BoxRawData,
            groupCount == 0 ? "Ürün eşleşmesi yok" : "Hazır",
            copyIndex,
            copyCount);
    }

    private static List<ProductLabelRow> ResolveProductsForBox(
        BoxLabelRow box,
        IReadOnlyList<BoxLabelRow> allBoxes,
        IReadOnlyList<ProductLabelRow> products,
        IReadOnlyDictionary<string, List<ProductLabelRow>> productsByBox)
    {
        // An exact BoxRawData link takes priority. Otherwise the box gets the products lying
        // between it and the next box row. For boxes at rows 2 and 10, products at rows 3 to 9 go
        // to the first box, and the last box takes every product after it.
        if (!string.IsNullOrWhiteSpace(box.BoxRawData) && productsByBox.TryGetValue(box.BoxRawData, out var linked))
            return linked;

        var nextBox = allBoxes
            .Where(x => x.SourceRowIndex > box.SourceRowIndex)
            .OrderBy(x => x.SourceRowIndex)
            .FirstOrDefault();

        return products
            .Where(x => x.SourceRowIndex > box.SourceRowIndex
                && (nextBox is null || x.SourceRowIndex < nextBox.SourceRowIndex))
            .OrderBy(x => x.SourceRowIndex)
            .ToList();
    }
}
