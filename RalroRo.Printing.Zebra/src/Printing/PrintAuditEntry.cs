/*
 * An immutable record of one print-label status transition. It holds the job and label identity,
 * print order and kind, the action with its from and to statuses, the operator, reason and error
 * text, the printer's purpose, slot, name and address, hash strings and a reprint count. Every
 * string field defaults to empty and numbers default to zero.
 */
using System;
using System.Text.Json;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Templates;
using RalroRo.RusCodes;

namespace RalroRo.Printing.Zebra.Printing;

public sealed record PrintAuditEntry
{
    /// <summary>
    /// Takes the clock time when the record is created, unless an initializer or deserialized value
    /// supplies one.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public string JobId { get; init; } = string.Empty;
    public string LabelKey { get; init; } = string.Empty;
    public int PrintOrder { get; init; }
    public PrintSequenceItemKind Kind { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string SourceNo { get; init; } = string.Empty;
    public PrintAuditAction Action { get; init; }
    public PrintLabelStatus FromStatus { get; init; }
    public PrintLabelStatus ToStatus { get; init; }
    public string OperatorName { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public string ErrorMessage { get; init; } = string.Empty;
    public string PrinterPurpose { get; init; } = string.Empty;
    public string PrinterSlot { get; init; } = string.Empty;
    public string PrinterName { get; init; } = string.Empty;
    public string PrinterIp { get; init; } = string.Empty;
    public int PrinterPort { get; init; }
    public string RawCodeHash { get; init; } = string.Empty;
    public string ZplHash { get; init; } = string.Empty;
    public int ReprintCount { get; init; }
}
