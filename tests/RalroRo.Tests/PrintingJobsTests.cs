/*
 * Tests that the main window's printing jobs work end to end by driving MainForm's private members
 * through reflection on an STA thread, with no window shown. The nested Window class installs a
 * pump context and a dialog-answering timer, so each awaited call runs to completion on that
 * thread. Each test writes its data file into a private temp folder and loads it into a job. It
 * then checks the results through the stores in the machine-wide data root, and PrinterListener
 * collects whatever reaches a TCP port. Files the tests overwrite are saved in the constructor and
 * restored in Dispose, and every job id that Load returns is deleted afterwards.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.App;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Import;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Startup;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Tests;

/// <summary>
/// Printing jobs of the main window as MainForm joins 004/005: a data file loaded into a job, the
/// licence refusal before a send, the send path behind the licence guard (route, ZPL, raw TCP to a
/// listener of the test on 127.0.0.1, state, audit, snapshot), the status commands, the koli order
/// and the reports, recovery, connection tests and the design surface. The window is built on an STA
/// thread without being shown; its dialogs are answered by a timer. It works in the machine-wide data
/// root (as the program does), so the files a test touches there are restored afterwards.
/// </summary>
[Collection("MainWindow")]
public sealed class PrintingJobsTests : IDisposable
{
    /// <summary>
    /// The two product codes differ in one character only, so the send test can tell which job
    /// carried which product label.
    /// </summary>
    private const string Product1 = "01046602569019622152pc>HABCDEF1\u001D93lMeR";
    private const string Product2 = "01046602569019622152pc>HABCDEF2\u001D93lMeR";
    /// <summary>
    /// BadBoxCode differs from BoxCode only in its last digit. A box row that carries it is dropped
    /// by the load, which leaves the bad file with the product row alone ("P").
    /// </summary>
    private const string BoxCode = "00346602569098154770";
    private const string BadBoxCode = "00346602569098154771";

    /// <summary>
    /// This is the same default root the program uses, shared by every test in the collection,
    /// which is why touched files are saved and restored.
    /// </summary>
    private static readonly ApplicationDataPaths Paths = ApplicationDataPaths.CreateDefault();
    /// <summary>
    /// A fresh folder per test instance holds the written CSV files and the recovery test's
    /// journal, and Dispose removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "print-jobs-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Maps each file path to its bytes before the test, or null when the file did not exist, so
    /// Dispose knows whether to rewrite it or delete it.
    /// </summary>
    private readonly Dictionary<string, byte[]?> _saved = new();
    /// <summary>
    /// Collects every job id returned by Load; the same id can appear twice when a file is reloaded
    /// into the same job.
    /// </summary>
    private readonly List<string> _jobIds = new();

    public PrintingJobsTests()
    {
        // The root folders are created first, so the reads below and the stores used in the tests
        // find them.
        Paths.EnsureCreated();
        // An active job left in the root would make the window ask for recovery; it is put aside.
        foreach (var file in new[] { Paths.HardwareDevicesFile, Paths.KoliPrintOrderSettingsFile, ActiveJobFile, ActiveJobFile + ".bak", Path.Combine(Paths.HistoryRoot, "recent-files.json") })
        {
            // Contents are read before anything is deleted, so the active job can be put back
            // after the test.
            _saved[file] = File.Exists(file) ? File.ReadAllBytes(file) : null;
            // Only the active-job file and its .bak copy (both match the prefix) are removed. The
            // hardware, koli-order and recent-file entries stay in place until a test overwrites
            // them.
            if (file.StartsWith(ActiveJobFile, StringComparison.Ordinal)) File.Delete(file);
        }
    }

    /// <summary>
    /// This is the snapshot that ActivePrintJobStore reads back in the tests, so deleting it keeps
    /// a new window from offering recovery.
    /// </summary>
    private static string ActiveJobFile => Path.Combine(Paths.RuntimeRoot, "active-job.json");

    /// <summary>
    /// xUnit calls this after each test, whether it passed or failed.
    /// </summary>
    public void Dispose()
    {
        foreach (var pair in _saved)
        {
            // Null marks a file that did not exist before the test, so whatever the test created
            // there is removed.
            if (pair.Value is null) File.Delete(pair.Key);
            else File.WriteAllBytes(pair.Key, pair.Value);
        }

        // A duplicate id is harmless because File.Delete does not throw for a missing file. The
        // Exists check below is needed because Directory.Delete would throw.
        foreach (var job in _jobIds)
        {
            foreach (var file in new[] { Path.Combine(Paths.PrintStateRoot, job + ".json"), Path.Combine(Paths.AuditRoot, job + ".json") })
            {
                File.Delete(file);
                File.Delete(file + ".bak");
            }

            if (Directory.Exists(Path.Combine(Paths.JobsRoot, job))) Directory.Delete(Path.Combine(Paths.JobsRoot, job), true);
        }

        // An IOException here is ignored, so a leftover file still in use does not fail a test
        // whose assertions already passed.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void File_load_fills_the_grid_in_print_order_counts_the_rest_drops_a_bad_row_and_asks_before_reusing_states()
    {
        // GoodCsv holds products 1 and 2 and box row 3, all in BoxCode. The bad file holds product
        // 1 and a box row with BadBoxCode.
        var good = GoodCsv();
        var bad = WriteCsv("bad.csv", ProductRow("1", Product1, BoxCode), BoxRow("2", BadBoxCode));
        OnSta(window =>
        {
            var job = Load(window, good);
            // The default plan puts the box first, so CSV rows 1, 2, 3 become B, P, P.
            Assert.Equal("BPP", Kinds(window));
            // Sira numbers the print order, not the CSV No: Sira 1 is the box from CSV row 3.
            Assert.Equal(new[] { 1, 2, 3 }, window.Get<System.ComponentModel.BindingList<ProductionSequenceGridRow>>("_sequenceRows").Select(x => x.Sira));
            Assert.StartsWith("Yazdırılmamış: 3 | Ürün: 2 | Koli: 1", window.Get<Label>("_remainingUnprintedLabel").Text);
            // The snapshot counts three Ready labels and records the file name without its folder.
            var snapshot = Task.Run(() => new ActivePrintJobStore(Paths.RuntimeRoot, Paths.JobsRoot).LoadActiveAsync()).GetAwaiter().GetResult()!;
            Assert.Equal((job, "codes.csv", 3), (snapshot.JobId, snapshot.SourceFileName, snapshot.ReadyCount));
            Assert.Equal(good, new RecentFileStore(Paths.HistoryRoot).GetExistingFiles().First());

            // A saved non-Ready state makes the same file ask: Yes keeps it, No resets the job.
            window.Call("UpdateStateAsync", window.Job.SequencePlan.Items[1], StateOf(window, 1), PrintLabelStatus.Suspect, PrintAuditAction.MarkSuspect, "test", null, null, null);
            // The next load of the same file finds the saved Suspect state and asks; Yes keeps it.
            window.Answer = _ => DialogResult.Yes;
            Load(window, good);
            // Items[1] is print order 2, the label marked Suspect above.
            Assert.Equal(PrintLabelStatus.Suspect, States(job).Values.Single(x => x.PrintOrder == 2).Status);

            // Cancel keeps the job the grid shows: its plan, id and states.
            var badJob = Load(window, bad);
            // Only the product row of the bad file survives, so the plan is a single P.
            Assert.Equal("P", Kinds(window));
            window.Answer = _ => DialogResult.Cancel;
            // Cancel abandons the load, so _currentJobId stays on the bad file's job and Load
            // returns that id again.
            Assert.Equal(badJob, Load(window, good));
            Assert.Equal("P", Kinds(window));
            // The in-memory states still belong to the bad job, so the good job's Suspect record
            // was not read in.
            Assert.DoesNotContain(window.Get<Dictionary<string, PrintStateRecord>>("_printStates").Values, x => x.Status == PrintLabelStatus.Suspect);

            window.Answer = _ => DialogResult.No;
            Load(window, good);
            // No resets every label of the good job, including order 2, back to Ready.
            Assert.All(States(job).Values, x => Assert.Equal(PrintLabelStatus.Ready, x.Status));
            // The Yes, Cancel and No reloads each showed the existing-state question, giving three
            // dialogs.
            Assert.Equal(3, window.Dialogs.Count(x => x.Contains("Mevcut Yazdırma Durumu Bulundu")));
        });
    }

    [Fact]
    public void Print_commands_are_refused_by_the_licence_check_and_leave_state_audit_and_printer_untouched()
    {
        var csv = GoodCsv();
        using var printer = new PrinterListener();
        // The printer is saved before the window is built, pointing Printer1 at this test's
        // listener.
        SavePrinterAsync(printer.Port).GetAwaiter().GetResult();
        OnSta(window =>
        {
            var job = Load(window, csv);
            window.Call("PrintCurrentBoxGroupAsync");
            window.Call("PrintSequenceAsync");
            window.Call("PrintItemsSequentiallyAsync", window.Job.SequencePlan.Items.ToList(), false, "");

            // Each of the three print commands ends in the licence-failure message that says
            // printing was not started.
            Assert.Equal(3, window.Dialogs.Count(x => x.Contains("Lisans doğrulaması başarısız; yazdırma başlatılmadı.")));
            // One of the commands first asks for the print scope, which the timer answers before
            // the refusal.
            Assert.Contains(window.Dialogs, x => x.StartsWith("Yazdırma Kapsamı"));
            Assert.All(States(job).Values, x => Assert.Equal(PrintLabelStatus.Ready, x.Status));
            Assert.Empty(Audit(job));
            Assert.StartsWith("Yazdırılmamış: 3 ", window.Get<Label>("_remainingUnprintedLabel").Text);
            // Being refused before any send, the print records no Error connection state on
            // Printer1.
            Assert.NotEqual(PrinterDeviceConnectionState.Error, Task.Run(() => new HardwareDeviceStore(Paths).LoadAsync()).GetAwaiter().GetResult().FindDevice(PrinterDeviceSlot.Printer1)!.LastConnectionState);
        });
        // This gives the listener's background loop time to record any connection that might have
        // arrived before the check.
        Thread.Sleep(200);
        Assert.Empty(printer.Jobs);
    }

    [Fact]
    public void Print_behind_the_licence_guard_sends_one_label_per_item_and_locks_state_audit_and_snapshot()
    {
        var csv = GoodCsv();
        using var printer = new PrinterListener();
        SavePrinterAsync(printer.Port).GetAwaiter().GetResult();
        OnSta(window =>
        {
            var job = Load(window, csv);
            // SendBehindGuard does the per-label send steps itself, since a normal print command
            // is refused by the licence check.
            SendBehindGuard(window);

            Assert.All(States(job).Values, x => Assert.Equal(PrintLabelStatus.SentLocked, x.Status));
            Assert.All(Audit(job), x => Assert.Equal(PrintAuditAction.SentLocked, x.Action));
            // Every audit line records the listener's address and port and a non-empty ZPL hash
            // (false for IsNullOrEmpty).
            Assert.All(Audit(job), x => Assert.Equal(("127.0.0.1", printer.Port, false), (x.PrinterIp, x.PrinterPort, string.IsNullOrEmpty(x.ZplHash))));
            var snapshot = Task.Run(() => new ActivePrintJobStore(Paths.RuntimeRoot, Paths.JobsRoot).LoadActiveAsync()).GetAwaiter().GetResult()!;
            // All three labels are locked, none is Ready, and the last confirmed print order is 3.
            Assert.Equal((3, 0, 3), (snapshot.SentLockedCount, snapshot.ReadyCount, snapshot.LastConfirmedPrintOrder));
            Assert.StartsWith("Yazdırılmamış: 0 ", window.Get<Label>("_remainingUnprintedLabel").Text);

            // A normal print of locked labels skips them before the licence check: nothing goes out.
            window.Call("PrintItemsSequentiallyAsync", window.Job.SequencePlan.Items.ToList(), false, "");
            // The skip is reported in the log and no licence dialog appears, because nothing was
            // left to send.
            Assert.Contains("Atlanan/Kilitli: 3", window.LogText);
            Assert.Empty(window.Dialogs);
        });
        Thread.Sleep(200);
        // The listener's task adds jobs under the same lock.
        lock (printer.Jobs)
        {
            Assert.Equal(3, printer.Jobs.Count);
            // Each connection carries one whole label, from ^XA to ^XZ.
            Assert.All(printer.Jobs, x => Assert.Matches(@"^\s*\^XA[\s\S]*\^XZ\s*$", x));
            // Print order is box first, so job 0 carries BoxCode and jobs 1 and 2 carry products 1
            // and 2.
            Assert.Contains(BoxCode, printer.Jobs[0]);
            Assert.Contains("HABCDEF1", printer.Jobs[1]);
            Assert.Contains("HABCDEF2", printer.Jobs[2]);
        }
    }

    [Fact]
    public void Status_commands_mark_allow_reprint_and_reset_labels_with_their_audit_lines()
    {
        var csv = GoodCsv();
        using var printer = new PrinterListener();
        SavePrinterAsync(printer.Port).GetAwaiter().GetResult();
        OnSta(window =>
        {
            var job = Load(window, csv);
            SendBehindGuard(window);
            var grid = window.Get<DataGridView>("_sequenceGrid");
            // This selects a single grid row by its print order, found through the row's bound
            // item.
            void Select(int order)
            {
                grid.ClearSelection();
                grid.Rows.Cast<DataGridViewRow>().Single(x => ((ProductionSequenceGridRow)x.DataBoundItem).Sira == order).Selected = true;
            }
            PrintLabelStatus Status(int order) => States(job).Values.Single(x => x.PrintOrder == order).Status;

            window.Call("MarkLastNSuspectAsync");
            // With its dialog answered by the timer, the command turns all three locked labels
            // Suspect.
            Assert.All(States(job).Values, x => Assert.Equal(PrintLabelStatus.Suspect, x.Status));
            Select(2);
            // Marking a label with PrintFailed stores it as FaultyPrint, as checked below.
            window.Call("MarkSelectedAsync", PrintLabelStatus.PrintFailed, PrintAuditAction.Failed);
            Select(3);
            window.Call("AllowSelectedReprintAsync");
            Assert.Equal((PrintLabelStatus.FaultyPrint, PrintLabelStatus.ReprintAllowed), (Status(2), Status(3)));
            window.Call("ReprintSelectedAsync");
            // The reprint is refused by the licence check, so label 3 stays ReprintAllowed.
            Assert.Equal(PrintLabelStatus.ReprintAllowed, Status(3));
            Assert.Contains(window.Dialogs, x => x.Contains("Lisans doğrulaması başarısız"));
            Select(2);
            window.Call("ResetSelectedRowsToReadyAsync");
            Assert.Equal(PrintLabelStatus.Ready, Status(2));
            window.Call("ResetAllPrintedRowsToReadyAsync");
            window.Call("ResetWholeJobToReadyAsync");
            // Resetting the whole job also clears the reprint count and the ZPL hash of every
            // label.
            Assert.All(States(job).Values, x => Assert.Equal((PrintLabelStatus.Ready, 0, ""), (x.Status, x.ReprintCount, x.ZplHash)));

            var actions = Audit(job).Select(x => (int)x.Action).ToArray();
            // Audit actions are compared as their integer values in the order they were written,
            // starting with the three lines from SendBehindGuard.
            Assert.Equal(new[] { 2, 2, 2, 3, 3, 3, 7, 5, 11, 12, 12, 12, 12, 12 }, actions);
            // The timer fills empty multiline boxes with "test sebebi", so that text is the reason
            // recorded for the Failed and AllowReprint lines.
            Assert.Equal(new[] { "test sebebi" }, Audit(job).Where(x => x.Action is PrintAuditAction.Failed or PrintAuditAction.AllowReprint).Select(x => x.Reason).Distinct());
        });
        Thread.Sleep(200);
        // The refused reprint sent nothing; only the three earlier jobs reached the printer.
        lock (printer.Jobs) Assert.Equal(3, printer.Jobs.Count);
    }

    [Fact]
    public void Koli_order_and_copies_are_saved_and_replan_the_job_until_a_label_leaves_ready()
    {
        var csv = GoodCsv();
        OnSta(window =>
        {
            var job = Load(window, csv);
            // Moving the box after the products replans the loaded job from BPP to PPB.
            window.Call("SetKoliPrintOrderModeFromUserAsync", KoliPrintOrderMode.BoxAfterProducts);
            Assert.Equal("PPB", Kinds(window));
            // The flag is raised around the value change. The handler is then called through Call,
            // so its task is pumped to completion here.
            window.Set("_updatingKoliSettingsUi", true);
            window.Get<NumericUpDown>("_koliKopyaNumber").Value = 2;
            window.Set("_updatingKoliSettingsUi", false);
            window.Call("OnKoliSizingChangedAsync", "Kopya");
            // Two box copies turn PPB into PPBB.
            Assert.Equal("PPBB", Kinds(window));
            var saved = Task.Run(() => new KoliPrintOrderSettingsStore(Paths).LoadAsync()).GetAwaiter().GetResult();
            Assert.Equal((KoliPrintOrderMode.BoxAfterProducts, 2), (saved.KoliPrintOrderMode, saved.KoliKopyaAdedi));
            var snapshot = Task.Run(() => new ActivePrintJobStore(Paths.RuntimeRoot, Paths.JobsRoot).LoadActiveAsync()).GetAwaiter().GetResult()!;
            // The snapshot counts 2 products plus 2 box copies, giving 4 labels to print.
            Assert.Equal((KoliPrintOrderMode.BoxAfterProducts, 2, 4), (snapshot.KoliPrintOrderMode, snapshot.KoliKopyaAdedi, snapshot.TotalPrintCount));

            // Once a label left Ready, the grouping of the loaded job stays.
            window.Call("UpdateStateAsync", window.Job.SequencePlan.Items[0], StateOf(window, 0), PrintLabelStatus.Suspect, PrintAuditAction.MarkSuspect, "test", null, null, null);
            // Once a label has left Ready, the mode change is refused with a dialog, and neither
            // the plan nor the saved mode changes.
            window.Call("SetKoliPrintOrderModeFromUserAsync", KoliPrintOrderMode.BoxFirst);
            Assert.Equal("PPBB", Kinds(window));
            Assert.Contains(window.Dialogs, x => x.Contains("Koli baskı sırası yüklü işte değiştirilemez"));
            Assert.Equal(KoliPrintOrderMode.BoxAfterProducts, Task.Run(() => new KoliPrintOrderSettingsStore(Paths).LoadAsync()).GetAwaiter().GetResult().KoliPrintOrderMode);
        });
    }

    [Fact]
    public void Audit_viewer_and_the_koli_order_and_dual_printer_reports_show_the_job()
    {
        var csv = GoodCsv();
        SavePrinterAsync(9100).GetAwaiter().GetResult();
        // Report files already present are remembered, so only the ones this test writes are
        // checked and deleted.
        var before = Directory.GetFiles(Paths.RuntimeRoot, "FAZ3*.txt");
        try
        {
            OnSta(window =>
            {
                Load(window, csv);
                window.Call("UpdateStateAsync", window.Job.SequencePlan.Items[0], StateOf(window, 0), PrintLabelStatus.Suspect, PrintAuditAction.MarkSuspect, "kontrol", null, null, null);
                window.Call("ShowSelectedAuditAsync"); // the first row is the selected one
                var audit = Assert.Single(window.Dialogs, x => x.StartsWith("Baskı / Tekrar Baskı Audit Geçmişi"));
                // The audit viewer shows the change from Ready to Suspect together with the
                // label's order, kind and box, and the reason given.
                Assert.Contains("Hazır -> Şüpheli", audit);
                Assert.Contains("Sıra: 1 | Box | Koli 1", audit);
                Assert.Contains("Sebep: kontrol", audit);

                window.Call("ShowKoliOrderBehaviorReportAsync");
                window.Call("ShowDualPrinterKoliScenarioReportAsync");
                Assert.Contains(window.Dialogs, x => x.StartsWith("Koli Sırası Davranış Raporu") && x.Contains("| PASS"));
                Assert.Contains(window.Dialogs, x => x.StartsWith("Çift Yazıcı/Koli Senaryo PASS"));
            });
            var reports = Directory.GetFiles(Paths.RuntimeRoot, "FAZ3*.txt").Except(before).Select(File.ReadAllText).ToList();
            // The two report commands each leave one new FAZ3 text file.
            Assert.Equal(2, reports.Count);
            Assert.All(reports, x => Assert.Contains("Aktif", x));
            Assert.All(reports, x => Assert.Matches(@"Genel Sonuç\s*: PASS", x));
        }
        finally
        {
            // This cleanup runs in finally, so the report files go even when an assertion above
            // fails.
            foreach (var file in Directory.GetFiles(Paths.RuntimeRoot, "FAZ3*.txt").Except(before)) File.Delete(file);
        }
    }

    [Fact]
    public void After_a_restart_the_active_job_is_offered_restored_and_a_cut_off_send_becomes_suspect()
    {
        var csv = GoodCsv();
        // The journal lives in the test's temp folder, so the second window's boot report does not
        // touch the program's own journal.
        var journal = new StartupBootJournal(Path.Combine(_dir, "runtime"));
        OnSta(first =>
        {
            var job = Load(first, csv);
            // The program stopped while label 2 was being sent.
            first.Call("UpdateStateAsync", first.Job.SequencePlan.Items[1], StateOf(first, 1), PrintLabelStatus.Sending, PrintAuditAction.NormalPrint, string.Empty, null, null, null);

            // The second window is built while the first is still open on the same thread. Its
            // dialogs may be caught by either timer, which is why both lists are joined.
            using var second = new Window(journal);
            // The argument is passed as false; recovery then restores the job from its saved
            // snapshot.
            second.Call("TryRecoverActiveJobAsync", false);
            var dialogs = first.Dialogs.Concat(second.Dialogs).ToList();
            Assert.Contains(dialogs, x => x.StartsWith("Aktif İşi Güvenli Devam") && x.Contains("Dosya: codes.csv"));
            Assert.Equal((job, "BPP"), (second.Get<string>("_currentJobId"), Kinds(second)));
            var restored = States(job).Values.OrderBy(x => x.PrintOrder).ToList();
            // Only the label caught in Sending becomes Suspect; the two Ready labels stay as they
            // were.
            Assert.Equal(new[] { PrintLabelStatus.Ready, PrintLabelStatus.Suspect, PrintLabelStatus.Ready }, restored.Select(x => x.Status).ToArray());
            Assert.Equal("FAZ28A recovery", restored[1].LastError);

            second.Call("ShowActiveJobSnapshotInfoAsync");
            second.Call("ShowStartupBootJournalAsync");
            dialogs = first.Dialogs.Concat(second.Dialogs).ToList();
            Assert.Contains(dialogs, x => x.StartsWith("Aktif İş Snapshot") && x.Contains("JobId: " + job) && x.Contains("Dosya: codes.csv") && x.Contains("Şüpheli: 1"));
            // The boot report names the job as recovered without an automatic reprint.
            Assert.Contains(dialogs, x => x.StartsWith("Son Açılış / Recovery Raporu") && x.Contains("otomatik tekrar baskı yapılmadı: " + job));
        });
    }

    [Fact]
    public void Connection_test_marks_the_printer_ready_with_the_stand_in_up_and_reports_the_failure_when_it_is_down()
    {
        // There is no using here, because the test stops the listener itself partway through.
        var printer = new PrinterListener();
        // This runs on the test thread before OnSta, so it needs no Task.Run.
        SavePrinterAsync(printer.Port).GetAwaiter().GetResult();
        PrinterDeviceDefinition Device() => Task.Run(() => new HardwareDeviceStore(Paths).LoadAsync()).GetAwaiter().GetResult().FindDevice(PrinterDeviceSlot.Printer1)!;
        OnSta(window =>
        {
            window.Call("TestConnectionAsync");
            // With the listener up, the test marks Printer1 Ready and clears its last error.
            Assert.Equal((PrinterDeviceConnectionState.Ready, ""), (Device().LastConnectionState, Device().LastError));
            Assert.Contains("Yazıcı TCP bağlantı testi başarılı", window.LogText);

            // Stopping the listener makes the next connection attempt fail.
            printer.Dispose();
            window.Call("TestConnectionAsync");
            window.Call("RefreshPrinterStatusPanelAsync");
            Assert.Equal(PrinterDeviceConnectionState.Warning, Device().LastConnectionState);
            Assert.NotEmpty(Device().LastError);
            Assert.Contains("Yazıcı TCP bağlantı testi başarısız", window.LogText);

            // Task.Run keeps the store's awaits off the pump context, which nothing drains while
            // GetResult blocks this thread.
            Task.Run(() => SavePrinterAsync(printer.Port, enabled: false)).GetAwaiter().GetResult();
            window.Call("TestConnectionAsync");
            // A disabled device gets a Warning with the passive-device text and no connection
            // attempt.
            Assert.Equal((PrinterDeviceConnectionState.Warning, "Cihaz pasif"), (Device().LastConnectionState, Device().LastError));
        });
        // The connection test connects and sends nothing.
        Assert.Equal(new[] { "" }, printer.Jobs);
    }

    [Fact]
    public void Selected_rows_show_their_label_on_the_design_surface_with_the_row_datamatrix_and_code128()
    {
        var csv = GoodCsv();
        OnSta(window =>
        {
            Load(window, csv);
            var surface = window.Get<LabelDesignSurface>("_surface");
            // After the load, the first row (the box) is on the surface, so its Code 128 reads as
            // BoxCode.
            Assert.Equal(BoxCode, Decode(surface, ZXing.BarcodeFormat.CODE_128));

            // SequenceScrollMode is a private nested enum, so its Preserve value is built by
            // reflection.
            var scroll = typeof(MainForm).GetNestedType("SequenceScrollMode", BindingFlags.NonPublic)!;
            Assert.True((bool)window.Call("SelectSequenceRowByOrder", 2, Enum.Parse(scroll, "Preserve"))!);
            // Print order 2 is CSV row 1, so the surface now shows Product1's row.
            Assert.Equal("1", surface.Row!.No);
            // EndsWith is used because the decoded DataMatrix text may carry characters before the
            // raw code.
            Assert.EndsWith(Product1, Decode(surface, ZXing.BarcodeFormat.DATA_MATRIX));
        });
    }

    private static string Decode(LabelDesignSurface surface, ZXing.BarcodeFormat format)
    {
        // Without the grid and the selection handles, as an operator sees the label.
        surface.ShowGrid = false;
        // Passing null clears the selection, so no handles are drawn over the label.
        surface.SelectElement(null);
        // About 3 to 4 pixels a module: ZXing's DataMatrix detector misses much larger modules.
        surface.ZoomPercent = format == ZXing.BarcodeFormat.CODE_128 ? 400 : 200;
        // The surface is undocked and given a fixed size, so DrawToBitmap captures a known area
        // large enough for the zoomed label.
        surface.Dock = DockStyle.None;
        surface.Size = new Size(1400, 900);
        using var bitmap = new Bitmap(surface.Width, surface.Height);
        surface.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
        // Rotation is off and a single format is allowed, so the reader can only return the
        // barcode asked for.
        var reader = new ZXing.BarcodeReader { AutoRotate = false, Options = { TryHarder = true, PossibleFormats = new[] { format } } };
        // Decode returns null when nothing is found, and IsType then fails the test.
        return Assert.IsType<ZXing.Result>(reader.Decode(bitmap)).Text;
    }

    private string WriteCsv(string name, params string[][] rows)
    {
        // Rows are written without a header line, their fields joined by semicolons.
        var path = Path.Combine(_dir, name);
        File.WriteAllLines(path, rows.Select(x => string.Join(";", x)));
        return path;
    }

    // No, product raw, raw without crypto, crypto, box raw, status, expiry, production, product code.
    private static string[] ProductRow(string no, string code, string box) => new[] { no, code, "", "", box, "", "19.05.2028", "20.05.2026", "LIC200" };
    /// <summary>
    /// A box row fills only the No and box raw fields and leaves the rest empty.
    /// </summary>
    private static string[] BoxRow(string no, string box) => new[] { no, "", "", "", box, "", "", "", "" };

    /// <summary>
    /// The file name codes.csv is what the snapshot and the recovery dialogs are checked against.
    /// </summary>
    private string GoodCsv() => WriteCsv("codes.csv", ProductRow("1", Product1, BoxCode), ProductRow("2", Product2, BoxCode), BoxRow("3", BoxCode));

    /// <summary>
    /// This template replaces whatever product template the window loaded, so ZPL and drawing use a
    /// known layout: a DataMatrix of the product raw data and a text of No.
    /// </summary>
    private static LabelTemplate ProductTemplate() => new()
    {
        TemplateName = "PRODUCT",
        LabelType = LabelType.Product,
        LabelWidthMm = 60m,
        LabelHeightMm = 40m,
        Dpi = 203,
        Elements = new List<LabelElement>
        {
            new() { Id = "dm", Type = LabelElementType.DataMatrix, Binding = LabelDataField.ProductRawData, XMm = 19m, YMm = 9m, WidthMm = 22m, HeightMm = 22m, DataMatrixModuleSizeDot = 5 },
            new() { Id = "no", Type = LabelElementType.Text, Binding = LabelDataField.No, XMm = 44m, YMm = 2m, WidthMm = 14m, HeightMm = 5m },
        }
    };

    /// <summary>
    /// The box template holds a single Code 128 of the box raw data.
    /// </summary>
    private static LabelTemplate BoxTemplate() => new()
    {
        TemplateName = "BOX",
        LabelType = LabelType.Box,
        LabelWidthMm = 80m,
        LabelHeightMm = 40m,
        Dpi = 203,
        Elements = new List<LabelElement>
        {
            new() { Id = "bc", Type = LabelElementType.Barcode, BarcodeType = BarcodeType.Code128, Binding = LabelDataField.BoxRawData, XMm = 15m, YMm = 6m, WidthMm = 50m, HeightMm = 15m, BarcodeModuleWidthDot = 2 },
        }
    };

    /// <summary>Reflection access to the window's members and a pump for its awaits and dialogs.</summary>
    private sealed class Window : IDisposable
    {
        /// <summary>
        /// This is installed as the current context in Call and drained in its wait loop, so
        /// MainForm's continuations run on this thread.
        /// </summary>
        private readonly PumpContext _pump = new();
        /// <summary>
        /// A modal dialog runs its own message loop, in which this timer still ticks, so the timer
        /// can read and close the dialog.
        /// </summary>
        private readonly System.Windows.Forms.Timer _dialogTimer = new() { Interval = 50 };
        public MainForm Form { get; }
        /// <summary>
        /// Each entry holds a dialog's title and its non-blank texts, joined with " | ".
        /// </summary>
        public List<string> Dialogs { get; } = new();
        /// <summary>
        /// By default the answer is Yes where the dialog has a Yes button, and OK otherwise.
        /// </summary>
        public Func<Form, DialogResult> Answer { get; set; } = d => All(d).OfType<Button>().Any(x => x.Text == "Yes") ? DialogResult.Yes : DialogResult.OK;

        // Mono's WindowsFormsSynchronizationContext posts to a control of the first thread that used
        // it; a modal dialog installs that context, so the awaits after it are pointed at this thread.
        private static readonly FieldInfo? InvokeControl = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// The previous value is kept so Dispose can put it back, for example when a second window
        /// is disposed inside the first.
        /// </summary>
        private readonly object? _previousInvokeControl = InvokeControl?.GetValue(null);
        /// <summary>
        /// This control is created on the STA thread, so posts made through it run there.
        /// </summary>
        private readonly Control _invokeControl = new();

        public Window(StartupBootJournal? journal = null)
        {
            // The handle is created before the field is set, so the control is bound to this
            // thread.
            _invokeControl.CreateControl();
            InvokeControl?.SetValue(null, _invokeControl);
            // The form is built only after the invoke control is in place.
            Form = new MainForm(UserSession.Administrator("Admin"), journal);
            // Handles for the window and its grid (without Load), so the grid binds its rows.
            _ = Form.Handle;
            Get<DataGridView>("_sequenceGrid").CreateControl();
            // A grid that is not on a shown form has no BindingContext of its own and would not
            // bind its rows without one.
            Get<DataGridView>("_sequenceGrid").BindingContext = new BindingContext();
            // The templates are set after construction, replacing whatever the window loaded.
            Set("_productTemplate", ProductTemplate());
            Set("_boxTemplate", BoxTemplate());
            _dialogTimer.Tick += (_, _) =>
            {
                // ToList copies the list first, because closing a dialog changes
                // Application.OpenForms during the loop.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(x => x != Form && x.Visible).ToList())
                {
                    // A message box keeps its text in a field, a dialog in its controls.
                    var texts = dialog.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(dialog) as string)
                        .Concat(All(dialog).Select(x => x.Text));
                    Dialogs.Add(dialog.Text + " | " + string.Join(" | ", texts.Where(x => !string.IsNullOrWhiteSpace(x))));
                    // Empty multiline boxes are taken to be reason fields and filled, so a dialog
                    // that needs a reason can close with one.
                    foreach (var box in All(dialog).OfType<TextBox>().Where(x => x.Multiline && string.IsNullOrWhiteSpace(x.Text))) box.Text = "test sebebi";
                    // Setting DialogResult on a modal form closes it and returns that result to
                    // the code that showed it.
                    dialog.DialogResult = Answer(dialog);
                }
            };
            _dialogTimer.Start();
        }

        private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>
        /// The null-forgiving operator means a misspelled field name fails with an exception on
        /// first use.
        /// </summary>
        private static FieldInfo Field(string name) => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
        public T Get<T>(string name) => (T)Field(name).GetValue(Form)!;
        public void Set(string name, object? value) => Field(name).SetValue(Form, value);
        public string LogText => Get<TextBox>("_logText").Text;
        public ImportWizardResult Job => Get<ImportWizardResult>("_importResult");

        /// <summary>
        /// The method is chosen by name and parameter count only, so the first overload with that
        /// count is the one invoked.
        /// </summary>
        public object? Call(string name, params object?[] args)
        {
            var method = typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static)
                .First(x => x.Name == name && x.GetParameters().Length == args.Length);
            // Every await inside MainForm captures this context, so its continuations wait for the
            // Drain in the loop below.
            SynchronizationContext.SetSynchronizationContext(_pump);
            var result = method.Invoke(method.IsStatic ? null : Form, args);
            if (result is not Task task) return result;
            // The loop pumps Windows messages, drains posted continuations and sleeps, for at most
            // 30 seconds.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!task.IsCompleted && DateTime.UtcNow < until)
            {
                Application.DoEvents();
                _pump.Drain();
                Thread.Sleep(5);
            }

            // On a timeout, the failure message lists the dialogs seen and the open forms with
            // their visibility.
            Assert.True(task.IsCompleted, name + " 30 saniyede bitmedi. " + string.Join(" || ", Dialogs) + " || " + string.Join(",", Application.OpenForms.Cast<Form>().Select(x => x.GetType().Name + ":" + x.Visible)));
            // This rethrows any exception the task ended with.
            task.GetAwaiter().GetResult();
            // For a Task<T> this reads its value through reflection.
            return task.GetType().GetProperty("Result")?.GetValue(task);
        }

        public void Dispose()
        {
            // The timer is stopped first, so no tick reaches a disposed form.
            _dialogTimer.Dispose();
            Form.Dispose();
            InvokeControl?.SetValue(null, _previousInvokeControl);
            _invokeControl.Dispose();
        }
    }

    /// <summary>
    /// Each test body gets a fresh Window on an STA thread, disposed when the body returns.
    /// </summary>
    private static void OnSta(Action<Window> action) => StaThread.RunOnSta(() =>
    {
        using var window = new Window();
        action(window);
    });

    private string Load(Window window, string path)
    {
        // The job id is read from the field after the load, because a cancelled load leaves the
        // previous id in place.
        window.Call("LoadDataFileAsync", path, true, null);
        var job = window.Get<string>("_currentJobId");
        _jobIds.Add(job);
        return job;
    }

    /// <summary>
    /// This overwrites the hardware file with a default document in which only Printer1 is set;
    /// Dispose restores the original.
    /// </summary>
    private static async Task SavePrinterAsync(int port, bool enabled = true)
    {
        var store = new HardwareDeviceStore(Paths);
        var document = HardwareDevicesDocument.CreateDefault();
        var printer = document.GetOrCreateDevice(PrinterDeviceSlot.Printer1);
        printer.IsEnabled = enabled;
        printer.IpAddress = "127.0.0.1";
        printer.Port = port;
        await store.SaveAsync(document);
    }

    /// <summary>Accepts connections on 127.0.0.1 and keeps each one's text, like a Zebra printer.</summary>
    private sealed class PrinterListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which is read back in the
        /// constructor.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public List<string> Jobs { get; } = new();
        public int Port { get; }

        public PrinterListener()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Each connection is read as UTF-8 until the client closes it and is stored as one
            // job, so a connection that sends nothing adds an empty string.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await _listener.AcceptTcpClientAsync();
                    using var reader = new StreamReader(client.GetStream(), System.Text.Encoding.UTF8);
                    var text = await reader.ReadToEndAsync();
                    lock (Jobs) Jobs.Add(text);
                }
            });
        }

        /// <summary>
        /// Stopping ends the accept loop, and later connections to the port are refused.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// This gives one letter per planned item in print order, for example "BPP" for box first.
    /// </summary>
    private static string Kinds(Window window) => string.Concat(window.Job.SequencePlan.Items.Select(x => x.Kind == PrintSequenceItemKind.Box ? "B" : "P"));

    /// <summary>
    /// UpdateStateAsync needs the existing record, which is fetched or created under the item's
    /// label key.
    /// </summary>
    private static PrintStateRecord StateOf(Window window, int index)
    {
        var item = window.Job.SequencePlan.Items[index];
        return (PrintStateRecord)window.Call("GetOrCreateState", item, window.Call("BuildLabelKey", item))!;
    }

    /// <summary>
    /// What PrintItemsSequentiallyCoreAsync does for each label after EnsureLicenseAllowsPrintBeforeSendAsync:
    /// route, calibrated template, ZPL with the runtime profile, the ZPL snapshot, the raw TCP send and
    /// the locked state with its audit line and job snapshot.
    /// </summary>
    private static void SendBehindGuard(Window window)
    {
        // The hardware document is loaded once and reused for every item's route.
        var document = window.Call("LoadHardwareDocumentForPrintAsync")!;
        for (var i = 0; i < window.Job.SequencePlan.Items.Count; i++)
        {
            var item = window.Job.SequencePlan.Items[i];
            var template = window.Get<LabelTemplate>(item.Kind == PrintSequenceItemKind.Product ? "_productTemplate" : "_boxTemplate");
            var route = (ResolvedPrinterRoute)window.Call("ResolvePrinterRouteForItem", item, document, true)!;
            var render = (LabelTemplate)window.Call("ApplyPrinterOriginCalibration", template, route, document)!;
            // ZPL is built from the calibrated template and the item's row, then adjusted with the
            // profile of the template's label type.
            var zpl = (string)window.Call("ApplyRuntimePrintSettings", window.Get<ZplBuilder>("_zplBuilder").Build(render, item.Row), window.Call("GetProfile", template.LabelType))!;
            // The same short hash goes to the ZPL snapshot and to the state, which is why the
            // audit's ZplHash is non-empty.
            var hash = PrintHashHelper.Sha256Short(zpl);
            window.Call("SaveLastZplSnapshot", zpl, item, route, hash, render);
            var zebra = window.Get<ZebraTcpPrinter>("_zebraPrinter");
            // Task.Run keeps the send's awaits off the pump context that this blocked thread would
            // have to drain.
            Task.Run(() => zebra.SendZplAsync(route.IpAddress, route.Port, zpl, ZebraTcpPrinterSettings.Default, CancellationToken.None)).GetAwaiter().GetResult();
            window.Call("UpdateStateAsync", item, StateOf(window, i), PrintLabelStatus.Locked, PrintAuditAction.SentLocked, string.Empty, null, hash, route);
        }
    }

    /// <summary>
    /// Task.Run keeps the store's awaits off the pump context that Call set on this thread;
    /// otherwise GetResult would block the only thread that drains it.
    /// </summary>
    private static IReadOnlyDictionary<string, PrintStateRecord> States(string job)
        => Task.Run(() => new PrintStateStore(Paths.PrintStateRoot).LoadAsync(job)).GetAwaiter().GetResult();

    /// <summary>
    /// Audit lines come back in the order they were written, which the status test relies on.
    /// </summary>
    private static IReadOnlyList<PrintAuditEntry> Audit(string job)
        => Task.Run(() => new PrintAuditStore(Paths.AuditRoot).LoadAsync(job)).GetAwaiter().GetResult();
}
