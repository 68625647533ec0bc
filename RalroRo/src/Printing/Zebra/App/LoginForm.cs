/*
 * Shows a modal sign-in dialog that checks a user name and password against UserAccountStore and
 * exposes the resulting session to whoever opened it. The login button goes through LoginAsync,
 * which validates the fields and calls AuthenticateAsync. On success it stores the session in
 * Session and closes with DialogResult.OK. The reset button runs OpenPasswordResetAsync, which
 * opens PasswordResetDialog and then refills the user name for a fresh attempt. Both paths share
 * the _operationInProgress flag, so while one is running a second click on either button does
 * nothing.
 */
using RalroRo.Printing.Zebra.Access;

namespace RalroRo.Printing.Zebra.App;

public sealed class LoginForm : Form
{
    /// <summary>
    /// The one store serves both authentication and the reset dialog, and the constructor rejects
    /// null for it.
    /// </summary>
    private readonly UserAccountStore _userAccountStore;
    private readonly TextBox _userNameText = new()
    {
        Name = "RalroRoLabelingLoginUserName",
        AccessibleName = "RalroRoLabelingLoginUserName",
        Width = 260,
        Text = "Admin"
    };

    private readonly TextBox _passwordText = new()
    {
        Name = "RalroRoLabelingLoginPassword",
        AccessibleName = "RalroRoLabelingLoginPassword",
        Width = 260,
        UseSystemPasswordChar = true
    };

    /// <summary>
    /// Error text from validation, authentication and exceptions appears here in red. A successful
    /// reset switches it to green, and LoginAsync restores red at the start of every attempt.
    /// </summary>
    private readonly Label _messageLabel = new()
    {
        AutoSize = false,
        Height = 46,
        Dock = DockStyle.Bottom,
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Color.FromArgb(168, 55, 55)
    };

    /// <summary>
    /// The flag is only read and written on the UI thread. It is cleared in finally blocks, so a
    /// thrown exception cannot leave both buttons permanently ignored.
    /// </summary>
    private bool _operationInProgress;

    public LoginForm(UserAccountStore userAccountStore)
    {
        _userAccountStore = userAccountStore ?? throw new ArgumentNullException(nameof(userAccountStore));
        Name = "RalroRoLabelingLoginWindow";
        AccessibleName = "RalroRoLabelingLoginWindow";
        Text = "RalroRo Datamatrix Yazdırma - Kullanıcı Girişi";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        // 22 padding top and bottom, 204 for the fixed rows and 46 for the message row.
        ClientSize = new Size(430, 294);
        Font = new Font("Segoe UI", 10F);
        BuildUi();
    }

    /// <summary>
    /// Stays null unless authentication returns both Success and a non-null session. It is assigned
    /// before DialogResult becomes OK, so callers can read it once ShowDialog returns OK.
    /// </summary>
    public UserSession? Session { get; private set; }

    private void BuildUi()
    {
        // The rows hold, in order, the title, the two-field grid, a blank spacer, the button row,
        // and the message label, which takes whatever height remains.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(22),
            BackColor = Color.White
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        var title = new Label
        {
            Text = "Kullanıcı Girişi",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 17F, FontStyle.Bold),
            ForeColor = Color.FromArgb(35, 43, 60),
            TextAlign = ContentAlignment.MiddleLeft
        };
        root.Controls.Add(title, 0, 0);
        // The two 42-pixel rows add up to 84, which fits inside the 88-pixel root row. The label
        // column is fixed at 118 and the text boxes stretch across the rest.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.Controls.Add(grid, 0, 1);

        AddField(grid, 0, "Kullanıcı adı", _userNameText);
        AddField(grid, 1, "Şifre", _passwordText);

        var bottomBar = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White
        };
        root.Controls.Add(bottomBar, 0, 2);
        // With RightToLeft flow, the first control added sits at the right edge. Submit therefore
        // ends up rightmost, then cancel, with password reset on the left.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0),
            Margin = new Padding(0),
            BackColor = Color.White
        };

        root.Controls.Add(buttons, 0, 3);
        root.Controls.Add(_messageLabel, 0, 4);

        var submit = new Button
        {
            Name = "RalroRoLabelingLoginSubmit",
            AccessibleName = "RalroRoLabelingLoginSubmit",
            Text = "Giriş",
            Width = 110,
            Height = 36
        };
        ApplyLoginButtonStyle(
            submit,
            Color.FromArgb(22, 105, 205),
            Color.FromArgb(11, 70, 150),
            Color.White);
        // ConfigureAwait(true) keeps the rest of the handler on the UI thread, which matters
        // because LoginAsync and the code after it touch controls.
        submit.Click += async (_, _) => await LoginAsync().ConfigureAwait(true);
        AcceptButton = submit;
        buttons.Controls.Add(submit);

        var cancel = new Button
        {
            Text = "Çıkış",
            Width = 95,
            Height = 36
        };
        ApplyLoginButtonStyle(
            cancel,
            Color.FromArgb(235, 238, 243),
            Color.FromArgb(198, 204, 214),
            Color.FromArgb(30, 30, 30));
        // Closing this way never assigns Session, so the caller sees no session.
        cancel.Click += (_, _) => Close();
        CancelButton = cancel;
        buttons.Controls.Add(cancel);

        var passwordReset = new Button
        {
            Text = "Şifremi Unuttum",
            Width = 138,
            Height = 36
        };
        ApplyLoginButtonStyle(
            passwordReset,
            Color.FromArgb(255, 243, 218),
            Color.FromArgb(238, 151, 34),
            Color.FromArgb(35, 35, 35));
        passwordReset.Click += async (_, _) => await OpenPasswordResetAsync().ConfigureAwait(true);
        buttons.Controls.Add(passwordReset);
    }

    /// <summary>
    /// UseVisualStyleBackColor is turned off so BackColor takes effect. The pressed colour serves
    /// as both the border and the mouse-down shade.
    /// </summary>
    private static void ApplyLoginButtonStyle(Button button, Color normalBack, Color pressedBack, Color foreColor)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.BackColor = normalBack;
        button.ForeColor = foreColor;
        button.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        button.FlatAppearance.BorderColor = pressedBack;
        button.FlatAppearance.BorderSize = 2;
        button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(normalBack);
        button.FlatAppearance.MouseDownBackColor = pressedBack;
        button.Margin = new Padding(5, 0, 0, 0);
        // Setting BackColor directly on mouse down and reverting it on mouse up or leave keeps the
        // pressed shade from staying on if the pointer is dragged off while the button is held.
        button.MouseDown += (_, _) => button.BackColor = pressedBack;
        button.MouseUp += (_, _) => button.BackColor = normalBack;
        button.MouseLeave += (_, _) => button.BackColor = normalBack;
    }

    /// <summary>
    /// Returns straight away if a login or another reset is already running.
    /// </summary>
    private async Task OpenPasswordResetAsync()
    {
        if (_operationInProgress)
        {
            return;
        }

        _operationInProgress = true;
        try
        {
            // On the UI context, Yield queues the remainder back through the message loop, so the
            // Click event finishes before the modal dialog opens.
            await Task.Yield();
            // The dialog is seeded with the raw text of the user-name box, untrimmed, and may hand
            // back a different name.
            using var dialog = new PasswordResetDialog(_userAccountStore, _userNameText.Text);
            // Anything other than OK leaves the fields and the message exactly as they were.
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            _userNameText.Text = dialog.UserName;
            _passwordText.Clear();
            _messageLabel.ForeColor = Color.FromArgb(40, 120, 70);
            _messageLabel.Text = "Şifre sıfırlandı. Yeni şifreyle giriş yapın.";
            _passwordText.Focus();
        }
        finally
        {
            _operationInProgress = false;
        }
    }

    /// <summary>
    /// Field validation runs before the flag is set, so a click with missing input never blocks
    /// later clicks.
    /// </summary>
    private async Task LoginAsync()
    {
        if (_operationInProgress)
        {
            return;
        }

        _messageLabel.ForeColor = Color.FromArgb(168, 55, 55);
        _messageLabel.Text = string.Empty;
        // Only the user name is trimmed, so "  admin " becomes "admin". The password is kept as
        // typed, which means a password of " " passes the emptiness check and goes to the store.
        var userName = _userNameText.Text.Trim();
        var password = _passwordText.Text;
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
        {
            _messageLabel.Text = "Kullanıcı adı ve şifre zorunlu.";
            return;
        }

        _operationInProgress = true;

        try
        {
            var result = await _userAccountStore
                .AuthenticateAsync(userName, password)
                .ConfigureAwait(true);
            // A failed result shows the store's own message and selects the password so it can be
            // retyped over.
            if (!result.Success || result.Session is null)
            {
                _messageLabel.Text = result.Message;
                _passwordText.SelectAll();
                _passwordText.Focus();
                return;
            }

            Session = result.Session;
            // The warning is informational only. The session is already set and the dialog still
            // closes with OK after it is dismissed.
            if (result.IsDefaultPassword)
            {
                MessageBox.Show(
                    this,
                    "Bu hesap eski kurulumdan kalan varsayılan parola işareti taşıyor. Profil menüsünden yeni ve benzersiz bir parola belirleyin.",
                    "Eski Parola Profili Uyarısı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            _messageLabel.Text = $"Giriş yapılamadı: {exception.Message}";
        }
        finally
        {
            _operationInProgress = false;
        }
    }

    /// <summary>
    /// Puts a bold caption in column 0 of the given row and docks the control to fill column 1.
    /// </summary>
    private static void AddField(TableLayoutPanel grid, int row, string label, Control control)
    {
        grid.Controls.Add(new Label
        {
            Text = label,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold)
        }, 0, row);
        control.Dock = DockStyle.Fill;
        grid.Controls.Add(control, 1, row);
    }
}
