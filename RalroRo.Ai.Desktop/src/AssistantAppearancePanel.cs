/*
 * Builds a settings form for the assistant's appearance, loads the saved values for one owner, and
 * keeps a live preview in step with the inputs. Each input change runs Preview, which calls Read
 * to validate the whole form into a copy and, on success, replaces _value and redraws the sample.
 * Fill copies _value into the controls under the _loading flag so those writes trigger no
 * previews. Saving re-reads the form, stores it through AssistantAppearanceStorage and hands a
 * copy to the callback, while resetting swaps in a fresh default object.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalroRo.Mes.Contracts;

namespace RalroRo.Ai.Desktop;

public sealed class AssistantAppearancePanel : UserControl
{
    private readonly string _owner;
    private readonly Action<RalroRo.Mes.Contracts.RalroRoAssistantAppearance> _changed;
    private RalroRoAssistantAppearance _value;
    /// <summary>
    /// Keys are names of double-typed properties on RalroRoAssistantAppearance; Fill and Read reach
    /// them by reflection, so each key must match a property exactly.
    /// </summary>
    private readonly Dictionary<string, TextBox> _numbers = new();
    /// <summary>
    /// Keys are names of string color properties, read and written by reflection like the numeric
    /// ones.
    /// </summary>
    private readonly Dictionary<string, TextBox> _colors = new();
    private readonly ComboBox _font = new() { ItemsSource = new[] { "Segoe UI", "Arial", "Verdana", "Tahoma" } };
    private readonly ComboBox _corner = new() { ItemsSource = new[] { "Sağ alt", "Sol alt" } };
    private readonly CheckBox _bold = new() { Content = "Kalın yazı" };
    private readonly Border _preview = new() { CornerRadius = new CornerRadius(12), Padding = new Thickness(14), MinHeight = 200, Margin = new Thickness(12) };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };
    /// <summary>
    /// Set while the code writes into the controls itself, so their change handlers skip previewing
    /// and the orientation handler skips its swap.
    /// </summary>
    private bool _loading;

    public AssistantAppearancePanel(string owner, Action<RalroRo.Mes.Contracts.RalroRoAssistantAppearance> changed)
    {
        _owner = owner;
        _changed = changed;
        _value = AssistantAppearanceStorage.Load(owner);
        Tag = "ai-ignore-context";
        var panel = new StackPanel { Margin = new Thickness(12), MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Left };
        var form = new StackPanel();
        foreach (var item in new[] { ("Width", "Pencere eni"), ("Height", "Pencere boyu"), ("FontSize", "Yazı boyutu"), ("BubbleDiameter", "Baloncuk çapı"), ("EdgeGap", "Kenar boşluğu") })
        {
            var box = new TextBox { Padding = new Thickness(6), Margin = new Thickness(2), MinWidth = 125 };
            _numbers[item.Item1] = box; AddRow(form, item.Item2, box);
            box.TextChanged += (_, _) => Preview();
        }
        // Starts on the second entry only when stored width exceeds height; it is set before the
        // handler is attached, so it raises no swap.
        var orientation = new ComboBox { ItemsSource = new[] { "Dikey", "Yatay" }, SelectedIndex = _value.Width > _value.Height ? 1 : 0 };
        orientation.SelectionChanged += (_, _) =>
        {
            if (_loading)
                return;
            var width = _numbers["Width"].Text;
            var height = _numbers["Height"].Text;
            if (double.TryParse(width, out var currentWidth) &&
                double.TryParse(height, out var currentHeight) &&
                orientation.SelectedIndex == 1 != currentWidth > currentHeight)
            {
                // Suppresses the two TextChanged previews mid-swap; a single Preview follows once
                // both boxes hold their new values.
                _loading = true;
                _numbers["Width"].Text = height;
                _numbers["Height"].Text = width;
                _loading = false;
                Preview();
            }
        };
        AddRow(form, "Yerleşim", orientation);
        AddRow(form, "Yazı tipi", _font); AddRow(form, "Konum", _corner); form.Children.Add(_bold);
        foreach (var item in new[] { ("HeaderColor", "Başlık rengi"), ("BackgroundColor", "Arka plan"), ("TextColor", "Yazı rengi"), ("UserMessageColor", "Sizin mesajınız"), ("AssistantMessageColor", "Asistan mesajı"), ("BubbleColor", "Baloncuk rengi") })
        {
            var box = new TextBox { Padding = new Thickness(6), Margin = new Thickness(2), ToolTip = "#RRGGBB", MaxLength = 7 };
            _colors[item.Item1] = box; AddRow(form, item.Item2, box);
            box.TextChanged += (_, _) => Preview();
        }
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var save = new Button { Content = "Kaydet", Padding = new Thickness(18, 7, 18, 7), Margin = new Thickness(3) };
        var reset = new Button { Content = "Varsayılana dön", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(3) };
        // Read runs first so only a valid form is saved; the callback gets a copy, so whatever it
        // does to it cannot alter _value.
        save.Click += (_, _) => { if (Read()) { AssistantAppearanceStorage.Save(_owner, _value); _changed(Clone(_value)); _message.Text = "Görünüm kaydedildi."; } };
        // Fill writes the defaults into the controls, then Preview validates them back into
        // _value.
        reset.Click += (_, _) => { _value = new(); Fill(); Preview(); };
        buttons.Children.Add(save); buttons.Children.Add(reset); form.Children.Add(buttons); form.Children.Add(_message);
        _font.SelectionChanged += (_, _) => Preview(); _corner.SelectionChanged += (_, _) => Preview(); _bold.Checked += (_, _) => Preview(); _bold.Unchecked += (_, _) => Preview();
        panel.Children.Add(form); panel.Children.Add(new Expander { Header = "Önizlemeyi göster", Content = _preview, Margin = new Thickness(0, 12, 0, 0) });
        Content = panel; Fill(); Preview();
    }

    /// <summary>
    /// Deep copy by JSON round trip; only members the serializer both writes and reads survive.
    /// </summary>
    private static RalroRo.Mes.Contracts.RalroRoAssistantAppearance Clone(RalroRo.Mes.Contracts.RalroRoAssistantAppearance value) => JsonSerializer.Deserialize<RalroRo.Mes.Contracts.RalroRoAssistantAppearance>(JsonSerializer.Serialize(value))!;
    /// <summary>
    /// The label sits in a fixed 150-pixel column and the input fills the rest.
    /// </summary>
    private static void AddRow(Panel host, string label, UIElement input) { var g = new Grid { Margin = new Thickness(0, 3, 0, 3) }; g.ColumnDefinitions.Add(new() { Width = new GridLength(150) }); g.ColumnDefinitions.Add(new()); g.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }); Grid.SetColumn(input, 1); g.Children.Add(input); host.Children.Add(g); }
    private void Fill()
    {
        _loading = true;
        // Numbers are formatted with the current culture, matching how Read parses them, so values
        // round-trip with the local decimal separator.
        foreach (var item in _numbers) item.Value.Text = Convert.ToString(typeof(RalroRoAssistantAppearance).GetProperty(item.Key)!.GetValue(_value), CultureInfo.CurrentCulture);
        foreach (var item in _colors) item.Value.Text = (string)typeof(RalroRoAssistantAppearance).GetProperty(item.Key)!.GetValue(_value)!;
        // A font not in the list leaves no selection, which Read turns into Segoe UI; any Corner
        // other than left selects the first entry.
        _font.SelectedItem = _value.FontFamily; _corner.SelectedIndex = _value.Corner == "left" ? 1 : 0; _bold.IsChecked = _value.Bold;
        _loading = false;
    }
    private bool Read()
    {
        // Fields are written into a copy, so an error partway through leaves _value unchanged.
        var data = Clone(_value);
        // NaN and infinity are rejected as well as unparsable text, since TryParse can yield them.
        foreach (var item in _numbers) { if (!double.TryParse(item.Value.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number) || double.IsNaN(number) || double.IsInfinity(number)) { _message.Text = "Ölçü alanlarına geçerli sayı yazın."; return false; } typeof(RalroRoAssistantAppearance).GetProperty(item.Key)!.SetValue(data, number); }
        // Requires exactly a hash and six hex digits: #1A2B3C passes, while #FFF or 1A2B3C fail.
        foreach (var item in _colors) { if (!Regex.IsMatch(item.Value.Text, "^#[0-9a-fA-F]{6}$")) { _message.Text = "Rengi #RRGGBB biçiminde yazın."; return false; } typeof(RalroRoAssistantAppearance).GetProperty(item.Key)!.SetValue(data, item.Value.Text); }
        // This is the only place _value changes; the result goes through Normalize before it is
        // stored.
        data.FontFamily = _font.SelectedItem as string ?? "Segoe UI"; data.Corner = _corner.SelectedIndex == 1 ? "left" : "right"; data.Bold = _bold.IsChecked == true; _value = data.Normalize(); return true;
    }
    private void Preview()
    {
        SolidColorBrush Color(string value) => new((System.Windows.Media.Color)ColorConverter.ConvertFromString(value));
        // When Read fails it has already written its error message, so returning keeps that
        // visible; on success the message is cleared, and every color string has passed the
        // #RRGGBB check.
        if (_loading || !Read()) return; _message.Text = ""; _preview.Background = Color(_value.BackgroundColor); _preview.VerticalAlignment = VerticalAlignment.Top;
        // The sample is rebuilt from scratch on each call rather than updated in place.
        var stack = new StackPanel(); stack.Children.Add(new TextBlock { Text = "Önizleme · RalroRo Asistan", FontWeight = FontWeights.Bold, Foreground = Color(_value.HeaderColor), Margin = new Thickness(4, 4, 4, 16) });
        foreach (var (text, color) in new[] { ("Üretim raporunu nereden açarım?", _value.UserMessageColor), ("İlgili ekranı birlikte açıp tarih aralığını kontrol edebiliriz.", _value.AssistantMessageColor) })
            stack.Children.Add(new Border { Background = Color(color), CornerRadius = new CornerRadius(10), Margin = new Thickness(4), Padding = new Thickness(12), Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Color(_value.TextColor), FontSize = _value.FontSize, FontFamily = new FontFamily(_value.FontFamily), FontWeight = _value.Bold ? FontWeights.SemiBold : FontWeights.Normal } });
        // Half the diameter as the radius makes a circle, so 60 gives 30; the alignment follows
        // the chosen corner.
        stack.Children.Add(new Border { Background = Color(_value.BubbleColor), Width = _value.BubbleDiameter, Height = _value.BubbleDiameter, CornerRadius = new CornerRadius(_value.BubbleDiameter / 2), HorizontalAlignment = _value.Corner == "left" ? HorizontalAlignment.Left : HorizontalAlignment.Right, Margin = new Thickness(8), Child = new TextBlock { Text = "JT", Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
        _preview.Child = stack;
    }
}
