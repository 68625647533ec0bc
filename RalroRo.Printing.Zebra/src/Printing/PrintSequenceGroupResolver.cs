/*
 * Finds the PrintOrder range of the box group around a selected item in an ordered print sequence.
 * If the selected item has non-blank BoxRawData, the group is the contiguous run of neighbours
 * with the same BoxRawData. Otherwise the group is found by Kind: in BoxFirst mode a Box heads the
 * products after it, and in BoxAfterProducts mode it closes the products before it. The range is
 * returned low-to-high.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalroRo.Printing.Zebra.Printing;

public static class PrintSequenceGroupResolver
{
    public static (int StartOrder, int EndOrder) ResolveCurrentBoxGroupRange(
        IReadOnlyList<PrintSequenceItem> items,
        int selectedOrder,
        KoliPrintOrderMode mode)
    {
        ArgumentNullException.ThrowIfNull(items);

        if (items.Count == 0)
        {
            // With no items, the selected order raised to at least 1 is returned as a one-item
            // range; e.g. 0 gives (1, 1).
            var fallback = Math.Max(1, selectedOrder);
            return (fallback, fallback);
        }

        // An order that is not in the list falls back to index 0, so the first item's group is
        // resolved instead.
        var selectedIndex = items
            .Select((item, index) => new { item, index })
            .FirstOrDefault(x => x.item.PrintOrder == selectedOrder)
            ?.index ?? 0;

        selectedIndex = Math.Clamp(selectedIndex, 0, items.Count - 1);

        var selected = items[selectedIndex];

        // Aynı BoxRawData ile gruplanan etiketleri önce katı olarak birleştir
        if (!string.IsNullOrWhiteSpace(selected.BoxRawData))
        {
            var start = selectedIndex;
            var end = selectedIndex;

            // Both walks stop at the first neighbour whose key differs or is blank, so only the
            // contiguous run is taken and not every item sharing the key.
            while (start > 0 && HasSameBoxKey(items[start - 1], selected))
            {
                start--;
            }

            while (end < items.Count - 1 && HasSameBoxKey(items[end + 1], selected))
            {
                end++;
            }

            return Normalize(items[start].PrintOrder, items[end].PrintOrder);
        }

        // Fallback: BoxRawData taşımayan grupları sıra moduna göre kapsa
        return mode switch
        {
            KoliPrintOrderMode.BoxFirst => ResolveBoxFirstFallback(items, selectedIndex),
            KoliPrintOrderMode.BoxAfterProducts => ResolveBoxAfterProductsFallback(items, selectedIndex),
            _ => ResolveBoxFirstFallback(items, selectedIndex)
        };
    }

    private static bool HasSameBoxKey(PrintSequenceItem candidate, PrintSequenceItem selected)
        => !string.IsNullOrWhiteSpace(candidate.BoxRawData)
           && string.Equals(candidate.BoxRawData, selected.BoxRawData, StringComparison.Ordinal);

    private static (int StartOrder, int EndOrder) ResolveBoxFirstFallback(
        IReadOnlyList<PrintSequenceItem> items,
        int selectedIndex)
    {
        var start = selectedIndex;
        var end = selectedIndex;

        if (items[selectedIndex].Kind == PrintSequenceItemKind.Box)
        {
            while (end < items.Count - 1 && items[end + 1].Kind != PrintSequenceItemKind.Box)
            {
                end++;
            }
        }
        else
        {
            while (start > 0 && items[start - 1].Kind != PrintSequenceItemKind.Box)
            {
                start--;
            }

            // After walking back over products, the Box just before them is taken as the group's
            // head; e.g. kinds Box, P, P with index 2 selected gives indices 0 to 2.
            if (start > 0 && items[start - 1].Kind == PrintSequenceItemKind.Box)
            {
                start--;
            }

            while (end < items.Count - 1 && items[end + 1].Kind != PrintSequenceItemKind.Box)
            {
                end++;
            }
        }

        return Normalize(items[start].PrintOrder, items[end].PrintOrder);
    }

    private static (int StartOrder, int EndOrder) ResolveBoxAfterProductsFallback(
        IReadOnlyList<PrintSequenceItem> items,
        int selectedIndex)
    {
        var start = selectedIndex;
        var end = selectedIndex;

        // A selected Box closes its group, so only the products before it are added.
        if (items[selectedIndex].Kind == PrintSequenceItemKind.Box)
        {
            while (start > 0 && items[start - 1].Kind != PrintSequenceItemKind.Box)
            {
                start--;
            }
        }
        else
        {
            while (start > 0 && items[start - 1].Kind != PrintSequenceItemKind.Box)
            {
                start--;
            }

            while (end < items.Count - 1 && items[end + 1].Kind != PrintSequenceItemKind.Box)
            {
                end++;
            }

            // The Box right after the products closes their group; e.g. kinds P, P, Box, P with
            // index 0 selected gives indices 0 to 2.
            if (end < items.Count - 1 && items[end + 1].Kind == PrintSequenceItemKind.Box)
            {
                end++;
            }
        }

        return Normalize(items[start].PrintOrder, items[end].PrintOrder);
    }

    private static (int StartOrder, int EndOrder) Normalize(int a, int b)
        => a <= b ? (a, b) : (b, a);
}
