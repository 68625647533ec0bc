/*
 * Provides a chat window where a user signs in to the RalroRo AI server, sends questions with a
 * snapshot of the owner window, reads answers and their sources, and confirms server-prepared work
 * drafts. Every button handler runs an async method that checks and sets the shared _busy flag,
 * calls RalroRoAiClient, and always ends in SetBusy(false). That final call re-derives which
 * controls are enabled from the client's authentication state. A draft returned by a chat response
 * is held in _pendingDraft until the confirm path sends its id and token back, or a later
 * response, logout or expiry clears it.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using RalroRo.Ai.Client;
using RalroRo.Mes.Contracts;

namespace RalroRo.Ai.Desktop;

/// <summary>
/// Accessible WinForms command center. It never executes local application commands; operational
/// actions remain behind authorized server-side draft and explicit confirmation endpoints.
/// </summary>
public sealed class RalroRoAiWinFormsForm : Form
{
    /// <summary>
    /// Supplies workspace, track, surface and title values that are copied into every chat request
    /// and the header.
    /// </summary>
    private readonly RalroRoAiDesktopContext _context;
    /// <summary>
    /// Owns the server session. IsAuthenticated drives control enablement in SetBusy, and the
    /// client is disposed only when the form closes.
    /// </summary>
    private readonly RalroRoAiClient _client;
    private readonly TextBox _userName = new() { Name = "RalroRoAiUserName", Width = 150, AccessibleName = "RalroRoAiUserName" };
    private readonly TextBox _password = new() { Name = "RalroRoAiPassword", Width = 150, UseSystemPasswordChar = true, AccessibleName = "RalroRoAiPassword" };
    private readonly CheckBox _root = new() { Name = "RalroRoAiRootMode", Text = "Servis ROOT", AutoSize = true, AccessibleName = "RalroRoAiRootMode" };
    private readonly Button _login = new() { Name = "RalroRoAiLogin", Text = "Giriş", Width = 90, AccessibleName = "RalroRoAiLogin" };
    private readonly Button _logout = new() { Name = "RalroRoAiLogout", Text = "Oturumu Kapat", Width = 120, Enabled = false, AccessibleName = "RalroRoAiLogout" };
    private readonly RichTextBox _conversation = new() { Name = "RalroRoAiConversation", ReadOnly = true, Dock = DockStyle.Fill, BackColor = Color.White, AccessibleName = "RalroRoAiConversation" };
    private readonly TextBox _question = new() { Name = "RalroRoAiQuestion", Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, AccessibleName = "RalroRoAiQuestion" };
    private readonly CheckBox _externalResearch = new() { Name = "RalroRoAiExternalResearch", Text = "Canlı internet araştırması", AutoSize = true, AccessibleName = "RalroRoAiExternalResearch" };
    /// <summary>
    /// Has no Name or AccessibleName, unlike the other input controls. Its items come from the
    /// RalroRoAiResearchDepth enum in the constructor.
    /// </summary>
    private readonly ComboBox _researchDepth = new() { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Starts disabled and is only enabled by SetBusy once the client reports an authenticated
    /// session.
    /// </summary>
    private readonly Button _send = new() { Name = "RalroRoAiSend", Text = "Gönder", Width = 110, Height = 34, Enabled = false, AccessibleName = "RalroRoAiSend" };
    /// <summary>
    /// Hidden until a response carries a draft that needs confirmation. ClearPendingConfirmation
    /// hides it again.
    /// </summary>
    private readonly Button _confirm = new() { Name = "RalroRoAiConfirmDraft", Text = "Taslağı Açıkça Onayla", Width = 190, Height = 34, Visible = false, BackColor = Color.FromArgb(245, 158, 11), AccessibleName = "RalroRoAiConfirmDraft" };
    private readonly Label _status = new() { Text = "Oturum kapalı", AutoSize = true, ForeColor = Color.DarkSlateGray, Padding = new Padding(4) };
    private readonly FlowLayoutPanel _sources = new() { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    /// <summary>
    /// Empty means no server conversation yet. Each response overwrites it so the next message
    /// continues the same thread, and logout resets it.
    /// </summary>
    private string _conversationId = string.Empty;
    /// <summary>
    /// Holds the only draft that can be confirmed. Its DraftId and ConfirmationToken are echoed
    /// back verbatim in the confirming request.
    /// </summary>
    private RalroRoAiWorkDraftDto? _pendingDraft;
    /// <summary>
    /// Guards against overlapping requests. The click handlers are async, so the UI stays
    /// responsive and a second click would otherwise start a parallel call.
    /// </summary>
    private bool _busy;

    public RalroRoAiWinFormsForm(RalroRoAiDesktopContext context)
    {
        // Fails fast on a null context, because the client options and several UI texts are read
        // from it immediately.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _client = new RalroRoAiClient(context.ToClientOptions());

        Name = "RalroRoAiWindow";
        AccessibleName = "RalroRoAiWindow";
        // A blank or whitespace title falls back to the fixed product name.
        Text = string.IsNullOrWhiteSpace(context.WindowTitle) ? "RalroRo AI" : context.WindowTitle;
        Width = 1040;
        Height = 760;
        MinimumSize = new Size(820, 620);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(242, 246, 252);
        Font = new Font("Segoe UI", 9.5f);

        // Binding the enum's values gives the drop-down one item per research depth. SendAsync
        // reads SelectedItem back as that enum.
        _researchDepth.DataSource = Enum.GetValues<RalroRoAiResearchDepth>();
        Controls.Add(BuildContent());
        // The async lambdas run on the UI thread, so each awaited method can touch controls after
        // the await.
        _login.Click += async (_, _) => await LoginAsync();
        _logout.Click += async (_, _) => await LogoutAsync();
        _send.Click += async (_, _) => await SendAsync(confirmDraft: false);
        _confirm.Click += async (_, _) => await ConfirmDraftAsync();
        // Ticking ROOT fills in the fixed user name. Unticking clears the box only if it still
        // holds ROOT in any casing, so a name the user typed since is kept.
        _root.CheckedChanged += (_, _) =>
        {
            if (_root.Checked)
            {
                _userName.Text = "ROOT";
            }
            else if (string.Equals(_userName.Text, "ROOT", StringComparison.OrdinalIgnoreCase))
            {
                _userName.Clear();
            }
        };
    }

    private Control BuildContent()
    {
        // Stacks six rows: header, login bar, conversation, sources, composer and footer. Only the
        // conversation row stretches with the window.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 1,
            RowCount = 6,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 116));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 126));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        var header = new Panel { Dock = DockStyle.Fill };
        header.Controls.Add(new Label { Text = "RalroRo AI", Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = Color.FromArgb(15, 43, 84), AutoSize = true, Location = new Point(0, 0) });
        // An empty TrackId is shown as the generic label instead of leaving a gap between the
        // separators.
        header.Controls.Add(new Label { Text = $"{_context.Workspace}  •  {(_context.TrackId.Length == 0 ? "Genel" : _context.TrackId)}  •  Yetkili merkezi oturum", ForeColor = Color.DimGray, AutoSize = true, Location = new Point(2, 38) });
        layout.Controls.Add(header, 0, 0);

        var login = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, WrapContents = true, Padding = new Padding(4) };
        login.Controls.Add(new Label { Text = "Kullanıcı", AutoSize = true, Padding = new Padding(2, 6, 0, 0) });
        login.Controls.Add(_userName);
        login.Controls.Add(new Label { Text = "Parola", AutoSize = true, Padding = new Padding(8, 6, 0, 0) });
        login.Controls.Add(_password);
        login.Controls.Add(_root);
        login.Controls.Add(_login);
        login.Controls.Add(_logout);
        layout.Controls.Add(login, 0, 1);

        layout.Controls.Add(_conversation, 0, 2);

        var sourcesGroup = new GroupBox { Text = "Kaynaklar", Dock = DockStyle.Fill };
        sourcesGroup.Controls.Add(_sources);
        layout.Controls.Add(sourcesGroup, 0, 3);

        // The question box takes all remaining width, and a fixed 220-pixel column holds the
        // research options and the send and confirm buttons.
        var composer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        composer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        composer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        composer.Controls.Add(_question, 0, 0);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 0, 0, 0) };
        actions.Controls.Add(_externalResearch);
        actions.Controls.Add(_researchDepth);
        actions.Controls.Add(_send);
        actions.Controls.Add(_confirm);
        composer.Controls.Add(actions, 1, 0);
        layout.Controls.Add(composer, 0, 4);

        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.Controls.Add(_status, 0, 0);
        footer.Controls.Add(new Label { Text = "AI fiziksel makine komutu vermez. Durum değiştiren işlemler gerçek yetki ve açık kullanıcı onayı ister.", Dock = DockStyle.Fill, ForeColor = Color.Firebrick, TextAlign = ContentAlignment.MiddleRight }, 1, 0);
        layout.Controls.Add(footer, 0, 5);
        return layout;
    }

    private async Task LoginAsync()
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true, "Kimlik doğrulanıyor…");
        try
        {
            // With ROOT ticked, the literal ROOT name is sent whatever the text box holds, and the
            // flag is passed separately so the server decides on root authority.
            var userName = _root.Checked ? "ROOT" : _userName.Text.Trim();
            var session = await _client.LoginAsync(userName, _password.Text, _root.Checked);
            // Shows the expiry converted from the server timestamp to local time, for example
            // 14.03.2025 09:30.
            AppendConversation("SİSTEM", $"{session.DisplayName} olarak giriş yapıldı. Roller: {string.Join(", ", session.Roles)}. Süre: {session.ExpiresAt.ToLocalTime():dd.MM.yyyy HH:mm}.");
            // ROOT requests bearer authority from the server. The server-side
            // session is authoritative; never turn a locally typed ROOT name or
            // checkbox into an offline authority prefix.
            _status.Text = session.IsRootSession ? "ROOT oturumu doğrulandı" : "Yetkili kullanıcı oturumu doğrulandı";
            _status.ForeColor = Color.DarkGreen;
        }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            // The password is wiped after every attempt, successful or not, so it is never kept in
            // the box for reuse.
            _password.Clear();
            // Runs after authentication state may have changed, so it also swaps which login and
            // chat controls are enabled.
            SetBusy(false);
        }
    }

    private async Task LogoutAsync()
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true, "Oturum kapatılıyor…");
        // Like login and send, logout runs in a try block, so an exception here still clears the
        // busy state.
        try
        {
            await _client.LogoutAsync();
            // Forgetting the conversation id and any pending draft means the next session starts a
            // new server conversation with no confirmable draft left over.
            _conversationId = string.Empty;
            ClearPendingConfirmation();
            AppendConversation("SİSTEM", "Merkezi oturum kapatıldı.");
            _status.Text = "Oturum kapalı";
            _status.ForeColor = Color.DarkSlateGray;
        }
        catch (Exception ex) { ShowError(ex); }
        finally { SetBusy(false); }
    }

    private async Task SendAsync(bool confirmDraft)
    {
        if (_busy)
        {
            return;
        }

        // A confirmation sends a fixed acknowledgement text instead of the question box, so an
        // empty question box does not block confirming.
        var message = confirmDraft
            ? "Hazırlanan iş taslağını bu tıklamayla açıkça onaylıyorum."
            : _question.Text.Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            MessageBox.Show(this, "Lütfen RalroRo AI için bir soru veya görev yazın.", "RalroRo AI", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        SetBusy(true, "RalroRo AI gerçek verileri değerlendiriyor…");
        // Only typed questions are echoed into the transcript. The confirmation text is sent but
        // not shown as a user line.
        if (!confirmDraft)
        {
            AppendConversation("SİZ", message);
        }

        try
        {
            // The snapshot captures the Owner window, not this form, so the server sees the screen
            // the assistant was opened from.
            var response = await _client.ChatAsync(new RalroRoAiChatRequest
            {
                Message = message,
                WindowSnapshot = RalroRoAiWindowCapture.WinForms(Owner),
                CurrentPageTitle = _context.WindowTitle,
                ConversationId = _conversationId,
                Surface = _context.Surface,
                Workspace = _context.Workspace,
                TrackId = _context.TrackId,
                Language = "tr",
                ClientMode = "Text",
                AllowExternalResearch = _externalResearch.Checked,
                ResearchQuery = _externalResearch.Checked ? message : string.Empty,
                ResearchDepth = _researchDepth.SelectedItem is RalroRoAiResearchDepth depth ? depth : RalroRoAiResearchDepth.Standard,
                ConfirmWorkflow = confirmDraft,
                ConfirmDraftId = confirmDraft ? _pendingDraft?.DraftId ?? string.Empty : string.Empty,
                ConfirmationToken = confirmDraft ? _pendingDraft?.ConfirmationToken ?? string.Empty : string.Empty,
            });

            // Adopts whatever id the server returns, which may replace the stored one.
            _conversationId = response.ConversationId;
            AppendConversation("RALRORO AI", response.Answer);
            AppendConversation("KANIT", $"Sağlayıcı: {response.ModelProvider}; zaman: {response.GeneratedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss}; ağ kullanımı: {(response.NetworkUsed ? "Evet" : "Hayır")}.");
            if (!string.IsNullOrWhiteSpace(response.SafetyNotice))
            {
                AppendConversation("GÜVENLİK", response.SafetyNotice);
            }

            // The warning is shown only when the server reports executing a physical command. The
            // form does not otherwise act on this flag.
            if (response.PhysicalCommandExecuted)
            {
                AppendConversation("GÜVENLİK UYARISI", "Sunucu fiziksel komut çalıştırıldığını bildirdi. Bu yüzeyde bu davranış izinli değildir; denetim kaydını kontrol edin.");
            }

            RenderSources(response);

            var draft = response.WorkDraft;
            // A draft becomes confirmable only when it asks for confirmation and carries both a
            // non-blank id and token. A draft missing either is treated like no draft.
            if (draft is not null && draft.RequiresConfirmation && !string.IsNullOrWhiteSpace(draft.DraftId) && !string.IsNullOrWhiteSpace(draft.ConfirmationToken))
            {
                _pendingDraft = draft;
                _confirm.Visible = true;
                _confirm.Enabled = true;
                AppendConversation("ONAY", $"Taslak {draft.DraftId} yalnız aşağıdaki açık onay düğmesiyle uygulanabilir. Ön kontrol: {draft.PreflightMessage}");
            }
            else
            {
                // Any response without a qualifying draft removes the pending one. That includes
                // the reply to a confirmation itself, unless the server issues a new draft.
                ClearPendingConfirmation();
            }

            if (!confirmDraft)
            {
                // Clearing only on success for typed questions keeps the text in the box after an
                // error, so the user can resend it.
                _question.Clear();
            }
        }
        catch (Exception ex) { ShowError(ex); }
        finally { SetBusy(false); }
    }

    private async Task ConfirmDraftAsync()
    {
        // Nothing happens if no draft is pending, for example after a logout or an expiry cleared
        // it.
        if (_pendingDraft is null)
        {
            return;
        }

        // Expiry is checked locally only when the draft carries a deadline. A null deadline skips
        // this check and leaves validation to the server.
        if (_pendingDraft.ConfirmationExpiresAtUtc is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
        {
            ClearPendingConfirmation();
            MessageBox.Show(this, "Taslak onay süresi doldu. Güncel verilerle yeniden hazırlatın.", "RalroRo AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Button2 makes No the default, so pressing Enter on the dialog does not confirm.
        var result = MessageBox.Show(this, $"{_pendingDraft.DraftId} kimlikli taslağı gerçek kullanıcı tıklamasıyla onaylamak istiyor musunuz?\n\nBu işlem yetkiniz ve sunucu ön kontrolleriyle yeniden doğrulanacaktır.", "Açık Kullanıcı Onayı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (result == DialogResult.Yes)
        {
            // The busy guard lives in SendAsync, so a confirm click during another request returns
            // without sending.
            await SendAsync(confirmDraft: true);
        }
    }

    private void RenderSources(RalroRoAiChatResponse response)
    {
        // Each response replaces the previous source list rather than adding to it.
        _sources.Controls.Clear();
        var merged = RalroRoAiSourceRules.Merge(response);
        if (merged.Count == 0)
        {
            _sources.Controls.Add(new Label { Text = "Bu yanıtta tıklanabilir kaynak bildirilmedi.", AutoSize = true, ForeColor = Color.DimGray });
            return;
        }

        foreach (var source in merged)
        {
            // A source without a title is labeled by its SourceId.
            var title = string.IsNullOrWhiteSpace(source.Title) ? source.SourceId : source.Title;
            // Only URLs that RalroRoAiSourceRules accepts become clickable. All other sources are
            // listed as plain text with their snippet.
            if (RalroRoAiSourceRules.TryGetSafeLink(source.Url, out var uri))
            {
                var link = new LinkLabel
                {
                    Text = $"{title} — {source.Publisher}",
                    Tag = uri,
                    AutoSize = true,
                    Margin = new Padding(4),
                    LinkColor = Color.FromArgb(30, 64, 175),
                };
                // The Uri is read back from Tag rather than from the loop variable, so each link
                // opens the address stored on that link.
                link.LinkClicked += (_, _) => OpenSource((Uri)link.Tag);
                _sources.Controls.Add(link);
            }
            else
            {
                // A maximum height of 0 leaves the height unlimited, so long snippets wrap at 900
                // pixels instead of being cut off.
                _sources.Controls.Add(new Label { Text = $"{title} — {source.Snippet}", AutoSize = true, MaximumSize = new Size(900, 0), Margin = new Padding(4) });
            }
        }
    }

    private static void OpenSource(Uri uri)
    {
        try
        {
            // UseShellExecute lets the operating system's default handler open the URL. Without
            // it, Process.Start would try to run the address as an executable.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // The answer remains readable even if the OS has no browser handler.
        }
    }

    private void AppendConversation(string speaker, string text)
    {
        // Each entry is a timestamped speaker line, the trimmed text, and a blank line, for
        // example "[14:05:09] SİSTEM" followed by the message.
        _conversation.AppendText($"[{DateTime.Now:HH:mm:ss}] {speaker}\r\n{text.Trim()}\r\n\r\n");
        // Moving the caret to the end before scrolling keeps the newest entry in view.
        _conversation.SelectionStart = _conversation.TextLength;
        _conversation.ScrollToCaret();
    }

    private void ShowError(Exception ex)
    {
        // Client errors show their ErrorCode in brackets when present, for example "Yetki yok
        // [AUTH]". Other exceptions show only their message.
        var message = ex is RalroRoAiClientException api
            ? $"{api.Message}{(string.IsNullOrWhiteSpace(api.ErrorCode) ? string.Empty : $" [{api.ErrorCode}]")}"
            : ex.Message;
        AppendConversation("HATA", message);
        _status.Text = "İşlem tamamlanamadı";
        _status.ForeColor = Color.Firebrick;
    }

    /// <summary>
    /// Clears the stored draft and hides the button together, so a visible confirm button always
    /// has a draft behind it.
    /// </summary>
    private void ClearPendingConfirmation()
    {
        _pendingDraft = null;
        _confirm.Visible = false;
        _confirm.Enabled = false;
    }

    private void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        // Login inputs are usable only when idle and signed out, and chat inputs only when idle
        // and signed in. Calling this after a login or logout therefore flips the whole form
        // between the two modes.
        _login.Enabled = !busy && !_client.IsAuthenticated;
        _logout.Enabled = !busy && _client.IsAuthenticated;
        _send.Enabled = !busy && _client.IsAuthenticated;
        _userName.Enabled = !busy && !_client.IsAuthenticated;
        _password.Enabled = !busy && !_client.IsAuthenticated;
        _root.Enabled = !busy && !_client.IsAuthenticated;
        _externalResearch.Enabled = !busy && _client.IsAuthenticated;
        _researchDepth.Enabled = !busy && _client.IsAuthenticated;
        // The confirm button is touched only while a draft is pending. Otherwise it stays hidden
        // and disabled as ClearPendingConfirmation left it.
        if (_pendingDraft is not null)
        {
            _confirm.Enabled = !busy && _client.IsAuthenticated;
        }
        // A null message keeps the current status text, so a status set during the call, such as
        // an error, survives the final SetBusy(false).
        if (!string.IsNullOrWhiteSpace(message))
        {
            _status.Text = message;
        }
    }

    protected override async void OnFormClosed(FormClosedEventArgs e)
    {
        try
        {
            // The server session is ended when the window closes, and any failure is swallowed.
            await _client.LogoutAsync();
        }
        catch
        {
            // The window is already closing; there is nowhere left to show a failed logout.
        }
        finally
        {
            // Dispose runs in finally after the logout attempt, so the client is released whether
            // or not logout succeeded.
            _client.Dispose();
            base.OnFormClosed(e);
        }
    }
}
