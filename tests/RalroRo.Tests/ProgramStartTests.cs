/*
 * Tests the start path and the password change against throwaway account data in a unique temp
 * folder, which Dispose deletes. The first test creates the initial administrator through
 * UserAccountStore and then drives a LoginForm built on a second store over the same root, so the
 * login can only succeed by reading what the first store wrote. The second test turns
 * ChangePasswordDialog's answers into ChangePasswordAsync calls. The third calls Program's private
 * RunLicensedSession through reflection and closes the activation window from a timer. Awaits
 * inside LoginForm resume only when PumpUntil drains the pump context that Submit installs before
 * each click.
 */
using System.Reflection;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.App;
using RalroRo.Printing.Zebra.Licensing;
using RalroRo.Printing.Zebra.Startup;
using RalroRo.Printing.Zebra.Storage;

using static RalroRo.Tests.StaThread;
namespace RalroRo.Tests;

/// <summary>
/// The start path Main takes on an empty data root (first administrator, then LoginForm on a fresh
/// UserAccountStore of the same profiles root, then the licence check and activation window) and
/// Profil → Şifre Değiştir as MainForm joins ChangePasswordDialog with the store. WinForms parts run
/// on an STA thread (xvfb-run).
/// </summary>
public sealed class ProgramStartTests : IDisposable
{
    /// <summary>
    /// The profiles folder sits one level under a per-test GUID folder; Dispose deletes that
    /// parent, so the whole tree goes.
    /// </summary>
    private readonly string _profilesRoot = Path.Combine(Path.GetTempPath(), "ralroro-start-" + Guid.NewGuid().ToString("N"), "profiles");

    public void Dispose()
    {
        var root = Path.GetDirectoryName(_profilesRoot)!;
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task Start_creates_the_first_admin_then_login_refuses_empty_and_wrong_passwords_and_accepts_the_right_one()
    {
        var store = new UserAccountStore(_profilesRoot);
        // A new root has no account yet, which is the state Main treats as "create the first
        // administrator".
        Assert.False(await store.HasConfiguredAccountAsync());
        // No default password: signing in before the first admin exists is refused outright.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.AuthenticateAsync("Admin", "Admin"));
        // "kısa 12" is refused with ArgumentException, so the first admin password is checked
        // before anything is written; the longer one on the next line is accepted.
        await Assert.ThrowsAsync<ArgumentException>(() => store.CreateInitialAdminAsync("kısa 12"));
        await store.CreateInitialAdminAsync("Ilk-Yonetici-1");
        Assert.True(await store.HasConfiguredAccountAsync());

        RunOnSta(() =>
        {
            // A fresh store over the same folder, so the successful login further down proves the
            // admin was persisted to disk, not only held in memory.
            using var login = new LoginForm(new UserAccountStore(_profilesRoot));
            login.Show();
            var password = Find<TextBox>(login, "RalroRoLabelingLoginPassword");
            // The user name box starts filled with "Admin", so only the password box is changed in
            // the steps below.
            Assert.Equal("Admin", Find<TextBox>(login, "RalroRoLabelingLoginUserName").Text);

            // The empty-password refusal is checked at once, without PumpUntil, so the form
            // rejects it before any await; the wrong password below is only refused after the
            // store's async call, so it needs pumping.
            Submit(login);
            Assert.True(HasMessage(login, "Kullanıcı adı ve şifre zorunlu."));

            password.Text = "yanlis-sifre";
            Submit(login);
            PumpUntil(() => HasMessage(login, "Kullanıcı adı veya şifre hatalı."));
            // A refused password leaves Session null, so Main's caller would not get a session.
            Assert.Null(login.Session);

            password.Text = "Ilk-Yonetici-1";
            Submit(login);
            // Success sets Session, and the next lines show it carries the Administrator role and
            // closes the form with DialogResult.OK.
            PumpUntil(() => login.Session is not null);
            Assert.Equal("Admin", login.Session!.UserName);
            Assert.Equal(ApplicationRole.Administrator, login.Session.Role);
            Assert.Equal(DialogResult.OK, login.DialogResult);
        });
    }

    [Fact]
    public async Task Change_password_checks_the_dialog_then_refuses_a_wrong_current_password_and_switches_to_the_new_one()
    {
        var store = new UserAccountStore(_profilesRoot);
        await store.CreateInitialAdminAsync("Ilk-Yonetici-1");

        (string Current, string New) Ask(string current, string next, string confirm)
        {
            (string, string) answer = default;
            // Each Ask opens its own dialog on a new STA thread, fills the three text boxes in
            // control order (current, new, repeat) and presses "Kaydet".
            RunOnSta(() =>
            {
                using var dialog = new ChangePasswordDialog("Admin");
                dialog.Show();
                var boxes = AllControls(dialog).OfType<TextBox>().ToList();
                boxes[0].Text = current;
                boxes[1].Text = next;
                boxes[2].Text = confirm;
                AllControls(dialog).OfType<Button>().Single(x => x.Text == "Kaydet").PerformClick();
                // Any result other than OK becomes an empty pair, which the mismatched-repeat case
                // below relies on.
                answer = dialog.DialogResult == DialogResult.OK ? (dialog.CurrentPassword, dialog.NewPassword) : (string.Empty, string.Empty);
            });
            return answer;
        }

        // The dialog keeps a mismatched repeat to itself; nothing reaches the store.
        Assert.Equal((string.Empty, string.Empty), Ask("Ilk-Yonetici-1", "Yeni-Sifre-2", "Yeni-Sifre-3"));

        var wrong = Ask("yanlis-sifre", "Yeni-Sifre-2", "Yeni-Sifre-2");
        // The dialog accepted a wrong current password as input; the store is what refuses it,
        // with "Mevcut şifre hatalı." ("current password is wrong").
        var refused = await store.ChangePasswordAsync("Admin", wrong.Current, wrong.New);
        Assert.False(refused.Success);
        Assert.Equal("Mevcut şifre hatalı.", refused.Message);

        var right = Ask("Ilk-Yonetici-1", "Yeni-Sifre-2", "Yeni-Sifre-2");
        Assert.True((await store.ChangePasswordAsync("Admin", right.Current, right.New)).Success);
        // After the change the old password fails and the new one signs in.
        Assert.False((await store.AuthenticateAsync("Admin", "Ilk-Yonetici-1")).Success);
        Assert.True((await store.AuthenticateAsync("Admin", "Yeni-Sifre-2")).Success);
    }

    [Fact]
    public async Task After_login_without_a_licence_the_start_shows_the_activation_window_and_its_kapat_ends_the_program()
    {
        // ApplicationDataPaths has a non-public constructor taking a root path; it is called here
        // so the run writes under the test's temp folder.
        var ctor = typeof(ApplicationDataPaths).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null)!;
        var paths = (ApplicationDataPaths)ctor.Invoke(new object[] { Path.GetDirectoryName(_profilesRoot)! });
        paths.EnsureCreated();
        var journal = new StartupBootJournal(paths.RuntimeRoot);
        // The current value is saved so the finally block can put it back for the other tests.
        var gateway = Environment.GetEnvironmentVariable(LicenseProductProfile.LicenseServerUrlEnv);
        // The activation window's health probe goes to a closed port of this machine.
        Environment.SetEnvironmentVariable(LicenseProductProfile.LicenseServerUrlEnv, "http://127.0.0.1:9");
        string? status = null;
        try
        {
            RunOnSta(() =>
            {
                // RunLicensedSession runs its own message loop and does not return while a window
                // is open, so a timer on the same thread inspects the open forms every 50 ms.
                using var answer = new System.Windows.Forms.Timer { Interval = 50 };
                answer.Tick += (_, _) =>
                {
                    // A main window would mean the check was passed; it is closed so the test ends.
                    foreach (var main in Application.OpenForms.OfType<MainForm>().ToList()) main.Close();
                    // Ticks that come before the activation window is visible return early, so the
                    // timer keeps polling until the window appears.
                    if (Application.OpenForms.OfType<LicenseActivationForm>().FirstOrDefault(x => x.Visible) is not { } window) return;
                    status = Find<TextBox>(window, "RalroRoLabelingLicenseStatus").Text;
                    AllControls(window).OfType<Button>().Single(x => x.Text == "Kapat").PerformClick();
                };
                answer.Start();
                // Program and RunLicensedSession are not public, so the type is looked up by name
                // in MainForm's assembly and invoked with the paths, the journal and an
                // administrator session.
                typeof(MainForm).Assembly.GetType("RalroRo.Printing.Zebra.App.Program")!.GetMethod("RunLicensedSession", BindingFlags.Static | BindingFlags.NonPublic)!
                    .Invoke(null, new object[] { paths, journal, UserSession.Administrator("Admin") });
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable(LicenseProductProfile.LicenseServerUrlEnv, gateway);
        }

        // status stays null if the window never appeared, and then this assertion fails.
        Assert.Contains("Merkezi lisans bulunamadı", status);
        // The reversed entries must read in this exact order: check started, activation required,
        // activation cancelled by "Kapat", program closed.
        Assert.Equal(
            new[] { StartupBootStage.LicenseCheckStarted, StartupBootStage.LicenseActivationRequired, StartupBootStage.LicenseActivationCancelled, StartupBootStage.ProgramClosed },
            (await journal.LoadAsync()).Entries.Select(x => x.Stage).Reverse().ToArray()); // newest first
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts to the first thread that used it, so the
    /// test thread drains its own queue to bring LoginForm's awaits back.
    /// </summary>
    private static void Submit(Form login)
    {
        // The pump is installed just before the click, so the continuations of the form's async
        // click handler are queued to this thread's PumpContext and run when PumpUntil drains it.
        SynchronizationContext.SetSynchronizationContext(Pump.Value);
        Find<Button>(login, "RalroRoLabelingLoginSubmit").PerformClick();
    }

    /// <summary>
    /// Matches labels anywhere in the form tree, so the message label may sit inside a panel.
    /// </summary>
    private static bool HasMessage(Form form, string text) => AllControls(form).OfType<Label>().Any(x => x.Text == text);

    /// <summary>
    /// Single throws when no control, or more than one control, has the name; the test then fails
    /// on the lookup itself.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control => AllControls(root).OfType<T>().Single(x => x.Name == name);

    /// <summary>
    /// Walks the tree depth-first, each control followed by all of its descendants.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control root)
        => root.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));
}
