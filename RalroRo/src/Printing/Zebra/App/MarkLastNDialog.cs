/*
 * A dialog that asks for a count of recent sends and a reason. Its OK button only marks those
 * sends as suspect. The caller reads Count and Reason after the dialog closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalroRo.Printing.Zebra.App
{
    public sealed class MarkLastNDialog : Form
    {
        private readonly NumericUpDown _countNumber;
        private readonly TextBox _reasonText;

        /// <summary>
        /// maxCount sets the upper limit of the count.
        /// </summary>
        public MarkLastNDialog(int maxCount)
        {
            _countNumber = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 1000,
                Value = 10,
                Width = 110
            };
            _reasonText = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Text = "Yazıcı kayması / fiziksel baskı şüphesi" };

            Text = "Son N Gönderimi Şüpheli İşaretle";
            StartPosition = FormStartPosition.CenterParent;
            Width = 500;
            Height = 280;
            MinimumSize = new Size(460, 250);
            Font = new Font("Segoe UI", 10);
            // The bound is raised to at least 1 so the range never ends below Minimum; maxCount 0
            // gives Maximum 1.
            _countNumber.Maximum = Math.Max(1, maxCount);
            // The default of 10 is capped by the bound; for example, maxCount 3 gives Maximum 3
            // and Value 3.
            _countNumber.Value = Math.Min(10, _countNumber.Maximum);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                Padding = new Padding(12)
            };
            // Heading, count and button rows have fixed heights, and the reason box takes all
            // remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Controls.Add(layout);

            layout.Controls.Add(new Label { Text = "Son N gönderim kesinlikle 'gönderilmedi' yapılmaz; sadece Şüpheli yapılır.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10, FontStyle.Bold) }, 0, 0);
            var countPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
            countPanel.Controls.Add(new Label { Text = "Adet", AutoSize = true, Padding = new Padding(0, 8, 10, 0) });
            countPanel.Controls.Add(_countNumber);
            layout.Controls.Add(countPanel, 0, 1);
            layout.Controls.Add(_reasonText, 0, 2);

            // With right-to-left flow the first button added, OK, sits at the far right.
            var buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };
            var okButton = new Button { Text = "Şüpheli Yap", DialogResult = DialogResult.OK, Width = 130, Height = 34 };
            var cancelButton = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Width = 110, Height = 34 };
            buttonsPanel.Controls.Add(okButton);
            buttonsPanel.Controls.Add(cancelButton);
            layout.Controls.Add(buttonsPanel, 0, 3);

            // Enter triggers OK and Escape triggers cancel; each button's DialogResult closes the
            // dialog.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// The decimal value is cast to int; the control holds whole numbers between 1 and the
        /// bound.
        /// </summary>
        public int Count => (int)_countNumber.Value;
        /// <summary>
        /// A blank reason falls back to a fixed default, so Reason is never empty. Other text is
        /// trimmed.
        /// </summary>
        public string Reason => string.IsNullOrWhiteSpace(_reasonText.Text) ? "Son N gönderim şüpheli" : _reasonText.Text.Trim();
    }
}
