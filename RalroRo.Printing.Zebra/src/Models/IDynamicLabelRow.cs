/*
 * Extends a label row with named extra fields, read as a dictionary or one at a time through
 * TryGetExtraField.
 */
using System.Collections.Generic;

namespace RalroRo.Printing.Zebra.Models;

public interface IDynamicLabelRow : ILabelRow
{
    IReadOnlyDictionary<string, string> ExtraFields { get; }

    bool TryGetExtraField(string fieldName, out string value);
}
