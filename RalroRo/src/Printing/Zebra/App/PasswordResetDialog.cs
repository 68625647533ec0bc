/*
 * A modal dialog that resets one user's password in two steps through UserAccountStore. First it
 * asks the store for a request code for the entered user name and shows that code read-only. Then
 * it sends the code back to the store together with the typed authorization code and the new
 * password. Both async handlers share one busy flag, so a click while a store call is pending does
 * nothing. Outcomes appear in the status label, red for failure and green for success. Only a
 * successful reset shows a message box, sets DialogResult to OK and closes the dialog.
 */
using System.Drawing;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.Access;

namespace RalroRo.Printing.Zebra.App;

public sealed class PasswordResetDialog : Form
{
    /// <summary>
    /// Issues the request codes and performs the reset; the constructor throws if it is null, so
    /// every handler can use it without a check.
    /// </summary>
    private readonly UserAccountStore _userAccountStore;
    /// <summary>
    /// Busy flag shared by both store operations. It is set only after input checks pass and is
    /// cleared in finally, so an exception from the store cannot leave both buttons dead.
    /// </summary>
    private bool _operationInProgress;

    private readonly TextBox _userNameText;
    private readonly TextBox _requestCodeText;
    private readonly TextBox _authorizationCodeText;
    private readonly TextBox _newPasswordText;
    private readonly TextBox _confirmPasswordText;
    private readonly Label _statusLabel;

    public PasswordResetDialog(UserAccountStore userAccountStore, string defaultUserName)
    {
        _userAccountStore = userAccountStore ?? throw new ArgumentNullException(nameof(userAccountStore));
        // A blank or whitespace default falls back to "Admin"; any other value is trimmed before
        // it is shown.
        _userNameText = new TextBox { Width = 260, Text = string.IsNullOrWhiteSpace(defaultUserName) ? "Admin" : defaultUserName.Trim() };
        // Read-only, so the code sent back on reset is exactly the one the store returned.
        // ResetPasswordAsync uses this box's content as its proof that a request exists.
        _requestCodeText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 92, Dock = DockStyle.Fill };
        _authorizationCodeText = new TextBox { Width = 390 };
        _newPasswordText = new TextBox { Width = 260, UseSystemPasswordChar = true };
        _confirmPasswordText = new TextBox { Width = 260, UseSystemPasswordChar = true };
        // Red is the default. Each handler sets red again at the start of an attempt and switches
        // to green only on success.
        _statusLabel = new Label
        {
            AutoSize = false,
            Height = 56,
            Dock = DockStyle.Bottom,
            ForeColor = Color.FromArgb(160, 55, 55),
            TextAlign = ContentAlignment.MiddleLeft
        };

        Text = "Şifre Sıfırlama - Yetkili Kurtarma Kodu";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(680, 575);
        Font = new Font("Segoe UI", 10F);

        BuildUi();
    }

    /// <summary>
    /// Trimmed on every read, so both store calls and the caller after closing see the name without
    /// surrounding spaces, while the box keeps whatever was typed.
    /// </summary>
    public string UserName => _userNameText.Text.Trim();

    private void BuildUi()
    {
        // The eight rows are title, note, request row, request code, copy row, field grid, status
        // and footer. The seven fixed rows take 460 pixels, and the last row takes whatever height
        // remains.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 8,
            Padding = new Padding(18),
            BackColor = Color.White
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        root.Controls.Add(new Label
        {
            Text = "Şifre Sıfırlama",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 15.5F, FontStyle.Bold),
            ForeColor = Color.FromArgb(35, 43, 60),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        root.Controls.Add(new Label
        {
            Text = "Bu işlem sadece kullanıcı şifresini değiştirir. Aktif iş, kalan baskı sırası, gönderildi/kilitli kayıtları, audit, geçmiş, template ve lisans dosyaları silinmez.",
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(74, 83, 101),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 1);

        var requestRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        requestRow.Controls.Add(LabelFor("Kullanıcı adı", 115));
        requestRow.Controls.Add(_userNameText);
        // The button is found again through Controls[^1] because it is the last control added. Its
        // handler resumes on the UI thread through ConfigureAwait(true), so it can touch the
        // controls after the await.
        requestRow.Controls.Add(new Button
        {
            Text = "Talep Kodu Oluştur",
            Width = 165,
            Height = 32,
            Margin = new Padding(12, 2, 0, 0)
        });
        ((Button)requestRow.Controls[^1]).Click += async (_, _) => await CreateRequestAsync().ConfigureAwait(true);
        root.Controls.Add(requestRow, 0, 2);

        root.Controls.Add(_requestCodeText, 0, 3);

        var requestButtonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        var copyButton = new Button { Text = "Talep Kodunu Kopyala", Width = 180, Height = 32 };
        copyButton.Click += (_, _) => CopyRequestCode();
        requestButtonRow.Controls.Add(copyButton);
        requestButtonRow.Controls.Add(new Label
        {
            Text = "Talep kodunu yetkiliye gönderin; gelen tek kullanımlık kodu aşağıya girin.",
            AutoSize = true,
            Padding = new Padding(12, 7, 0, 0)
        });
        root.Controls.Add(requestButtonRow, 0, 4);

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        AddField(grid, 0, "Yetkili reset kodu", _authorizationCodeText);
        AddField(grid, 1, "Yeni şifre", _newPasswordText);
        AddField(grid, 2, "Yeni şifre tekrar", _confirmPasswordText);
        root.Controls.Add(grid, 0, 5);

        root.Controls.Add(_statusLabel, 0, 6);

        // With right-to-left flow, the reset button, which is added first, sits at the right edge
        // and the close button sits to its left.
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        var resetButton = new Button { Text = "Şifreyi Sıfırla", Width = 140, Height = 36 };
        resetButton.Click += async (_, _) => await ResetPasswordAsync().ConfigureAwait(true);
        footer.Controls.Add(resetButton);

        var closeButton = new Button { Text = "Kapat", Width = 100, Height = 36 };
        // Closing here leaves DialogResult unset, unlike a successful reset, so the caller can
        // tell the two outcomes apart.
        closeButton.Click += (_, _) => Close();
        footer.Controls.Add(closeButton);
        root.Controls.Add(footer, 0, 7);
    }

    private async Task CreateRequestAsync()
    {
        if (_operationInProgress)
        {
            return;
        }

        // The previous request code is cleared before validation. A failed or rejected request
        // therefore leaves the box empty, and a reset is refused until a new request succeeds.
        _statusLabel.ForeColor = Color.FromArgb(160, 55, 55);
        _statusLabel.Text = string.Empty;
        _requestCodeText.Clear();

        if (string.IsNullOrWhiteSpace(UserName))
        {
            _statusLabel.Text = "Kullanıcı adı zorunlu.";
            return;
        }

        // The flag is set only after the user-name check, so early returns never need to clear it.
        _operationInProgress = true;
        try
        {
            PasswordResetRequestResult result = await _userAccountStore.CreatePasswordResetRequestAsync(UserName)
                .ConfigureAwait(true);
            if (!result.Success)
            {
                _statusLabel.Text = result.Message;
                return;
            }

            _requestCodeText.Text = result.RequestCode;
            _statusLabel.ForeColor = Color.FromArgb(40, 120, 70);
            // ExpiresAtUtc may be null, and then the date part is empty. Otherwise it is converted
            // to local time, for example as 05.03.2025 14:30.
            _statusLabel.Text = $"Talep oluşturuldu. Süre sonu: {result.ExpiresAtUtc?.ToLocalTime():dd.MM.yyyy HH:mm}";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Talep oluşturulamadı: " + ex.Message;
        }
        finally
        {
            _operationInProgress = false;
        }
    }

    private async Task ResetPasswordAsync()
    {
        if (_operationInProgress)
        {
            return;
        }

        _statusLabel.ForeColor = Color.FromArgb(160, 55, 55);
        _statusLabel.Text = string.Empty;

        // Only the presence of a request code is checked here. The authorization code and the
        // strength of the password are left to the store.
        if (string.IsNullOrWhiteSpace(_requestCodeText.Text))
        {
            _statusLabel.Text = "Önce talep kodu oluşturun.";
            return;
        }

        // The comparison is ordinal, so the two entries must match character for character. Two
        // empty entries still match and go on to the store.
        if (!string.Equals(_newPasswordText.Text, _confirmPasswordText.Text, StringComparison.Ordinal))
        {
            _statusLabel.Text = "Yeni şifreler eşleşmiyor.";
            return;
        }

        _operationInProgress = true;
        try
        {
            // Only the user name is trimmed. The request code, authorization code and password are
            // passed exactly as they stand in their boxes.
            UserAccountOperationResult result = await _userAccountStore.ResetPasswordWithRecoveryCodeAsync(
                UserName,
                _requestCodeText.Text,
                _authorizationCodeText.Text,
                _newPasswordText.Text).ConfigureAwait(true);

            if (!result.Success)
            {
                _statusLabel.Text = result.Message;
                return;
            }

            // The message box is shown before closing, so the user sees the store's message.
            // DialogResult OK then tells the caller that the reset succeeded.
            MessageBox.Show(this, result.Message, "Şifre Sıfırlama", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Şifre sıfırlanamadı: " + ex.Message;
        }
        finally
        {
            _operationInProgress = false;
        }
    }

    private void CopyRequestCode()
    {
        if (string.IsNullOrWhiteSpace(_requestCodeText.Text))
        {
            _statusLabel.ForeColor = Color.FromArgb(160, 55, 55);
            _statusLabel.Text = "Kopyalanacak talep kodu yok.";
            return;
        }

        // The code is trimmed on copy, though reset sends the box text untrimmed.
        Clipboard.SetText(_requestCodeText.Text.Trim());
        _statusLabel.ForeColor = Color.FromArgb(40, 120, 70);
        _statusLabel.Text = "Talep kodu panoya kopyalandı.";
    }

    private static Label LabelFor(string text, int width)
    {
        return new Label
        {
            Text = text,
            Width = width,
            Height = 30,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold)
        };
    }

    /// <summary>
    /// Docking the control to fill its cell overrides any Width set earlier, such as the 390 given
    /// to the authorization code box. The 160-pixel label fits inside the 165-pixel first column.
    /// </summary>
    private static void AddField(TableLayoutPanel grid, int row, string label, Control control)
    {
        grid.Controls.Add(LabelFor(label, 160), 0, row);
        control.Dock = DockStyle.Fill;
        grid.Controls.Add(control, 1, row);
    }
}
