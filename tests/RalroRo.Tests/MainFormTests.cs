using System.Windows.Forms;
using RalroRo.Printing.Zebra.Access;
using RalroRo.Printing.Zebra.App;

namespace RalroRo.Tests;

/// <summary>
/// The main window a login opens: built for a session on an STA thread (xvfb-run), it carries the
/// menu bar in the code's order, the design surface, the sequence grid with its columns, the log
/// strip with the remaining-count line and a disabled print button until a job is loaded.
/// </summary>
[Collection("MainWindow")] // one main window at a time: each seeds the machine-wide data root
public sealed class MainFormTests
{
    [Fact]
    public void Main_window_for_a_session_shows_its_menus_design_surface_sequence_grid_and_log()
    {
        StaThread.RunOnSta(() =>
        {
            using var form = new MainForm(UserSession.Administrator("Admin"));
            form.Show();
            Application.DoEvents();

            Assert.Equal(
                new[] { "Profil", "RalroRo AI", "Yardım", "Lisans", "Donanım", "Dosya", "Geçmiş", "Konum Ayarları", "Yazdırma" },
                form.MainMenuStrip!.Items.Cast<ToolStripItem>().Select(x => x.Text).ToArray());
            var controls = AllControls(form).ToList();
            Assert.Single(controls.OfType<LabelDesignSurface>());
            var grid = Assert.Single(controls.OfType<DataGridView>());
            Assert.Equal(
                new[] { "Sıra", "Tip", "Gösterim", "Aralık", "Kaynak No", "Kod", "Yazıcı", "Durum", "Yazdırıldı mı", "Tekrar", "Son Hata" },
                grid.Columns.Cast<DataGridViewColumn>().Select(x => x.HeaderText).ToArray());
            Assert.Contains(controls.OfType<Label>(), x => x.Text == "Yazdırılmamış: -");
            Assert.False(controls.OfType<EliteButton>().Single(x => x.Text == "Yazdır").Enabled);
            Assert.Contains(controls.OfType<TextBox>(), x => x.Multiline && x.ReadOnly);
        });
    }

    private static IEnumerable<Control> AllControls(Control root)
        => root.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));
}
