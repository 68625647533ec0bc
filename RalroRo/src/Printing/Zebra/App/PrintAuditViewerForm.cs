/*
 * Read-only window that turns a sequence of print audit entries into one block of plain text,
 * oldest entry first. The text is built once in the constructor and shown in a monospaced,
 * non-wrapping box, so it never refreshes. Each entry takes four to six lines: time and status
 * change, job, operator and printer, optional reason and error, then the hashes.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.Printing;

namespace RalroRo.Printing.Zebra.App;

public sealed class PrintAuditViewerForm : Form
{
    public PrintAuditViewerForm(IEnumerable<PrintAuditEntry> entries, string title)
    {
        Text = title;
        Width = 900;
        Height = 560;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);

        TextBox text = new()
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            Font = new Font("Consolas", 9F),
            WordWrap = false,
            Text = BuildText(entries)
        };
        Controls.Add(text);
    }

    private static string BuildText(IEnumerable<PrintAuditEntry> entries)
    {
        StringBuilder sb = new();
        // OrderBy is a stable sort, so entries with equal timestamps keep their input order.
        foreach (PrintAuditEntry entry in entries.OrderBy(x => x.TimestampUtc))
        {
            // TimestampUtc is printed as-is without conversion to local time, unlike the reset
            // dialog's expiry. Statuses use the grid's texts: their enum names have second names
            // (Ready is also NotPrinted), so ToString could show either.
            sb.AppendLine($"{entry.TimestampUtc:yyyy-MM-dd HH:mm:ss} | {entry.Action} | {PrintStatusRules.ToDisplayText(entry.FromStatus)} -> {PrintStatusRules.ToDisplayText(entry.ToStatus)}");
            sb.AppendLine($"  Sıra: {entry.PrintOrder} | {entry.Kind} | {entry.DisplayName} | No: {entry.SourceNo}");
            // When the printer name is blank, only the address and port are shown. Otherwise the
            // slot, name and address appear together.
            string printer = string.IsNullOrWhiteSpace(entry.PrinterName)
                ? $"{entry.PrinterIp}:{entry.PrinterPort}"
                : $"{entry.PrinterSlot} {entry.PrinterName} ({entry.PrinterIp}:{entry.PrinterPort})";
            sb.AppendLine($"  Kullanıcı: {entry.OperatorName} | Yazıcı: {printer} | Reprint: {entry.ReprintCount}");
            // Reason and error lines are written only when they are not blank, so entries vary in
            // length.
            if (!string.IsNullOrWhiteSpace(entry.Reason))
            {
                sb.AppendLine($"  Sebep: {entry.Reason}");
            }

            if (!string.IsNullOrWhiteSpace(entry.ErrorMessage))
            {
                sb.AppendLine($"  Hata: {entry.ErrorMessage}");
            }

            sb.AppendLine($"  RawHash: {entry.RawCodeHash} | ZplHash: {entry.ZplHash}");
            sb.AppendLine();
        }

        // Every entry appends text, so an empty builder means there were no entries, and a
        // placeholder message is shown instead.
        return sb.Length == 0 ? "Audit kaydı bulunamadı." : sb.ToString();
    }
}
