/*
 * Shows a fixed-size modal dialog that collects the current password and a new password entered
 * twice for the given user. The constructor sets up the window and then builds the layout once in
 * BuildUi. Save runs Accept, which validates the three fields and closes the dialog with OK only
 * when every check passes. The caller should read CurrentPassword and NewPassword only after
 * ShowDialog returns OK, because they stay empty until then.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalroRo.Printing.Zebra.App;

public sealed class ChangePasswordDialog : Form
{
    /// <summary>
    /// The width is only a starting value, because AddField docks each box to fill its grid cell.
    /// </summary>
    private readonly TextBox _currentPasswordText = new() { Width = 260, UseSystemPasswordChar = true };
    private readonly TextBox _newPasswordText = new() { Width = 260, UseSystemPasswordChar = true };
    private readonly TextBox _confirmPasswordText = new() { Width = 260, UseSystemPasswordChar = true };
    /// <summary>
    /// Validation errors appear here in red, and the label's 42 height matches the absolute height
    /// of the root's third row.
    /// </summary>
    private readonly Label _messageLabel = new() { AutoSize = false, Height = 42, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(168, 55, 55) };
    public string CurrentPassword { get; private set; } = string.Empty;
    public string NewPassword { get; private set; } = string.Empty;
    public ChangePasswordDialog(string userName)
    {
        Text = "Profil - Şifre Değiştir";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(450, 310);
        Font = new Font("Segoe UI", 10f);
        BuildUi(userName);
    }
    private void BuildUi(string userName)
    {
        // The five rows hold the user header, the field grid, the message, the buttons (which take
        // the remaining space) and a 1-pixel trailing row.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(22), BackColor = Color.White };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 130f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 1f));
        Controls.Add(root);
        root.Controls.Add(new Label { Text = "Kullanıcı: " + userName, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = Color.FromArgb(35, 43, 60), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        root.Controls.Add(grid, 0, 1);
        AddField(grid, 0, "Mevcut şifre", _currentPasswordText);
        AddField(grid, 1, "Yeni şifre", _newPasswordText);
        AddField(grid, 2, "Yeni tekrar", _confirmPasswordText);
        root.Controls.Add(_messageLabel, 0, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        root.Controls.Add(buttons, 0, 3);
        var save = new Button { Text = "Kaydet", Width = 105, Height = 36 };
        // Save has no DialogResult of its own, so Enter or a click keeps the dialog open unless
        // Accept sets OK.
        save.Click += (_, _) => Accept();
        AcceptButton = save;
        buttons.Controls.Add(save);
        var close = new Button { Text = "Vazgeç", Width = 95, Height = 36 };
        // Setting DialogResult closes the modal dialog, and the password properties stay empty.
        close.Click += (_, _) => DialogResult = DialogResult.Cancel;
        CancelButton = close;
        buttons.Controls.Add(close);
    }
    /// <summary>
    /// The checks run in order and the first failure shows its message and returns. For example, a
    /// new password "abc" has length 3, which is below 4 and is rejected. A new password "  ab" is
    /// not all whitespace and has length 4, so it passes.
    /// </summary>
    private void Accept()
    {
        _messageLabel.Text = string.Empty;
        if (string.IsNullOrEmpty(_currentPasswordText.Text)) { _messageLabel.Text = "Mevcut şifre zorunlu."; return; }
        if (string.IsNullOrWhiteSpace(_newPasswordText.Text) || _newPasswordText.Text.Length < 4) { _messageLabel.Text = "Yeni şifre en az 4 karakter olmalı."; return; }
        // Ordinal comparison is case-sensitive, so "Abcd" and "abcd" do not match.
        if (!string.Equals(_newPasswordText.Text, _confirmPasswordText.Text, StringComparison.Ordinal)) { _messageLabel.Text = "Yeni şifreler eşleşmiyor."; return; }
        // The public properties are filled only after all three checks pass.
        CurrentPassword = _currentPasswordText.Text;
        NewPassword = _newPasswordText.Text;
        DialogResult = DialogResult.OK;
    }
    /// <summary>
    /// The label goes in column 0, and the control is docked to fill column 1 of the same row.
    /// </summary>
    private static void AddField(TableLayoutPanel grid, int row, string label, Control control)
    {
        grid.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10f, FontStyle.Bold) }, 0, row);
        control.Dock = DockStyle.Fill;
        grid.Controls.Add(control, 1, row);
    }
}
