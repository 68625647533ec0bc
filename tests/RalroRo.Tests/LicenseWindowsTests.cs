/*
 * Drives the licence and update windows through their private async handlers on an STA thread,
 * then reads their private fields to see what a user would be shown. Run installs a PumpContext as
 * the synchronization context and spins window messages plus the pump until the handler's task
 * ends, so continuations that come back to the captured context run on the same thread.
 * ActivationForm builds a LicenseActivationForm over this test's Root and fills its text boxes.
 * RefusingGateway starts a loopback JSON server whose answers only ever say pending. Tests that
 * send requests remove their request files from the shared requests folder in finally blocks.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.App;
using RalroRo.Printing.Zebra.Licensing;
using RalroRo.Printing.Zebra.Storage;

using static RalroRo.Tests.StaThread;
namespace RalroRo.Tests;

/// <summary>
/// 004 licence and update windows as the Yardım / Lisans menus open them, run on an STA thread
/// against a gateway on 127.0.0.1 that always refuses. No licence can pass (no key exists).
/// </summary>
[Collection("MainWindow")]
public sealed class LicenseWindowsTests : LicensingTempFolder
{
    /// <summary>
    /// The windows' handlers and controls are private instance members, so every lookup in this
    /// class goes through these flags.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>Runs a private async member of a window to its end on this thread; awaits inside the windows resume on ConfigureAwait(true).</summary>
    private static void Run(object window, string method, params object[] args)
    {
        var pump = new PumpContext();
        // Without this context, awaits inside the window resuming with ConfigureAwait(true) would
        // have nowhere to post their continuations on this thread, and the loop below could never
        // finish the task.
        SynchronizationContext.SetSynchronizationContext(pump);
        // The named member must exist and return a Task; a missing name or a void member ends in a
        // NullReferenceException here or on the first IsCompleted read.
        var task = (Task)window.GetType().GetMethod(method, Private)!.Invoke(window, args)!;
        var until = DateTime.UtcNow.AddSeconds(30);
        // Each pass pumps window messages, runs queued continuations and sleeps 5 ms; the loop
        // gives up after 30 seconds so a hung handler fails the test instead of blocking it.
        while (!task.IsCompleted && DateTime.UtcNow < until) { Application.DoEvents(); pump.Drain(); Thread.Sleep(5); }
        // A last drain runs continuations posted just as the task completed, before the caller
        // reads the window's fields.
        pump.Drain();
        Assert.True(task.IsCompleted, method + " 30 saniyede bitmedi.");
        // GetResult rethrows a faulted handler's own exception rather than an AggregateException.
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// A null field value casts to null for reference types, which lets callers read unset fields
    /// as Field&lt;string?&gt;.
    /// </summary>
    private static T Field<T>(object window, string name) => (T)window.GetType().GetField(name, Private)!.GetValue(window)!;

    private static string Status(LicenseActivationForm form) => Field<TextBox>(form, "_statusBox").Text;

    /// <summary>
    /// The default phone and e-mail are inputs the form accepts; tests override one of them to make
    /// it malformed.
    /// </summary>
    private LicenseActivationForm ActivationForm(string serverUrl, string phone = "+90 532 123 45 67", string email = "test.kullanici")
    {
        var fingerprints = new MachineFingerprintService();
        // One fingerprint service feeds both the verifier and the form, and storage and the
        // gateway client sit under Root, so licence files stay inside this test's temporary
        // folder.
        var form = new LicenseActivationForm(new LicenseStorageService(Root), new LicenseVerifier(fingerprints), new LicenseGatewayClient(Root), fingerprints, "test");
        void Set(string field, string text) => Field<TextBox>(form, field).Text = text;
        Set("_serverUrlBox", serverUrl);
        Set("_customerBox", "Test Müşteri");
        Set("_facilityBox", "Test Firma");
        Set("_phoneBox", phone);
        Set("_emailBox", email);
        return form;
    }

    /// <summary>The stand-in's answers: requests kept as pending, status pending (never a licence), health up.</summary>
    private static (string BaseUrl, List<string> Paths, System.Net.HttpListener Listener) RefusingGateway() => StartJsonServer(http => http.Url!.AbsolutePath switch
    {
        "/api/license/requests" => "{\"ok\":true,\"received\":true,\"requestId\":\"REQ-STANDIN-TEST-0001\",\"status\":\"pending\"}",
        "/api/license/status" => "{\"ok\":true,\"known\":true,\"found\":true,\"active\":false,\"revoked\":false,\"status\":\"pending\",\"requestId\":\"REQ-STANDIN-TEST-0001\",\"message\":\"Onay bekliyor.\"}",
        "/api/license/health" => "{\"ok\":true,\"service\":\"test-gateway\",\"version\":\"1\"}",
        _ => "{\"ok\":false}"
    });

    /// <summary>The request files a test sent to its own gateway address sit in the machine-wide requests folder; they go.</summary>
    private static void DeleteRequestFilesOf(string baseUrl)
    {
        // The store is built over the system temp path rather than Root, so this is the
        // machine-wide requests folder; only files whose text contains this test's base URL are
        // deleted, and other files there stay.
        var root = new LicenseActivationRequestStore(Path.GetTempPath()).StandardRequestsRoot;
        if (!Directory.Exists(root)) return;
        // The "*.json*" pattern also matches names with text after ".json", searched in every
        // subfolder.
        foreach (var file in Directory.GetFiles(root, "*.json*", SearchOption.AllDirectories))
            if (File.ReadAllText(file).Contains(baseUrl)) File.Delete(file);
    }

    // Job: Lisans Bilgisi / Lisans Durumu with no licence (central and old-format), report written and shown last.
    [Fact]
    public async Task Licence_status_shows_no_licence_and_the_last_validation_report_is_its_own()
    {
        var fingerprints = new MachineFingerprintService();
        var storage = new LicenseStorageService(Root);
        var verifier = new LicenseVerifier(fingerprints);
        // All four services sit over the empty Root, so no licence exists for any of them to find.
        var reports = new LicenseValidationReportStore(Root);

        var centralText = await ZebraMerkeziLisansBridge.BuildDisplayTextAsync(storage, verifier, fingerprints);
        var central = await ZebraMerkeziLisansBridge.EvaluateLocalAsync(storage, verifier, fingerprints);
        var license = await storage.LoadAsync();
        var result = verifier.Verify(license);
        // The report carries the source name "MenuMerkeziLicenseStatus", so the checks below can
        // tell that LoadLatestAsync returned this report and not an older one.
        await reports.SaveAsync(verifier.BuildReport(license, result, "MenuMerkeziLicenseStatus"));

        Assert.False(central.CanRun);
        Assert.Contains("Durum: " + central.Status, centralText);
        Assert.Contains("Makine: " + fingerprints.GetFingerprint(), centralText);
        // With no licence file under Root the verifier must name MissingLicense, not a signature
        // or machine fault.
        Assert.Equal(LicenseFailureReason.MissingLicense, result.FailureReason);
        var shown = (await reports.LoadLatestAsync())!.ToDisplayText();
        Assert.Contains("MenuMerkeziLicenseStatus", shown);
        Assert.Contains("MissingLicense", shown);
    }

    // Job: Lisansı Yenile / Başvuru Aç, manual request: malformed GSM and e-mail refused, a valid one written under requests.
    [Fact]
    public void Manual_request_refuses_malformed_gsm_and_email_and_writes_a_valid_one_under_requests()
    {
        // The same URL is the marker DeleteRequestFilesOf looks for in the request files this test
        // writes.
        const string serverUrl = "http://127.0.0.1:1/manual-request-test";
        RunOnSta(() =>
        {
            // "+90 532 12" is too short to be a GSM number; the form must say so and record no
            // request path.
            using var badPhone = ActivationForm(serverUrl, phone: "+90 532 12");
            Run(badPhone, "SaveManualRequestAsync");
            Assert.Contains("GSM", Status(badPhone));
            Assert.Null(Field<string?>(badPhone, "_lastManualRequestPath"));

            // An e-mail with a space must be refused the same way, with no path recorded.
            using var badEmail = ActivationForm(serverUrl, email: "test kullanici");
            Run(badEmail, "SaveManualRequestAsync");
            Assert.Contains("E-posta", Status(badEmail));
            Assert.Null(Field<string?>(badEmail, "_lastManualRequestPath"));

            using var form = ActivationForm(serverUrl);
            try
            {
                Run(form, "SaveManualRequestAsync");
                var path = Field<string>(form, "_lastManualRequestPath");
                Assert.StartsWith(new LicenseActivationRequestStore(Root).PendingFolder, path);
                var json = File.ReadAllText(path);
                // The bare local part "test.kullanici" given to the form comes back in the file
                // completed to a full address.
                Assert.Contains("\"contactEmail\": \"test.kullanici@hotmail.com\"", json);
                Assert.Contains("\"requestType\": \"Manual\"", json);
                Assert.Contains(path, Status(form));
                // Writing a manual request never accepts a licence.
                Assert.False(form.LicenseAccepted);
            }
            finally { DeleteRequestFilesOf(serverUrl); }
        });
    }

    // Job: online request sent and pending, a second send refused; Lisansı Kontrol Et / Lisansı Çek show pending and install nothing.
    [Fact]
    public void Online_request_is_pending_a_second_send_is_refused_and_check_and_pull_install_nothing()
    {
        var (baseUrl, paths, listener) = RefusingGateway();
        using var server = listener;
        RunOnSta(() =>
        {
            try
            {
                using var form = ActivationForm(baseUrl);
                // The first send is expected to reach the gateway and show its pending answer with
                // the request id.
                Run(form, "RunOnlineSubmitActionAsync");
                Assert.Contains("Onay bekliyor", Status(form));
                Assert.Contains("Talep ID: REQ-STANDIN-TEST-0001", Status(form));

                // The status check and the approved-licence pull both see only pending, so nothing
                // may be installed.
                Run(form, "CheckOnlineLicenseStatusAsync");
                Assert.Contains("Durum: pending", Status(form));
                Run(form, "CheckApprovedLicenseAsync");
                Assert.Contains("Onay bekliyor. Durum: pending", Status(form));
                Assert.False(form.LicenseAccepted);

                // A fresh form is used so the refusal cannot come from state kept inside the first
                // form; the first request's files are still on disk here.
                using var again = ActivationForm(baseUrl);
                Run(again, "RunOnlineSubmitActionAsync");
                Assert.Contains("Tekrar gönderilmedi", Status(again));
            }
            finally { DeleteRequestFilesOf(baseUrl); }
        });

        // Exactly one call reached the requests endpoint, so the refused second send never hit the
        // server.
        Assert.Single(paths, "/api/license/requests");
        Assert.Null(new LicenseStorageService(Root).LoadAsync().GetAwaiter().GetResult());
        // The store reports no licence and no licence file appeared under Root.
        Assert.False(File.Exists(Path.Combine(Root, "license.lic")));
    }

    // Job: the licence window's online badge is green while the gateway answers and red once it stops.
    [Fact]
    public void Online_badge_is_green_with_the_gateway_up_and_red_with_it_down()
    {
        // The listener is not in a using block because the test closes it halfway to take the
        // gateway down.
        var (baseUrl, _, listener) = RefusingGateway();
        RunOnSta(() =>
        {
            using var form = ActivationForm(baseUrl);
            var badge = Field<Button>(form, "_onlineModeButton");
            Run(form, "RefreshInternetStatusAsync", false);
            // LicenseMode is a private nested enum, so the Online value is parsed by name and
            // passed to the private SetMode.
            form.GetType().GetMethod("SetMode", Private)!.Invoke(form, new object[] { Enum.Parse(form.GetType().GetNestedType("LicenseMode", BindingFlags.NonPublic)!, "Online") });
            Assert.Equal("✓ ONLINE HAZIR", badge.Text);
            // Colours are compared as ARGB integers because Color equality also compares the
            // colour's name.
            Assert.Equal(Color.FromArgb(22, 163, 74).ToArgb(), badge.BackColor.ToArgb());

            // Once the listener is closed the health check can no longer get an answer, and the
            // next refresh must turn the badge red.
            listener.Close();
            Run(form, "RefreshInternetStatusAsync", false);
            Assert.Equal("✓ ONLINE YOK", badge.Text);
            Assert.Equal(Color.FromArgb(185, 28, 28).ToArgb(), badge.BackColor.ToArgb());
        });
    }

    // Job: Yardım → Güncelleme, Kontrol Et stops at the licence check with its message.
    [Fact]
    public void Update_check_stops_at_the_licence_check_with_its_message()
    {
        RunOnSta(() =>
        {
            // The update form uses the default application data paths, where no licence exists, so
            // the check stops before any download.
            using var form = new ZebraProductUpdateForm(ApplicationDataPaths.CreateDefault());
            Run(form, "CheckAsync");
            Assert.Equal("Lisans bulunamadı.", Field<Label>(form, "_status").Text);
            // Download and install stay disabled and no update request is built after the licence
            // refusal.
            Assert.False(Field<Button>(form, "_download").Enabled);
            Assert.False(Field<Button>(form, "_install").Enabled);
            Assert.Null(Field<object?>(form, "_request"));
        });
    }

    // Job: Lisans → Makine Parmak İzini Kopyala puts this machine's fingerprint on the clipboard.
    [Fact]
    public void Licence_menu_copies_the_machine_fingerprint()
    {
        RunOnSta(() =>
        {
            using var form = new MainForm(UserSession.Administrator("Admin"));
            var menu = form.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().Single(x => x.Text == "Lisans");
            // The clipboard is seeded with other text so the assertion proves the menu click wrote
            // the fingerprint.
            Clipboard.SetText("önceki");
            menu.DropDownItems.Cast<ToolStripItem>().Single(x => x.Text == "Makine Parmak İzini Kopyala").PerformClick();
            Assert.Equal(new MachineFingerprintService().GetFingerprint(), Clipboard.GetText());
        });
    }
}
