/*
 * Tests the label editor through a real MainForm whose private stores are swapped, by reflection,
 * for ones rooted in a per-test temp folder. OpenMain builds and shows the window and pumps its
 * startup until the log reports routing or a start error. Private members are then reached with
 * Get/Set for fields and Call/Run for methods. Run keeps pumping the thread's PumpContext until a
 * returned Task completes. ModalAnswers answers prompts, message boxes and other modal windows
 * from a message-loop timer, so flows that ask the user run unattended. The store tests at the end
 * use the stores directly, with no window.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.App;
using RalroRo.Printing.Zebra.App.Special;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Repositories;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Templates;

using static RalroRo.Tests.StaThread;
namespace RalroRo.Tests;

/// <summary>
/// Label templates, the design editor and the ÖZEL window (issue 8) through the main window as it
/// joins the 005 stores, plus the editor/profile/recent-file stores of issue 4. The main window's
/// stores are pointed at the test's own data root, so first starts really start empty.
/// </summary>
[Collection("MainWindow")]
public sealed class TemplateEditorTests : IDisposable
{
    /// <summary>
    /// One flag set for every reflection lookup below, so private, public, static and instance
    /// members are all found.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Created at once, so tests that write files here before opening a window find the folder.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "template-editor-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        // An IOException from Delete is swallowed, so cleanup cannot fail the test.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void First_start_on_an_empty_data_root_creates_the_default_templates_and_shows_the_product()
    {
        RunOnSta(() =>
        {
            using var main = OpenMain();
            var paths = Get<ApplicationDataPaths>(main, "_dataPaths");
            var repository = new JsonLabelTemplateRepository();
            // The first start wrote the bundled PRODUCT and BOX templates into the data root, and
            // the repository reads them back here.
            var product = repository.LoadAsync(Path.Combine(paths.TemplatesRoot, "PRODUCT.json")).GetAwaiter().GetResult();
            var box = repository.LoadAsync(Path.Combine(paths.TemplatesRoot, "BOX.json")).GetAwaiter().GetResult();
            Assert.Equal(LabelElementType.DataMatrix, product.Elements.Single(x => x.Id == "dmProduct").Type);
            Assert.Equal(BarcodeType.Code128, box.Elements.Single(x => x.Id == "barcodeBox").BarcodeType);
            Assert.Equal("PRODUCT", Get<LabelDesignSurface>(main, "_surface").Template!.TemplateName);
            // The editor settings record defaults version 22, which later starts compare against.
            Assert.Equal(22, new ZebraEditorSettingsStore(paths).LoadAsync().GetAwaiter().GetResult().AppliedDefaultTemplateVersion);

            // A new defaults version rewrites only a template that no longer loads; a readable user template stays.
            File.WriteAllText(Path.Combine(paths.TemplatesRoot, "BOX.json"), "{ broken");
            // PRODUCT is changed to 40 mm but stays readable, so the defaults pass must keep it.
            repository.SaveAsync(Path.Combine(paths.TemplatesRoot, "PRODUCT.json"), product.Clone(labelWidthMm: 40m)).GetAwaiter().GetResult();
            // Resetting the applied version to 0 makes the next call treat the defaults as never
            // applied.
            Get<ZebraEditorSettings>(main, "_editorSettings").AppliedDefaultTemplateVersion = 0;
            Run(main, "EnsureDalrozaDefaultTemplatesAsync");
            Assert.Equal(40m, repository.LoadAsync(Path.Combine(paths.TemplatesRoot, "PRODUCT.json")).GetAwaiter().GetResult().LabelWidthMm);
            // The broken BOX.json was replaced by the default, named "BOX", while PRODUCT kept its
            // 40 mm width.
            Assert.Equal("BOX", repository.LoadAsync(Path.Combine(paths.TemplatesRoot, "BOX.json")).GetAwaiter().GetResult().TemplateName);
        });
    }

    [Fact]
    public void Konumlari_kaydet_writes_template_profile_and_editor_settings_and_the_next_start_reads_them_back()
    {
        // The shipped ÖZEL profiles, whose active profile carries its own template copies.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "profiles", SpecialPrintProfileStore.FileName), Path.Combine(Directory.CreateDirectory(DataPaths().ProfilesRoot).FullName, SpecialPrintProfileStore.FileName));
        RunOnSta(() =>
        {
            using (var main = OpenMain())
            {
                // Speed 6 and width 35 are set through the controls, so the save has to read them
                // from there.
                Get<NumericUpDown>(main, "_speedNumber").Value = 6;
                Get<NumericUpDown>(main, "_labelWidthNumber").Value = 35;
                Run(main, "SaveTemplatesAsync");
                Assert.Contains("ÜRÜN profili kaydedildi", Log(main));
            }

            // A second window on the same data root stands for the next start; the first window
            // was disposed before it opened.
            using var next = OpenMain();
            Assert.Equal(6, Get<NumericUpDown>(next, "_speedNumber").Value);
            Assert.Equal(35m, Get<LabelDesignSurface>(next, "_surface").Template!.LabelWidthMm);
            // The saved product profile holds its own template copy, and its width also reads back
            // as 35.
            var profile = new ZebraLabelPrintProfileStore(Get<ApplicationDataPaths>(next, "_dataPaths")).LoadAsync(LabelType.Product).GetAwaiter().GetResult()!;
            Assert.Equal(35m, profile.Template!.LabelWidthMm);
        });
    }

    [Fact]
    public void Konum_menu_opens_a_template_file_toggles_the_panel_and_varsayilani_yukle_asks_then_restores_the_bundled_defaults()
    {
        RunOnSta(() =>
        {
            using var main = OpenMain();
            var repository = new JsonLabelTemplateRepository();
            var file = Path.Combine(_root, "URUN_40x30.json");
            repository.SaveAsync(file, Get<LabelTemplate>(main, "_productTemplate").Clone(labelWidthMm: 40m, labelHeightMm: 30m)).GetAwaiter().GetResult();
            // Loading a template file shows its 40 mm width in the controls and remembers the
            // file's path.
            Call(main, "ApplyTemplateFile", repository.LoadAsync(file).GetAwaiter().GetResult(), file);
            Assert.Equal(40m, Get<NumericUpDown>(main, "_labelWidthNumber").Value);
            Assert.Equal(file, Get<string>(main, "_productTemplatePath"));
            File.WriteAllText(Path.Combine(_root, "BOZUK.json"), "{ \"templateName\": ");
            // A truncated JSON file makes the repository throw.
            Assert.ThrowsAny<Exception>(() => repository.LoadAsync(Path.Combine(_root, "BOZUK.json")).GetAwaiter().GetResult());

            var panel = Get<Panel>(main, "_positionPanel");
            var shown = panel.Visible;
            // Toggling flips the position panel's visibility, whichever state it started in.
            Call(main, "TogglePositionPanel");
            Assert.NotEqual(shown, panel.Visible);

            using (var answers = new ModalAnswers(DialogResult.No))
            {
                // Answering No to the "Devam edilsin mi?" (continue?) question leaves the 40 mm
                // template in place.
                Run(main, "LoadBundledDefaultsAsync", true);
                Assert.Contains(answers.Seen, x => x.Contains("Devam edilsin mi?"));
            }
            Assert.Equal(40m, Get<LabelTemplate>(main, "_productTemplate").LabelWidthMm);

            using (new ModalAnswers(DialogResult.Yes)) Run(main, "LoadBundledDefaultsAsync", true);
            // Answering Yes restores the bundled product default, whose width is 25 mm.
            Assert.Equal(25m, Get<LabelTemplate>(main, "_productTemplate").LabelWidthMm);
            var paths = Get<ApplicationDataPaths>(main, "_dataPaths");
            Assert.True(File.Exists(Path.Combine(paths.ConfigRoot, "koli-print-order.json")));
            // Restoring the defaults also writes koli-print-order.json and a special-profile
            // document holding one profile, "Varsayılan Profil".
            Assert.Equal("Varsayılan Profil", new SpecialPrintProfileStore(paths).LoadDocumentAsync().GetAwaiter().GetResult().Profiles.Single().ProfileName);
        });
    }

    [Fact]
    public void Design_surface_selects_drags_resizes_and_nudges_an_element_and_ctrl_a_moves_all()
    {
        RunOnSta(() =>
        {
            using var surface = new LabelDesignSurface { Size = new Size(400, 400) };
            var template = new JsonLabelTemplateRepository().LoadAsync(Path.Combine(AppContext.BaseDirectory, "templates", "PRODUCT.json")).GetAwaiter().GetResult();
            surface.SetTemplate(template, SampleProduct());
            // GetLabelRectangle is the label's area in surface pixels; its width against the
            // template's mm width gives the scale used for the drag check.
            var labelRect = (Rectangle)Call(surface, "GetLabelRectangle")!;
            var mmPerPixel = template.LabelWidthMm / labelRect.Width;
            Rectangle RectOf(string id) => (Rectangle)Call(surface, "ElementRect", labelRect, surface.Template!.Elements.Single(x => x.Id == id))!;
            // The protected mouse handlers are called directly with synthetic left-button events,
            // so no real input is needed.
            void Mouse(string what, Point at) => Call(surface, "OnMouse" + what, new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
            void Key(Keys keys) => Call(surface, "ProcessCmdKey", new Message(), keys);

            var text = RectOf("txtProductCode");
            // The grab point is 3 px inside the element's left edge, away from its resize corner.
            var start = new Point(text.Left + 3, text.Top + text.Height / 2);
            Mouse("Down", start);
            Assert.Equal("txtProductCode", surface.SelectedElement!.Id);
            Mouse("Move", new Point(start.X + 20, start.Y));
            Mouse("Up", new Point(start.X + 20, start.Y));
            // The bundled element's X of 19.35 mm plus 20 px of drag converted to mm, compared to
            // 2 decimal places.
            Assert.Equal(19.35m + 20 * mmPerPixel, surface.SelectedElement!.XMm, 2);

            var moved = RectOf("txtProductCode");
            var before = surface.SelectedElement!;
            // Grabbing the bottom-right corner resizes instead of moving: width and font size grow
            // and X stays.
            Mouse("Down", new Point(moved.Right, moved.Bottom));
            Mouse("Move", new Point(moved.Right + 10, moved.Bottom + 10));
            Mouse("Up", new Point(moved.Right + 10, moved.Bottom + 10));
            Assert.True(surface.SelectedElement!.WidthMm > before.WidthMm && surface.SelectedElement.FontSizePt > before.FontSizePt);
            Assert.Equal(before.XMm, surface.SelectedElement.XMm);

            var x = surface.SelectedElement.XMm;
            var y = surface.SelectedElement.YMm;
            Key(Keys.Right);
            Key(Keys.Down | Keys.Shift);
            Key(Keys.Left | Keys.Control);
            // The X and Y checks show the steps: arrow 0.1 mm, Shift 0.5 mm, Ctrl 1 mm. Right then
            // Ctrl+Left gives +0.1 − 1.0 = −0.9, and Shift+Down gives +0.5.
            Assert.Equal((x - 0.9m, y + 0.5m), (surface.SelectedElement.XMm, surface.SelectedElement.YMm));

            var dataMatrixX = surface.Template!.Elements.Single(e => e.Id == "dmProduct").XMm;
            // Ctrl+A selects every element, so the following Ctrl+Right moves the DataMatrix by 1
            // mm even though it was not the selected element before.
            Key(Keys.A | Keys.Control);
            Assert.Equal(surface.Template.Elements.Count, surface.SelectedElementIds.Count);
            Key(Keys.Right | Keys.Control);
            Assert.Equal(dataMatrixX + 1m, surface.Template!.Elements.Single(e => e.Id == "dmProduct").XMm);
        });
    }

    [Fact]
    public void Element_panel_and_format_settings_change_the_template_live_and_the_controls_follow_the_template_back()
    {
        RunOnSta(() =>
        {
            using var main = OpenMain();
            var surface = Get<LabelDesignSurface>(main, "_surface");
            surface.SelectElement("txtNo");
            // Panel controls write straight into the live product template; no save step is needed
            // for the change to show.
            Get<NumericUpDown>(main, "_xNumber").Value = 5m;
            Get<CheckBox>(main, "_boldCheck").Checked = true;
            var element = Get<LabelTemplate>(main, "_productTemplate").Elements.Single(x => x.Id == "txtNo");
            Assert.Equal((5m, true), (element.XMm, element.Bold));

            Get<NumericUpDown>(main, "_labelWidthNumber").Value = 50m;
            Get<NumericUpDown>(main, "_marginNumber").Value = 2m;
            Get<NumericUpDown>(main, "_offsetXNumber").Value = 0.5m;
            Get<ComboBox>(main, "_dpiCombo").SelectedItem = 300;
            Get<CheckBox>(main, "_autoFitCodeModuleCheck").Checked = true;
            var product = Get<LabelTemplate>(main, "_productTemplate");
            Assert.Equal((50m, 300, 2m, 0.5m, true), (product.LabelWidthMm, product.Dpi, product.PrintMarginMm, product.GlobalOffsetXMm, product.AutoFitCodeModuleToElementArea));
            // Doubling the width from the default 25 mm to 50 mm doubled the element's X from 5 to
            // 10, so a width change moves the elements with it.
            Assert.Equal(10m, product.Elements.Single(x => x.Id == "txtNo").XMm);
            // Turning on auto-fit cleared the keep-requested-module check, so the two are not left
            // on together.
            Assert.False(Get<CheckBox>(main, "_keepRequestedCodeModuleCheck").Checked);

            // Loading the box template into the controls shows its 25 mm width; loading the
            // product back restores 50 mm, margin 2 and 300 dpi.
            Call(main, "LoadFormatSettingsFromTemplate", Get<LabelTemplate>(main, "_boxTemplate"));
            Assert.Equal(25m, Get<NumericUpDown>(main, "_labelWidthNumber").Value);
            Call(main, "LoadFormatSettingsFromTemplate", product);
            Assert.Equal((50m, 2m, (object)300), (Get<NumericUpDown>(main, "_labelWidthNumber").Value, Get<NumericUpDown>(main, "_marginNumber").Value, Get<ComboBox>(main, "_dpiCombo").SelectedItem));
            // Filling the controls from a template does not write back into the product template.
            Assert.Equal(50m, Get<LabelTemplate>(main, "_productTemplate").LabelWidthMm);
        });
    }

    [Fact]
    public void Previews_draw_datamatrix_and_code128_and_a_code_without_room_shows_the_warning_instead()
    {
        RunOnSta(() =>
        {
            var repository = new JsonLabelTemplateRepository();
            var box = repository.LoadAsync(Path.Combine(AppContext.BaseDirectory, "templates", "BOX.json")).GetAwaiter().GetResult();
            var product = repository.LoadAsync(Path.Combine(AppContext.BaseDirectory, "templates", "PRODUCT.json")).GetAwaiter().GetResult();
            var row = new BoxLabelRow("1", "00346602569098154770");
            // Colours is (black pixels, red pixels) inside the element, so both codes drew modules
            // and no warning.
            Assert.Equal((true, false), Colours(box, row, "barcodeBox"));
            Assert.Equal((true, false), Colours(product, SampleProduct(), "dmProduct"));

            // The DataMatrix renderer draws its warning when a module would be a speck (an 88x88 symbol in 4 px).
            using var bitmap = new Bitmap(40, 40);
            using (var graphics = Graphics.FromImage(bitmap))
                typeof(MainForm).Assembly.GetType("RalroRo.Printing.Zebra.App.DataMatrixEcc200Renderer")!.GetMethod("Draw")!
                    .Invoke(null, new object[] { graphics, new Rectangle(2, 2, 4, 4), new string('A', 1200), DataMatrixEncodingMode.Plain });
            Assert.Contains(Pixels(bitmap, new Rectangle(0, 0, 40, 40)), IsRed);
        });
    }

    [Fact]
    public void Special_characters_go_into_the_template_and_output_mappings_bind_hide_and_add_elements()
    {
        RunOnSta(() =>
        {
            using var main = OpenMain();
            var count = Get<LabelTemplate>(main, "_productTemplate").Elements.Count;
            var topZ = Get<LabelTemplate>(main, "_productTemplate").Elements.Max(x => x.ZIndex);
            // A GS character becomes its own element; the call with an empty text on the next line
            // adds nothing, so the count grows by one.
            Call(main, "AddStandaloneSpecialCharacterElement", "\u001D", "GS");
            Call(main, "AddStandaloneSpecialCharacterElement", "", "boş");
            var product = Get<LabelTemplate>(main, "_productTemplate");
            var special = product.Elements.Single(x => x.Id.StartsWith("special_", StringComparison.Ordinal));
            // The new element sits 10 above the highest existing ZIndex.
            Assert.Equal((count + 1, "\u001D", topZ + 10), (product.Elements.Count, special.LiteralText, special.ZIndex));
            Assert.Equal(special.Id, Get<LabelDesignSurface>(main, "_surface").SelectedElement!.Id);
            Assert.Contains("Özel karakter sade eleman olarak eklendi: GS", Log(main));

            Get<LabelDesignSurface>(main, "_surface").SelectElement("txtNo");
            // With a text element selected, the inserted text is appended as that element's
            // Suffix.
            Call(main, "InsertSpecialCharacterIntoSelectedText", "LOT", "LOT");
            Assert.Equal("LOT", Get<LabelTemplate>(main, "_productTemplate").Elements.Single(x => x.Id == "txtNo").Suffix);

            var mappings = new List<DynamicOutputColumnMapping>
            {
                new() { FieldName = "Kod", ColumnLetter = "B", Target = ExcelColumnTarget.Product, TemplateElementId = "dmProduct", OutputKind = OutputFieldKind.DataMatrix, SortOrder = 1 },
                new() { FieldName = "Parti", ColumnLetter = "C", Target = ExcelColumnTarget.ProductAndBox, SortOrder = 2 },
                new() { FieldName = "Koli", ColumnLetter = "D", Target = ExcelColumnTarget.Box, SortOrder = 3 },
            };
            // ApplyOutputMappingsToTemplate is a private static method, so it is invoked with a
            // null target.
            var applied = (LabelTemplate)typeof(MainForm).GetMethod("ApplyOutputMappingsToTemplate", Any)!.Invoke(null, new object[] { product, mappings, LabelType.Product })!;
            var dataMatrix = applied.Elements.Single(x => x.Id == "dmProduct");
            Assert.Equal(("Kod", true, LabelElementType.DataMatrix), (dataMatrix.BindingKey, dataMatrix.Visible, dataMatrix.Type));
            // The sample row has no "Kod": the preview draws its warning instead of failing to paint.
            Assert.True(Colours(applied, SampleProduct(), "dmProduct").Red);
            // The code element that the "Kod" mapping replaces is hidden.
            Assert.False(applied.Elements.Single(x => x.Id == "txtProductCode").Visible);
            // One element more than the product template, which already held count + 1 after the
            // special character.
            Assert.Equal(count + 2, applied.Elements.Count);
            // An empty mapping list returns the same template instance untouched.
            Assert.Same(product, typeof(MainForm).GetMethod("ApplyOutputMappingsToTemplate", Any)!.Invoke(null, new object[] { product, new List<DynamicOutputColumnMapping>(), LabelType.Product }));
        });
    }

    [Fact]
    public void Ozel_window_opens_after_15_quick_log_clicks_and_the_special_password_and_refuses_a_wrong_one()
    {
        // The special password is given to the program as a PBKDF2-SHA256 hash, salt and iteration
        // count in environment variables, derived here from "Ozel-Test-1".
        var salt = RandomNumberGenerator.GetBytes(16);
        using var pbkdf2 = new Rfc2898DeriveBytes("Ozel-Test-1", salt, 1000, HashAlgorithmName.SHA256);
        var settings = new Dictionary<string, string>
        {
            ["JT_ZEBRA_SPECIAL_PASSWORD_HASH"] = Convert.ToBase64String(pbkdf2.GetBytes(32)),
            ["JT_ZEBRA_SPECIAL_PASSWORD_SALT"] = Convert.ToBase64String(salt),
            ["JT_ZEBRA_SPECIAL_PASSWORD_ITERATIONS"] = "1000",
        };
        foreach (var pair in settings) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        try
        {
            RunOnSta(() =>
            {
                using var main = OpenMain();
                void Clicks(int count) { for (var i = 0; i < count; i++) Run(main, "HandleSpecialLogClickAsync"); }
                using (var answers = new ModalAnswers(DialogResult.OK, "yanlis"))
                {
                    // Fourteen quick log clicks open nothing; the fifteenth opens the "ÖZEL Giriş"
                    // prompt, which gets "yanlis" and is refused.
                    Clicks(14);
                    Assert.Empty(answers.Seen);
                    Clicks(1);
                    Assert.Contains(answers.Seen, x => x.StartsWith("ÖZEL Giriş", StringComparison.Ordinal));
                }
                Assert.Contains("ÖZEL giriş reddedildi.", Log(main));

                using (var answers = new ModalAnswers(DialogResult.OK, "Ozel-Test-1"))
                {
                    // The special window is neither a prompt nor a message box, so OnWindow
                    // records its title and tab names and closes it.
                    answers.OnWindow = window =>
                    {
                        answers.Seen.Add(window.Text + " | " + string.Join(", ", AllControls(window).OfType<TabPage>().Select(x => x.Text)));
                        window.Close();
                        return true;
                    };
                    // A full 15 clicks are needed again after the refused attempt before the
                    // prompt reopens.
                    Clicks(15);
                    Assert.Contains(answers.Seen, x => x.StartsWith("ÖZEL - Dinamik Profil / Özel Karakterler", StringComparison.Ordinal) && x.EndsWith("| Profil / Kaynak, Özel Karakterler", StringComparison.Ordinal));
                }
            });
        }
        finally
        {
            foreach (var key in settings.Keys) Environment.SetEnvironmentVariable(key, null);
        }
    }

    [Fact]
    public void Ozel_test_print_zpl_carries_the_mappings_and_profile_settings()
    {
        RunOnSta(() =>
        {
            using var main = OpenMain();
            var mappings = new List<DynamicOutputColumnMapping>
            {
                new() { FieldName = "Koli", ColumnLetter = "B", Target = ExcelColumnTarget.Box, TemplateElementId = "barcodeBox", OutputKind = OutputFieldKind.Barcode, SortOrder = 1 },
                new() { FieldName = "Parti", ColumnLetter = "C", Target = ExcelColumnTarget.Box, ManualText = "LOT7", PoolItemKind = OutputDataPoolItemKind.StaticText, SortOrder = 2 },
                new() { FieldName = "Sira", ColumnLetter = "D", Target = ExcelColumnTarget.Box, TemplateElementId = "txtNo", ManualText = "K9", PoolItemKind = OutputDataPoolItemKind.StaticText, SortOrder = 3 },
            };
            // The box template is made 30 mm high and the mappings are applied; the barcode is
            // then moved to Y 8 mm.
            var box = (LabelTemplate)typeof(MainForm).GetMethod("ApplyOutputMappingsToTemplate", Any)!.Invoke(null, new object[] { Get<LabelTemplate>(main, "_boxTemplate").Clone(labelHeightMm: 30m), mappings, LabelType.Box })!;
            box = box.ReplaceElement(box.Elements.Single(x => x.Id == "barcodeBox").Clone(yMm: 8m));
            // ZplBuilder builds the label from a box row carrying "Koli" in its ExtraFields, and
            // ApplyRuntimePrintSettings then adds the box profile's print settings.
            var zpl = (string)Call(main, "ApplyRuntimePrintSettings", Get<ZplBuilder>(main, "_zplBuilder").Build(box, new BoxLabelRow("1", "00346602569098154770") { ExtraFields = new Dictionary<string, string> { ["Koli"] = "00346602569098154770" } }), Call(main, "GetProfile", LabelType.Box))!;
            // ^PR sets print speed and ~SD sets darkness; 4 and 18 are the values the box profile
            // holds in this data root.
            Assert.Contains("^PR4", zpl);
            Assert.Contains("~SD18", zpl);
            // The mapped barcode prints the 20-digit SSCC after ">;", the ZPL code-set C switch;
            // the static texts LOT7 and K9 print too.
            Assert.Contains("^FD>;00346602569098154770^FS", zpl);
            Assert.Contains("LOT7", zpl);
            Assert.Contains("^FDK9^FS", zpl);
        });
    }

    [Fact]
    public void Five_quick_home_clicks_write_the_source_defaults_into_a_found_source_tree_and_report_when_none_is()
    {
        var current = Environment.CurrentDirectory;
        var tree = Directory.CreateDirectory(Path.Combine(_root, "tree")).FullName;
        Directory.CreateDirectory(Path.Combine(tree, "templates"));
        Directory.CreateDirectory(Path.Combine(tree, "profiles"));
        try
        {
            RunOnSta(() =>
            {
                using var main = OpenMain();
                // The current directory is set to the candidate tree; with no .csproj file there,
                // five clicks only report that no source project root was found.
                Environment.CurrentDirectory = tree;
                using (var answers = new ModalAnswers(DialogResult.OK))
                {
                    for (var i = 0; i < 5; i++) Run(main, "HandleSourceDefaultHomeClickAsync");
                    Assert.Contains(answers.Seen, x => x.Contains("Kaynak proje kökü bulunamadı"));
                }
                Assert.False(File.Exists(Path.Combine(tree, "templates", "PRODUCT.json")));

                // An empty project file is enough to mark the tree as a source root.
                File.WriteAllText(Path.Combine(tree, "RalroRo.csproj"), "<Project />");
                using (var answers = new ModalAnswers(DialogResult.Yes))
                {
                    for (var i = 0; i < 4; i++) Run(main, "HandleSourceDefaultHomeClickAsync");
                    // Four clicks ask nothing; the fifth asks a question naming the tree, and the
                    // Yes answer makes it write the files checked below.
                    Assert.Empty(answers.Seen);
                    Run(main, "HandleSourceDefaultHomeClickAsync");
                    Assert.Contains(answers.Seen, x => x.Contains(tree));
                }
                foreach (var file in new[] { "templates/PRODUCT.json", "templates/BOX.json", "profiles/URUN_SON_KAYDEDILEN_PRINT_PROFILE.json", "profiles/KOLI_SON_KAYDEDILEN_PRINT_PROFILE.json", "profiles/OZEL_DINAMIK_PROFILLER.json", "config/koli-print-order.json", "config/zebra-editor-settings.json" })
                    Assert.True(File.Exists(Path.Combine(tree, file)), file);
                Assert.Equal("PRODUCT", new JsonLabelTemplateRepository().LoadAsync(Path.Combine(tree, "templates", "PRODUCT.json")).GetAwaiter().GetResult().TemplateName);
            });
        }
        finally
        {
            Environment.CurrentDirectory = current;
        }
    }

    [Fact]
    public async Task Print_profile_and_editor_settings_stores_save_then_load_and_refuse_a_profile_without_template()
    {
        var paths = DataPaths();
        var template = await new JsonLabelTemplateRepository().LoadAsync(Path.Combine(AppContext.BaseDirectory, "templates", "BOX.json"));
        var profiles = new ZebraLabelPrintProfileStore(paths);
        Assert.Null(await profiles.LoadAsync(LabelType.Box));
        // FromTemplate takes user, speed 6, darkness 22, direction " r ", grid off and zoom 180.
        await profiles.SaveAsync(ZebraLabelPrintProfile.FromTemplate(template, "Admin", 6, 22, " r ", false, 180));
        var loaded = (await profiles.LoadAsync(LabelType.Box))!;
        // The direction " r " is stored trimmed and upper-cased as "R".
        Assert.Equal((6, 22, "R", false, 180, "BOX"), (loaded.PrintSpeedIps, loaded.Darkness, loaded.PrintDirection, loaded.GridVisible, loaded.ZoomPercent, loaded.Template!.TemplateName));
        Assert.EndsWith("KOLI_SON_KAYDEDILEN_PRINT_PROFILE.json", profiles.GetPath(LabelType.Box));
        // A profile with no template is refused on save; a stored file without one throws
        // InvalidDataException on load.
        await Assert.ThrowsAsync<InvalidOperationException>(() => profiles.SaveAsync(new ZebraLabelPrintProfile { LabelType = LabelType.Product }));
        File.WriteAllText(profiles.GetPath(LabelType.Product), "{ \"labelType\": \"Product\" }");
        await Assert.ThrowsAsync<InvalidDataException>(() => profiles.LoadAsync(LabelType.Product));

        var editor = new ZebraEditorSettingsStore(paths);
        await editor.SaveAsync(new ZebraEditorSettings { PrinterPort = 9119, LastDynamicProfileName = "Profil T", XOffsetMm = 0.5m, AppliedDefaultTemplateVersion = 22 });
        var settings = await editor.LoadAsync();
        Assert.Equal((9119, "Profil T", 0.5m, 22), (settings.PrinterPort, settings.LastDynamicProfileName, settings.XOffsetMm, settings.AppliedDefaultTemplateVersion));
        // Damaged JSON with no .bak copy loads as default settings, with zoom 220.
        File.WriteAllText(editor.FilePath, "{ broken");
        File.Delete(editor.FilePath + ".bak");
        Assert.Equal(220, (await editor.LoadAsync()).ZoomPercent);
    }

    [Fact]
    public async Task Special_profile_store_saves_then_loads_and_leaves_a_damaged_file_to_the_caller()
    {
        var store = new SpecialPrintProfileStore(DataPaths());
        Assert.Empty((await store.LoadDocumentAsync()).Profiles);
        var document = new SpecialPrintProfileDocument { ActiveProfileId = "b" };
        document.Profiles.Add(new SpecialPrintProfile { ProfileId = "a", ProfileName = "Profil A", DataStartRowNumber = 3 });
        document.Profiles.Add(new SpecialPrintProfile { ProfileId = "b", ProfileName = "Profil B", SourceMode = ExcelSourceMode.SeparateFiles });
        await store.SaveDocumentAsync(document);
        var loaded = await store.LoadDocumentAsync();
        Assert.Equal(("b", 2, 3, ExcelSourceMode.SeparateFiles), (loaded.ActiveProfileId, loaded.Profiles.Count, loaded.Profiles[0].DataStartRowNumber, loaded.Profiles[1].SourceMode));
        // A profile whose name is only blank is refused on save.
        document.Profiles.Add(new SpecialPrintProfile { ProfileName = " " });
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveDocumentAsync(document));
        File.WriteAllText(store.FilePath, "{ broken");
        File.Delete(store.FilePath + ".bak");
        // Unlike the editor settings, a damaged profile file throws, and the file is left exactly
        // as it was.
        await Assert.ThrowsAnyAsync<Exception>(() => store.LoadDocumentAsync());
        Assert.Equal("{ broken", File.ReadAllText(store.FilePath));
    }

    [Fact]
    public void Recent_file_store_keeps_the_newest_first_without_duplicates_skips_missing_files_and_clears()
    {
        var store = new RecentFileStore(Path.Combine(_root, "history"));
        var files = Enumerable.Range(0, 17).Select(i => Path.Combine(_root, $"f{i}.csv")).ToList();
        files.ForEach(x => File.WriteAllText(x, "1"));
        // Seventeen files are added, then files[3] is added again and goes to the front without a
        // duplicate, so the list starts f3, f16, f15 and is cut to MaxEntries.
        files.ForEach(store.Add);
        store.Add(files[3]);
        var listed = store.GetExistingFiles();
        Assert.Equal(RecentFileStore.MaxEntries, listed.Count);
        Assert.Equal(new[] { files[3], files[16], files[15] }, listed.Take(3));
        File.Delete(files[16]);
        // A file deleted from disk drops out of the listing.
        Assert.DoesNotContain(files[16], store.GetExistingFiles());
        File.WriteAllText(store.FilePath, "[ broken");
        // An unreadable history file gives an empty list rather than an exception.
        Assert.Empty(store.GetExistingFiles());
        store.Add(files[0]);
        store.Clear();
        Assert.Empty(store.GetExistingFiles());
    }

    // ---- helpers ----

    private static ProductLabelRow SampleProduct()
        => new("9", "01046602569019622152pc>HABCDEF1\u001D93lMeR", "MAR090", "20.05.2026", "19.05.2028");

    /// <summary>Draws the surface and reports (black bars/modules, red warning) inside one element.</summary>
    private static (bool Black, bool Red) Colours(LabelTemplate template, ILabelRow row, string id)
    {
        using var surface = new LabelDesignSurface { Size = new Size(400, 400), ShowGrid = false };
        surface.SetTemplate(template, row);
        // Nothing is selected, so no selection frame is painted into the element's pixels.
        surface.SelectElement(null);
        using var bitmap = new Bitmap(400, 400);
        using (var graphics = Graphics.FromImage(bitmap))
            Call(surface, "OnPaint", new PaintEventArgs(graphics, new Rectangle(0, 0, 400, 400)));
        var rect = (Rectangle)Call(surface, "ElementRect", Call(surface, "GetLabelRectangle"), template.Elements.Single(x => x.Id == id))!;
        var pixels = Pixels(bitmap, rect).ToList();
        // Black means each channel below 40; IsRed needs R above 200 with G and B below 80.
        return (pixels.Any(p => p.R < 40 && p.G < 40 && p.B < 40), pixels.Any(IsRed));
    }

    private static bool IsRed(Color p) => p.R > 200 && p.G < 80 && p.B < 80;

    private static IEnumerable<Color> Pixels(Bitmap bitmap, Rectangle rect)
    {
        // The rectangle is clipped to the bitmap, so an element that reaches past the edge does
        // not throw in GetPixel.
        for (var x = Math.Max(0, rect.Left); x < Math.Min(bitmap.Width, rect.Right); x++)
            for (var y = Math.Max(0, rect.Top); y < Math.Min(bitmap.Height, rect.Bottom); y++)
                yield return bitmap.GetPixel(x, y);
    }

    private ApplicationDataPaths DataPaths()
    {
        // The program's root is the machine data folder; the test points the private root constructor at its own folder.
        var ctor = typeof(ApplicationDataPaths).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null)!;
        // Each call makes a new paths object for the same folder, so everything that uses
        // DataPaths shares one data root.
        return (ApplicationDataPaths)ctor.Invoke(new object[] { Path.Combine(_root, "data-root") });
    }

    /// <summary>
    /// A main window whose stores use the test's data root (the constructor still prepares the
    /// machine root, as every start does), shown and initialised (templates, profiles, surface).
    /// </summary>
    private MainForm OpenMain()
    {
        var main = new MainForm(UserSession.Administrator("Admin"));
        var paths = DataPaths();
        paths.EnsureCreated();
        // Each store the constructor made is replaced by one on the test root before Show, because
        // the data is loaded when the window is shown.
        Set(main, "_dataPaths", paths);
        Set(main, "_appRoot", paths.Root);
        Set(main, "_templatesRoot", paths.TemplatesRoot);
        Set(main, "_recentFiles", new RecentFileStore(paths.HistoryRoot));
        Set(main, "_printStateStore", new PrintStateStore(paths.PrintStateRoot));
        Set(main, "_printAuditStore", new PrintAuditStore(paths.AuditRoot));
        Set(main, "_activeJobStore", new ActivePrintJobStore(paths.RuntimeRoot, paths.JobsRoot));
        Set(main, "_hardwareDeviceStore", new HardwareDeviceStore(paths));
        Set(main, "_koliPrintOrderSettingsStore", new KoliPrintOrderSettingsStore(paths));
        Set(main, "_editorSettingsStore", new ZebraEditorSettingsStore(paths));
        Set(main, "_labelPrintProfileStore", new ZebraLabelPrintProfileStore(paths));
        Set(main, "_specialProfileStore", new SpecialPrintProfileStore(paths));
        // Installed before Show so the window's startup awaits queue on this thread's pump.
        SynchronizationContext.SetSynchronizationContext(Pump.Value);
        main.Show();
        // Startup ends by logging either "Yazıcı yönlendirme" or "Başlatma hatası" (start error);
        // the next line fails the test on the error.
        PumpUntil(() => Log(main).Contains("Yazıcı yönlendirme") || Log(main).Contains("Başlatma hatası"));
        Assert.DoesNotContain("Başlatma hatası", Log(main));
        return main;
    }

    private static string Log(MainForm main) => Get<TextBox>(main, "_logText").Text;

    private static object? Call(object target, string method, params object?[] args)
    {
        SynchronizationContext.SetSynchronizationContext(Pump.Value);
        // A Type target means a static method, invoked with a null instance.
        var type = target as Type ?? target.GetType();
        // Overloads are told apart only by parameter count; Single throws if none or several
        // match.
        var candidates = type.GetMethods(Any).Where(m => m.Name == method && m.GetParameters().Length == args.Length).ToList();
        try
        {
            return candidates.Single().Invoke(target is Type ? null : target, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // The inner exception is thrown so tests see the method's own exception type, as
            // ThrowsAny expects.
            throw ex.InnerException;
        }
    }

    /// <summary>Runs a private async member of the window to its end on this thread.</summary>
    private static void Run(object target, string method, params object?[] args)
    {
        // The private member must return a Task; it is pumped until complete, and GetResult
        // rethrows any failure.
        var task = (Task)Call(target, method, args)!;
        PumpUntil(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The field is looked up on the runtime type; an unknown name throws a NullReferenceException
    /// at the null-forgiving operator.
    /// </summary>
    private static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any)!.GetValue(target)!;

    private static void Set(object target, string field, object value) => target.GetType().GetField(field, Any)!.SetValue(target, value);

    private static IEnumerable<Control> AllControls(Control root)
        => root.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));

    /// <summary>
    /// Answers the modal windows a call opens, from a timer of this thread's message loop: each
    /// PromptTextDialog gets the next reply and OK, a message box is noted (its text) and answered
    /// with the given result; OnWindow may drive any other modal window. A second timer drains the
    /// thread's awaits: a dialog opened by a drained await runs inside that timer's tick, and Mono
    /// fires no timer again while its tick runs, so the answering timer must be another one.
    /// </summary>
    private sealed class ModalAnswers : IDisposable
    {
        /// <summary>
        /// Polls for modal windows every 50 ms.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        private readonly System.Windows.Forms.Timer _drain = new() { Interval = 50 };
        private readonly Queue<string> _replies;
        public List<string> Seen { get; } = new();
        public Func<Form, bool>? OnWindow { get; set; }

        public ModalAnswers(DialogResult messageBoxAnswer, params string[] replies)
        {
            // The reply queue feeds the prompts: every reply is used once, but the last one is
            // repeated for all later prompts.
            _replies = new Queue<string>(replies);
            // Inside a modal loop nothing else drains this thread's queue of awaits.
            _drain.Tick += (_, _) => Pump.Value!.Drain();
            _drain.Start();
            _timer.Tick += (_, _) =>
            {
                // Only the most recently opened visible modal form is handled per tick, which is
                // the one on top.
                foreach (var form in Application.OpenForms.Cast<Form>().Where(x => x.Modal && x.Visible).Reverse().Take(1).ToList())
                {
                    // Mono's modal loop leaves its own context installed; the awaits after the
                    // dialog must come back to this thread's pump.
                    SynchronizationContext.SetSynchronizationContext(Pump.Value);
                    if (form is PromptTextDialog prompt)
                    {
                        Seen.Add(prompt.Text);
                        // With more than one reply left the next one is taken; with one left it is
                        // peeked so it repeats; with none an empty text is entered.
                        AllControls(prompt).OfType<TextBox>().Single(x => x.Name == "RalroRoPromptValue").Text = _replies.Count > 1 ? _replies.Dequeue() : _replies.Count == 1 ? _replies.Peek() : string.Empty;
                        prompt.DialogResult = DialogResult.OK;
                    }
                    else if (form.GetType().Name.Contains("MessageBox"))
                    {
                        // The message text is read from a private msgbox_text field when the form
                        // has one; otherwise the window title is recorded.
                        Seen.Add(form.GetType().GetField("msgbox_text", Any)?.GetValue(form) as string ?? form.Text);
                        form.DialogResult = messageBoxAnswer;
                    }
                    else
                    {
                        // With no OnWindow set, any other modal window stays open.
                        OnWindow?.Invoke(form);
                    }
                }
            };
            _timer.Start();
        }

        public void Dispose()
        {
            // Both timers are disposed, so no answering or draining goes on after the using block.
            _timer.Dispose();
            _drain.Dispose();
        }
    }
}
