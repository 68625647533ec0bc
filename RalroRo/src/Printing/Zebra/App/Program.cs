/*
 * Runs the desktop program's start-up sequence, draws Data Matrix symbols, and provides the flat
 * gradient button. Main creates the data folders and the start-up journal, makes sure an
 * administrator account exists, and shows the login form. It then hands the session to
 * RunLicensedSession, which opens the main window only after the licence check or activation
 * succeeds. Every stage is written to the journal through Append, and any exception ends the start
 * with an error box. DataMatrixEcc200Renderer turns a payload into a module grid with ZXing and
 * paints it scaled into a rectangle, drawing red text instead when it cannot.
 */
using System;
using System.Collections.Generic;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.App.Special;
using RalroRo.Printing.Zebra.Encoding;
using RalroRo.Printing.Zebra.Licensing;
using RalroRo.Printing.Zebra.Startup;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Templates;
using RalroRo.RusCodes;
using ZXing;
using ZXing.Datamatrix;
using ZXing.Datamatrix.Encoder;
using ZXing.Common;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SysColor = System.Drawing.Color;

namespace RalroRo.Printing.Zebra.App;

internal static class Program
{
    /// <summary>
    /// Start order follows StartupBootStage: data folders, first administrator on an empty
    /// profile root, login, the licence check (without a valid licence the activation window), then
    /// the main window. Cancelling the first password, the login or the activation window ends the
    /// program.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // Both calls must run before any form is created; SetCompatibleTextRenderingDefault throws
        // once a window exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The journal stays null until the data folders exist, so the catch below writes to it
        // only if it was already created.
        StartupBootJournal? journal = null;
        try
        {
            var paths = ApplicationDataPaths.CreateDefault();
            paths.EnsureCreated();
            journal = new StartupBootJournal(paths.RuntimeRoot);
            Append(journal, StartupBootStage.ProgramStarted, "Program başladı.");
            Append(journal, StartupBootStage.ProgramDataReady, "Veri kökü hazır: " + paths.Root);
            var accounts = new UserAccountStore(paths.ProfilesRoot);
            // The loop repeats until an account exists; a password rejected with ArgumentException
            // shows a warning and the dialog opens again.
            while (!accounts.HasConfiguredAccountAsync().GetAwaiter().GetResult())
            {
                var password = PromptTextDialog.ShowPasswordDialog(null, "İlk Kurulum - Yönetici Şifresi", UserAccountStore.DefaultAdminUserName + " için yeni şifre (en az 8 karakter, boşluksuz)");
                if (password is null)
                {
                    Append(journal, StartupBootStage.ProgramClosed, "İlk kurulum yönetici şifresi girilmedi; program kapandı.");
                    return;
                }

                try
                {
                    accounts.CreateInitialAdminAsync(password).GetAwaiter().GetResult();
                }
                catch (ArgumentException ex)
                {
                    MessageBox.Show(ex.Message, "İlk Kurulum", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            Append(journal, StartupBootStage.DefaultAdminEnsured, "Yönetici hesabı hazır.");
            // The login form gets its own store over the same profile root, so it reads the
            // account that was just created.
            using var login = new LoginForm(new UserAccountStore(paths.ProfilesRoot));
            Append(journal, StartupBootStage.LoginShown, "Giriş ekranı açıldı.");
            // A dialog result of OK is not enough on its own; without a session the login counts
            // as cancelled.
            if (login.ShowDialog() != DialogResult.OK || login.Session is null)
            {
                Append(journal, StartupBootStage.LoginCancelled, "Giriş iptal edildi.");
                Append(journal, StartupBootStage.ProgramClosed, "Program kapandı.");
                return;
            }

            Append(journal, StartupBootStage.LoginSucceeded, "Giriş başarılı.", login.Session.UserName);
            RunLicensedSession(paths, journal, login.Session);
        }
        catch (Exception ex)
        {
            if (journal is not null)
            {
                Append(journal, StartupBootStage.StartupFailed, ex.Message);
            }

            MessageBox.Show("Program başlatılamadı: " + ex.Message, "RalroRo Datamatrix Yazdırma", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// After login: the start-up licence gate on the licence folder, built as MainForm builds its
    /// chain; without a valid licence the activation window must accept one before the main window
    /// opens, and closing it ends the program.
    /// </summary>
    private static void RunLicensedSession(ApplicationDataPaths paths, StartupBootJournal journal, UserSession session)
    {
        var fingerprintService = new MachineFingerprintService();
        var storage = new LicenseStorageService(paths.LicenseRoot);
        var verifier = new LicenseVerifier(fingerprintService);
        var gate = new LicenseStartupGate(storage, verifier, new LicenseValidationReportStore(paths.LicenseRoot));
        Append(journal, StartupBootStage.LicenseCheckStarted, "Lisans kontrolü başladı.", session.UserName);
        // Run off the UI thread, so no await inside the check waits for this blocked thread.
        var result = Task.Run(() => gate.CheckCurrentLicenseAsync()).GetAwaiter().GetResult();
        if (result.Success)
        {
            Append(journal, StartupBootStage.LicenseCheckSucceeded, "Lisans doğrulandı.", session.UserName);
        }
        else
        {
            Append(journal, StartupBootStage.LicenseActivationRequired, "Lisans aktivasyonu gerekli: " + result.Message, session.UserName);
            // The activation form receives the failed check's message so it can show why
            // activation is needed.
            using var activation = new LicenseActivationForm(storage, verifier, new LicenseGatewayClient(paths.LicenseRoot), fingerprintService, result.Message);
            if (activation.ShowDialog() != DialogResult.OK || !activation.LicenseAccepted)
            {
                Append(journal, StartupBootStage.LicenseActivationCancelled, "Lisans aktivasyonu kapatıldı.", session.UserName);
                Append(journal, StartupBootStage.ProgramClosed, "Program kapandı.", session.UserName);
                return;
            }

            Append(journal, StartupBootStage.LicenseActivationSucceeded, "Lisans aktive edildi.", session.UserName);
        }

        Append(journal, StartupBootStage.MainFormStarting, "Ana ekran açılıyor.", session.UserName);
        // Application.Run blocks until the main window closes, so the closing entry below is
        // written only after that.
        Application.Run(new MainForm(session, journal));
        Append(journal, StartupBootStage.ProgramClosed, "Program kapandı.", session.UserName);
    }

    /// <summary>
    /// A journal write that fails must not stop the start, so its error only goes to the trace.
    /// </summary>
    private static void Append(StartupBootJournal journal, StartupBootStage stage, string message, string? userName = null)
    {
        try
        {
            // The asynchronous append is waited on synchronously, which keeps journal entries in
            // stage order.
            journal.AppendAsync(stage, message, userName).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("Açılış günlüğü yazılamadı: " + ex.Message);
        }
    }
}

/// <summary>
/// Paints a Data Matrix symbol into a rectangle, scaled to fit and centred, and falls back to red
/// text when encoding fails or the modules would be too small.
/// </summary>
internal static class DataMatrixEcc200Renderer
{
    public static void Draw(
        Graphics graphics,
        Rectangle rect,
        string value,
        DataMatrixEncodingMode encodingMode = DataMatrixEncodingMode.Gs1Ascii)
    {
        // Only dark modules are drawn later, so this white fill supplies the light modules and the
        // margin around the symbol.
        graphics.FillRectangle(Brushes.White, rect);

        // The clip is limited to the rectangle for this drawing, and the finally block restores
        // the caller's state even after an exception.
        var state = graphics.Save();
        graphics.SetClip(rect);

        try
        {
            var matrix = Encode(value, encodingMode);
            int rows = matrix.GetLength(0);
            int cols = matrix.GetLength(1);

            // Square modules use the smaller scale of the two axes; for a 100×80 rectangle and a
            // 20×20 grid this gives min(5, 4) = 4, so the symbol is 80×80.
            float moduleSize = Math.Min(
                rect.Width / (float)cols,
                rect.Height / (float)rows);

            // Modules at or below 0.05 pixels could not be printed or read, so a red marker is
            // drawn instead.
            if (moduleSize <= 0.05f)
            {
                DrawTooSmall(graphics, rect);
                return;
            }

            float matrixW = moduleSize * cols;
            float matrixH = moduleSize * rows;

            // The leftover space is split evenly on both sides; in the 100×80 example x0 = X + 10
            // and y0 = Y.
            float x0 = rect.X + (rect.Width - matrixW) / 2f;
            float y0 = rect.Y + (rect.Height - matrixH) / 2f;

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (!matrix[r, c])
                        continue;

                    graphics.FillRectangle(
                        Brushes.Black,
                        x0 + c * moduleSize,
                        y0 + r * moduleSize,
                        moduleSize,
                        moduleSize);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure from normalising or encoding is shown inside the rectangle as a red
            // frame with the exception message.
            using var pen = new Pen(Color.Red, 2f);
            graphics.DrawRectangle(pen, rect);

            using var font = new Font("Segoe UI", 7.5f, FontStyle.Bold);

            TextRenderer.DrawText(
                graphics,
                "DataMatrix üretilemedi\n" + ex.Message,
                font,
                rect,
                Color.Red,
                TextFormatFlags.WordBreak |
                TextFormatFlags.HorizontalCenter |
                TextFormatFlags.VerticalCenter);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Draws a red frame with a short label, cut with an ellipsis if the rectangle is too narrow.
    /// </summary>
    private static void DrawTooSmall(Graphics graphics, Rectangle rect)
    {
        using var pen = new Pen(Color.Red, 1f);
        graphics.DrawRectangle(pen, rect);

        using var font = new Font("Segoe UI", 6f, FontStyle.Bold);

        TextRenderer.DrawText(
            graphics,
            "DM SIĞMIYOR",
            font,
            rect,
            Color.Red,
            TextFormatFlags.EndEllipsis |
            TextFormatFlags.HorizontalCenter |
            TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Normalises the raw text with the GS1 flag, encodes it with the GS1 ASCII encoder or ZXing's
    /// writer, and returns the grid as [row, column] with true for dark.
    /// </summary>
    internal static bool[,] Encode(string raw, DataMatrixEncodingMode encodingMode)
    {
        var gs1Mode = encodingMode == DataMatrixEncodingMode.Gs1Ascii;
        var payload = ZplFieldDataEncoder.NormalizeDataMatrixPayloadForPrint(
            raw,
            gs1Mode,
            "DataMatrix önizleme");
        BitMatrix zxingMatrix;

        if (gs1Mode)
        {
            zxingMatrix = Gs1DataMatrixAsciiEncoder.Encode(payload);
        }
        else
        {
            var writer = new DataMatrixWriter();

            // Non-GS1 symbols are forced square so the rectangle scaling above sees equal row and
            // column counts.
            var hints = new Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.DATA_MATRIX_SHAPE] = SymbolShapeHint.FORCE_SQUARE
            };

            // Passing 0 for width and height sets no minimum output size.
            zxingMatrix = writer.encode(
                payload,
                BarcodeFormat.DATA_MATRIX,
                0,
                0,
                hints);
        }

        int width = zxingMatrix.Width;
        int height = zxingMatrix.Height;

        // The array is sized height first so the first index is the row, matching GetLength(0) in
        // Draw.
        var matrix = new bool[height, width];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // BitMatrix is indexed column first, so the x and y indexes are swapped here.
                matrix[y, x] = zxingMatrix[x, y];
            }
        }

        return matrix;
    }
}

/// <summary>
/// Win11 accent button — click ile pressed state (ClickAnimator yok).
/// Tüm butonlar aynı widget'ı kullanır, tutarlı his.
/// </summary>
public sealed class EliteButton : Button
{
    /// <summary>
    /// Set on mouse down and cleared on mouse up; OnPaint uses it to switch to the pressed colours.
    /// </summary>
    private bool _pressed;
    private bool _isActive;

    /// <summary>
    /// İşlevsel aç/kapat butonları: aktifken yeşil, pasifken mavi gösterilir.
    /// Varsayılan false (mevcut mavi renk). Aksiyon butonlarını etkilemez.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            // An unchanged value returns early and does not trigger a repaint.
            if (_isActive == value)
                return;

            _isActive = value;
            Invalidate();
        }
    }

    public EliteButton()
    {
        Height = 46;
        MinimumSize = new Size(120, 44);
        Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
        ForeColor = SysColor.White;
        BackColor = SysColor.FromArgb(45, 101, 184);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = SysColor.FromArgb(22, 55, 108);
        FlatAppearance.BorderSize = 1;
        Cursor = Cursors.Hand;
        // butonlar arasında nefes alanı — akış-temelli panellerde üst üste binmeyi engeller
        Margin = new Padding(5);
    }

    protected override void OnMouseDown(MouseEventArgs mevent)
    {
        _pressed = true;
        Invalidate();
        // The base handler runs after the state change so Button still raises its normal mouse and
        // click events.
        base.OnMouseDown(mevent);
    }

    protected override void OnMouseUp(MouseEventArgs mevent)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(mevent);
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        var rect = ClientRectangle;
        var topColor = IsActive ? SysColor.FromArgb(36, 166, 101) : SysColor.FromArgb(74, 132, 215);
        var bottomColor = IsActive ? SysColor.FromArgb(20, 125, 74) : SysColor.FromArgb(25, 82, 166);

        // The pressed colours replace both the active and the idle colours, so a pressed button
        // looks the same whatever IsActive is.
        if (_pressed)
        {
            topColor = SysColor.FromArgb(22, 76, 150);
            bottomColor = SysColor.FromArgb(56, 116, 202);
        }

        using var gradient = new LinearGradientBrush(rect, topColor, bottomColor, LinearGradientMode.Vertical);
        pevent.Graphics.FillRectangle(gradient, rect);
        // The light one-pixel border is drawn over the gradient along the client edges.
        ControlPaint.DrawBorder(pevent.Graphics, rect, SysColor.FromArgb(200, 220, 255), ButtonBorderStyle.Solid);
        // The text is drawn on top and cut with an ellipsis when it does not fit the button's
        // width.
        TextRenderer.DrawText(pevent.Graphics, Text, Font, rect, ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }
}
