/*
 * Tests for the AI assistant's desktop pieces: WinForms window capture, merging answer sources and
 * filtering links, per-user appearance files, greetings, endpoint and context checks, the HTTP
 * client, and the chat window. FakeAiGateway serves HTTP on a free loopback port and records every
 * request before answering it. The client and window tests assert on request indexes, so each
 * count depends on exactly which calls reached the gateway. Tests that create windows run them on
 * an STA thread through RunOnSta and wait for results with PumpUntil.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using RalroRo.Ai.Client;
using RalroRo.Ai.Desktop;
using RalroRo.Mes.Contracts;

using static RalroRo.Tests.StaThread;
namespace RalroRo.Tests;

/// <summary>
/// A gateway of the test's own on 127.0.0.1: password "dogru" signs in, chat echoes the question and
/// the window fields it got. Every request is recorded (method, path+query, bearer, body).
/// </summary>
internal sealed class FakeAiGateway : IDisposable
{
    /// <summary>
    /// Dispose closes this listener, which makes the pending GetContextAsync throw and ends the
    /// serving loop.
    /// </summary>
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Appended under a lock from the serving task. Tests read it after each awaited client call,
    /// so the indexes follow the order of the calls.
    /// </summary>
    public readonly List<(string Method, string Path, string Auth, string Body)> Requests = new();
    public string BaseUrl { get; }

    public FakeAiGateway()
    {
        // Binding to port 0 lets the system pick a free port. The probe is stopped straight away
        // so that HttpListener can claim the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end in "/", and the client tests use the same string as their
        // base URL.
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Requests are served one at a time on a background task that nothing awaits.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                // After Dispose the listener is closed, GetContextAsync throws and the loop
                // returns quietly.
                try { c = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                var body = new StreamReader(c.Request.InputStream).ReadToEnd();
                // The request is recorded before it is answered, so refused calls such as a
                // wrong-password login also count. In the client test, the failed login is
                // Requests[0].
                lock (Requests) Requests.Add((c.Request.HttpMethod, c.Request.Url!.PathAndQuery, c.Request.Headers["Authorization"] ?? "", body));
                // Routing uses AbsolutePath, which has no query string, so
                // "/api/ai/history?surface=6…" still reaches the history case. Requests keeps
                // PathAndQuery, so tests can still check the query.
                var (status, reply) = Answer(c.Request.Url.AbsolutePath, body, c.Request.Headers["Authorization"] ?? "");
                var bytes = Encoding.UTF8.GetBytes(reply);
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
        });
    }

    /// <summary>
    /// Login is judged only on the password. Every other path needs the exact bearer "Bearer
    /// tok-1", otherwise it gets 401 AUTH_REQUIRED. Known paths return canned JSON.
    /// </summary>
    private static (int, string) Answer(string path, string body, string auth)
    {
        // The user name and bearer are ignored here. Any login with password "dogru" gets token
        // tok-1 and a session that expires one hour from now.
        if (path == "/api/ai/auth/login")
            return JsonDocument.Parse(body).RootElement.GetProperty("Password").GetString() == "dogru"
                ? (200, JsonSerializer.Serialize(new { AccessToken = "tok-1", Session = new RalroRoAiSessionInfo { UserName = "ayse", DisplayName = "Ayşe", Roles = ["Operator"], ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) } }))
                : (401, "{\"ErrorCode\":\"AUTH_INVALID_CREDENTIALS\",\"Message\":\"Parola hatalı.\"}");
        if (auth != "Bearer tok-1")
            return (401, "{\"ErrorCode\":\"AUTH_REQUIRED\",\"Message\":\"Oturum yok.\"}");
        switch (path)
        {
            case "/api/ai/chat":
                var request = JsonSerializer.Deserialize<RalroRoAiChatRequest>(body)!;
                // With a snapshot holding the field Adet=5, this gives "Adet=5". With no snapshot
                // it gives an empty string.
                var fields = string.Join(", ", request.WindowSnapshot?.Fields.Select(f => f.Label + "=" + f.Value) ?? []);
                // The reply echoes the question, the surface as an integer and the fields. For
                // Etiketleme with Adet=5 it is "Yanıt: Kaç etiket? | 6 | Adet=5", which the client
                // test compares exactly.
                return (200, JsonSerializer.Serialize(new RalroRoAiChatResponse
                {
                    ConversationId = "conv-1", Answer = $"Yanıt: {request.Message} | {(int)request.Surface} | {fields}", ModelProvider = "test",
                    Sources = [new() { SourceType = "WINDOW", SourceId = "w", Title = "Ana pencere", Snippet = fields }],
                }));
            case "/api/ai/history":
                // A fixed page: one user message "soru" and revision "7". The clear-history test
                // sends this revision back.
                return (200, "{\"ConversationId\":\"conv-1\",\"Messages\":[{\"Role\":\"user\",\"Text\":\"soru\"}],\"NextCursor\":\"\",\"HistoryRevision\":\"7\"}");
            default:
                // History clear, logout and any other authorised path all get 200 with an empty
                // object.
                return (200, "{}");
        }
    }

    /// <summary>
    /// After this, connections are refused. The window test relies on that to make a logout go
    /// unanswered.
    /// </summary>
    public void Dispose() => _listener.Close();
}

public class AiDesktopTests
{
    /// <summary>
    /// AppVersion "1.2.3" is checked later inside the login body.
    /// </summary>
    private static RalroRoAiClient Client(string baseUrl) => new(new RalroRoAiClientOptions { ApiBaseUrl = baseUrl, ClientName = "Test", AppVersion = "1.2.3" });


    [Fact]
    public void WindowCapture_WinForms_reads_fields_actions_sections_and_skips_secrets()
    {
        // WinForms controls are created and shown on an STA thread.
        RunOnSta(() =>
        {
            using var form = new Form { Text = "Yazdırma" };
            var group = new GroupBox { Text = "Ayarlar" };
            group.Controls.Add(new TextBox { Name = "Adet", AccessibleName = "Adet", Text = "12" });
            // The checkbox, button and label are placed at Top 30–120 so they do not overlap. Kod
            // uses a password char and ApiToken has a secret-like name, and the expected field
            // list leaves both out.
            form.Controls.AddRange([group, new TextBox { Name = "Not", Text = "gizli olmayan metin", Top = 30 }, new TextBox { Name = "Kod", UseSystemPasswordChar = true, Text = "7" },
                new TextBox { Name = "ApiToken", Text = "42" }, new CheckBox { Text = "Otomatik", Checked = true, Top = 60 }, new Button { Text = "Yazdır", Top = 90 }, new Label { Text = "Hazır", Top = 120 }]);
            // Capture returns null while the form is not yet shown.
            Assert.Null(RalroRoAiWindowCapture.WinForms(form));
            form.Show();
            var snapshot = RalroRoAiWindowCapture.WinForms(form)!;
            Assert.Equal("Yazdırma", snapshot.Title);
            // The expected list shows the capture rules: the free text box appears as
            // "Doldurulmuş" instead of its text, a checked box as "Açık", and a label as "Ekran
            // bilgisi". The field inside the group box comes first.
            Assert.Equal(["Adet=12", "Not=Doldurulmuş", "Otomatik=Açık", "Ekran bilgisi=Hazır"], snapshot.Fields.Select(f => f.Label + "=" + f.Value));
            // The button becomes the single action, and the group box title becomes the only
            // section.
            Assert.Equal("Yazdır", Assert.Single(snapshot.Actions).Label);
            Assert.Equal(["Ayarlar"], snapshot.Sections);
        });
    }

    [Fact]
    public void SourceRules_merge_without_repeats_and_only_web_links_are_safe()
    {
        var response = new RalroRoAiChatResponse
        {
            Sources = [new() { Title = "A", Url = "https://example.org/a" }, new() { SourceType = "DB", SourceId = "1", Title = "Kayıt" }],
            Research = new() { Sources = [new() { Title = "A2", Url = " HTTPS://EXAMPLE.ORG/A " }, new() { SourceType = "DB", SourceId = "1", Title = "Kayıt" }, new() { SourceType = "DB", SourceId = "2", Title = "Kayıt" }] },
        };
        // The rules are internal to 003 (no InternalsVisibleTo: it would expose 003's Polyfill copies), so they are called by name.
        var rules = typeof(RalroRoAiWinFormsForm).Assembly.GetType("RalroRo.Ai.Desktop.RalroRoAiSourceRules", true)!;
        // The method is static, so Invoke gets a null target.
        var merged = (IReadOnlyList<RalroRoAiSourceDto>)rules.GetMethod("Merge")!.Invoke(null, [response])!;
        // "A2" is dropped because its URL, after trimming and ignoring case, equals source A's
        // URL. The second DB/1 "Kayıt" is dropped as a repeat, while DB/2 is kept. Top-level
        // sources come before research ones.
        Assert.Equal(["A|", "Kayıt|1", "Kayıt|2"], merged.Select(s => s.Title + "|" + s.SourceId));

        // Reflection hands the out parameter back through the argument array: after Invoke,
        // args[1] holds the Uri.
        bool SafeLink(string? value, out Uri? uri) { var args = new object?[] { value, null }; var ok = (bool)rules.GetMethod("TryGetSafeLink")!.Invoke(null, args)!; uri = (Uri?)args[1]; return ok; }
        // Surrounding spaces are trimmed and plain http is accepted.
        Assert.True(SafeLink(" http://example.org/x ", out var link));
        Assert.Equal("http://example.org/x", link!.AbsoluteUri);
        // Script and file schemes, relative paths and null are all refused.
        foreach (var bad in new[] { "javascript:alert(1)", "file:///etc/passwd", "/relative", null })
            Assert.False(SafeLink(bad, out _));
    }

    [Fact]
    public void AppearanceStorage_saves_normalized_and_falls_back_to_defaults()
    {
        var identity = "test-" + Guid.NewGuid().ToString("N");
        // The storage file name is the lowercase SHA-256 hex of the identity. The random identity
        // keeps this test's file apart from any other.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalroRo", "AssistantAppearance",
            BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "").ToLowerInvariant() + ".json");
        try
        {
            // With no file yet, Load returns the default width of 420.
            Assert.Equal(420, AssistantAppearanceStorage.Load(identity).Width);
            AssistantAppearanceStorage.Save(identity, new RalroRoAssistantAppearance { Width = 1200, HeaderColor = "#abcdef", TextColor = "red", Corner = "left" });
            var loaded = AssistantAppearanceStorage.Load(identity);
            // Width 1200 is clamped to 900. The header colour is upper-cased, the invalid "red"
            // falls back to "#15263D", and the corner "left" is kept.
            Assert.Equal((900d, "#ABCDEF", "#15263D", "left"), (loaded.Width, loaded.HeaderColor, loaded.TextColor, loaded.Corner));
            AssistantAppearanceStorage.Save(identity, new RalroRoAssistantAppearance { Height = 500 });
            Assert.Equal(500, AssistantAppearanceStorage.Load(identity).Height);
            // Only one file may start with the storage file's name, so saving leaves no extra file
            // beside it.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, Path.GetFileName(path) + "*"));
            // Unreadable JSON makes Load fall back to the defaults, for example a height of 640.
            File.WriteAllText(path, "{ bozuk");
            Assert.Equal(640, AssistantAppearanceStorage.Load(identity).Height);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AssistantExperience_greeting_by_hour_and_language_and_product_by_surface()
    {
        // With no language argument the greeting is Turkish, and hour 5 counts as morning.
        Assert.StartsWith("Hayırlı sabahlar.", RalroRoAssistantExperience.Greeting(5));
        // "EN" in upper case still gives the Turkish text, while "en" gives English, so the
        // language match is case-sensitive.
        Assert.StartsWith("Hayırlı günler.", RalroRoAssistantExperience.Greeting(12, "EN"));
        Assert.StartsWith("Good evening.", RalroRoAssistantExperience.Greeting(21, "en"));
        // Hours outside 0–23, such as 99 and -3, give the night greeting.
        Assert.StartsWith("Доброй ночи.", RalroRoAssistantExperience.Greeting(99, "ru"));
        Assert.StartsWith("Good night.", RalroRoAssistantExperience.Greeting(-3, "en"));
        Assert.Equal("tek-parkur", RalroRoAssistantExperience.Product("SingleTrack"));
        // Product names are matched case-sensitively: "singletrack" is unknown.
        Assert.Equal("unknown", RalroRoAssistantExperience.Product("singletrack"));
    }

    [Fact]
    public async Task Client_login_chat_history_clear_logout_against_a_local_gateway()
    {
        using var gateway = new FakeAiGateway();
        using var client = Client(gateway.BaseUrl);

        var refused = await Assert.ThrowsAsync<RalroRoAiClientException>(() => client.LoginAsync("ayse", "yanlis", false));
        Assert.Equal(("AUTH_INVALID_CREDENTIALS", "Parola hatalı."), (refused.ErrorCode, refused.Message));
        Assert.False(client.IsAuthenticated);
        // Chat before a successful login fails with AUTH_REQUIRED, yet the gateway has seen only
        // the failed login, so the client refused the call without sending it.
        Assert.Equal("AUTH_REQUIRED", (await Assert.ThrowsAsync<RalroRoAiClientException>(() => client.ChatAsync(new RalroRoAiChatRequest { Message = "x" }))).ErrorCode);
        Assert.Single(gateway.Requests);

        // The padded user name is sent trimmed, as the body check on the next lines shows.
        var session = await client.LoginAsync(" ayse ", "dogru", false);
        Assert.True(client.IsAuthenticated);
        Assert.Equal("Ayşe", session.DisplayName);
        // Index 1, because index 0 is the refused login.
        Assert.Contains("\"UserName\":\"ayse\"", gateway.Requests[1].Body);
        Assert.Contains("\"AppVersion\":\"1.2.3\"", gateway.Requests[1].Body);

        var answer = await client.ChatAsync(new RalroRoAiChatRequest { Message = "Kaç etiket?", Surface = RalroRoAiSurface.Etiketleme, WindowSnapshot = new() { Fields = [new() { Label = "Adet", Value = "5" }] } });
        // 6 is the integer the gateway echoes for Surface Etiketleme.
        Assert.Equal(("conv-1", "Yanıt: Kaç etiket? | 6 | Adet=5"), (answer.ConversationId, answer.Answer));
        Assert.Equal(("POST", "/api/ai/chat", "Bearer tok-1"), (gateway.Requests[2].Method, gateway.Requests[2].Path, gateway.Requests[2].Auth));

        var page = await client.GetHistoryAsync(RalroRoAiSurface.Labeling, "a b");
        Assert.Equal(("7", "soru"), (page.HistoryRevision, page.Messages[0].Text));
        // Surface is sent as an integer, the page size defaults to 15, and the cursor "a b" is
        // URL-encoded to a%20b.
        Assert.Equal("/api/ai/history?surface=6&pageSize=15&cursor=a%20b", gateway.Requests[3].Path);

        await client.ClearHistoryAsync(RalroRoAiSurface.Labeling, page.HistoryRevision);
        Assert.Equal("/api/ai/history/clear", gateway.Requests[4].Path);
        // The revision from the fetched page is sent back with the clear request.
        Assert.Contains("\"HistoryRevision\":\"7\"", gateway.Requests[4].Body);

        await client.LogoutAsync();
        Assert.False(client.IsAuthenticated);
        // The second logout sends nothing: six requests in all (two logins, chat, history, clear,
        // one logout).
        await client.LogoutAsync();
        Assert.Equal(6, gateway.Requests.Count);
        Assert.Equal("/api/ai/auth/logout", gateway.Requests[5].Path);
    }

    [Fact]
    public async Task Client_drops_a_session_the_gateway_refuses()
    {
        using var gateway = new FakeAiGateway();
        using var client = Client(gateway.BaseUrl);
        // A token the gateway does not know, with a session that is still in date.
        client.AttachSession("eski-token", new RalroRoAiSessionInfo { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
        Assert.True(client.IsAuthenticated);
        var error = await Assert.ThrowsAsync<RalroRoAiClientException>(() => client.GetHistoryAsync(RalroRoAiSurface.Labeling, ""));
        Assert.Equal("AUTH_REQUIRED", error.ErrorCode);
        // A 401 from the gateway makes the client drop the attached session.
        Assert.False(client.IsAuthenticated);

        client.AttachSession("tok-1", new RalroRoAiSessionInfo { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) });
        // A session whose expiry has passed never counts as authenticated, even with the valid
        // token.
        Assert.False(client.IsAuthenticated);
    }

    [Theory]
    [InlineData("https://ai.example", "https://ai.example/")]
    [InlineData(" https://ai.example/gw ", "https://ai.example/gw/")]
    [InlineData("http://127.0.0.1:8787", "http://127.0.0.1:8787/")]
    [InlineData("http://localhost:5000/x/", "http://localhost:5000/x/")]
    [InlineData("http://ai.example", null)]
    [InlineData("ftp://127.0.0.1", null)]
    [InlineData("https://user:pw@ai.example", null)]
    [InlineData("https://ai.example/?k=1", null)]
    [InlineData("ai.example", null)]
    public void EndpointResolver_allows_https_or_loopback_http_only(string input, string? expected)
    {
        if (expected is null)
            Assert.Throws<InvalidOperationException>(() => RalroRoAiEndpointResolver.ResolveApiBaseUri(input));
        else
            Assert.Equal(expected, RalroRoAiEndpointResolver.ResolveApiBaseUri(input).AbsoluteUri);
    }

    [Fact]
    public void DesktopContext_needs_a_surface_and_a_live_profile_session_for_parkur()
    {
        // A context without a Surface is refused.
        Assert.Throws<InvalidOperationException>(() => new RalroRoAiDesktopContext { ApiBaseUrl = "https://ai.example" }.ValidateAndResolveEndpoint());
        // ParkurUi needs a profile session that is still live; one that expired a second ago is
        // refused.
        Assert.Throws<InvalidOperationException>(() => new RalroRoAiDesktopContext { Surface = RalroRoAiSurface.ParkurUi, ApiBaseUrl = "https://ai.example", ProfileSessionToken = "t", ProfileSessionExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) }.ValidateAndResolveEndpoint());
        Assert.Equal("https://ai.example/", new RalroRoAiDesktopContext { Surface = RalroRoAiSurface.Etiketleme, ApiBaseUrl = "https://ai.example" }.ValidateAndResolveEndpoint().AbsoluteUri);
    }

    [Fact]
    public void WinFormsWindow_logs_in_asks_shows_answer_and_sources_and_logs_out()
    {
        using var gateway = new FakeAiGateway();
        RunOnSta(() =>
        {
            using var owner = new Form { Text = "Ana pencere" };
            owner.Controls.Add(new TextBox { Name = "Adet", AccessibleName = "Adet", Text = "24" });
            owner.Show();
            // The gateway's loopback http URL passes the endpoint rule, so the window can reach
            // it.
            using var window = new RalroRoAiWinFormsForm(new RalroRoAiDesktopContext { Surface = RalroRoAiSurface.Etiketleme, ApiBaseUrl = gateway.BaseUrl, Workspace = "RALRORO_ETIKETLEME" });
            window.Show(owner);
            // Searches all descendants by Name, and Single requires exactly one match.
            T Find<T>(string name) where T : Control => (T)window.Controls.Find(name, true).Single();
            // The pump context is set before each click, so the async handler's continuations come
            // back to the loop that PumpUntil drives.
            void Click(string name) { SynchronizationContext.SetSynchronizationContext(Pump.Value); Find<Button>(name).PerformClick(); }
            var conversation = Find<RichTextBox>("RalroRoAiConversation");
            var send = Find<Button>("RalroRoAiSend");

            Find<TextBox>("RalroRoAiUserName").Text = "ayse";
            Find<TextBox>("RalroRoAiPassword").Text = "yanlis";
            Click("RalroRoAiLogin");
            PumpUntil(() => conversation.Text.Contains("HATA"));
            Assert.Contains("Parola hatalı. [AUTH_INVALID_CREDENTIALS]", conversation.Text);
            Assert.False(send.Enabled);
            // A failed login clears the password box.
            Assert.Equal("", Find<TextBox>("RalroRoAiPassword").Text);

            Find<TextBox>("RalroRoAiPassword").Text = "dogru";
            Click("RalroRoAiLogin");
            // The Send button turning on is the sign that login succeeded.
            PumpUntil(() => send.Enabled);
            Assert.Contains("Ayşe olarak giriş yapıldı", conversation.Text);

            Find<TextBox>("RalroRoAiQuestion").Text = "Kaç etiket kaldı?";
            Click("RalroRoAiSend");
            PumpUntil(() => conversation.Text.Contains("RALRORO AI"));
            Assert.Contains("Yanıt: Kaç etiket kaldı? | 6 | Adet=24", conversation.Text);
            // The sources list is the GroupBox beside the conversation box. Each entry's text is
            // the source title, a dash and the snippet.
            var sources = window.Controls.Find("RalroRoAiConversation", true)[0].Parent!.Controls.OfType<GroupBox>().Single().Controls[0].Controls.Cast<Control>().Select(c => c.Text);
            Assert.Equal(["Ana pencere — Adet=24"], sources);

            Click("RalroRoAiLogout");
            PumpUntil(() => conversation.Text.Contains("Merkezi oturum kapatıldı."));
            Assert.False(send.Enabled);

            // A logout the gateway never answers is shown as an error and leaves the window usable.
            Find<TextBox>("RalroRoAiPassword").Text = "dogru";
            Click("RalroRoAiLogin");
            PumpUntil(() => send.Enabled);
            // With the gateway closed, the next logout cannot be answered.
            gateway.Dispose();
            var shown = conversation.Text.Length;
            Click("RalroRoAiLogout");
            // The Login button turning back on shows the window is usable again after the failed
            // logout.
            PumpUntil(() => Find<Button>("RalroRoAiLogin").Enabled);
            Assert.Contains("HATA", conversation.Text.Substring(shown));
            window.Close();
        });
        // The last logout never reached the gateway, so only five paths were recorded.
        Assert.Equal(["/api/ai/auth/login", "/api/ai/auth/login", "/api/ai/chat", "/api/ai/auth/logout", "/api/ai/auth/login"], gateway.Requests.Select(r => r.Path));
    }
}
