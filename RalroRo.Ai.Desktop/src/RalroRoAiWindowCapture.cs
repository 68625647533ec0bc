/*
 * Builds a privacy-filtered snapshot of a desktop window's visible fields, buttons and headings
 * for an assistant, and can briefly highlight one field that a guide step names. Capture and Wpf
 * pick the window to read through SourceWindow. They then either reuse a recent JSON snapshot the
 * window published in its Tag or walk the visual tree, and Stamp and Seal attach window identity
 * and a content hash. ShowFieldAsync compares that hash and identity with a fresh capture before
 * and after layout, and returns false instead of highlighting when they differ. WinForms walks a
 * Form's controls the same way but adds no identity or hash.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Collections.Generic;
using RalroRo.Mes.Contracts;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace RalroRo.Ai.Desktop;

public static class RalroRoAiWindowCapture
{
    /// <summary>
    /// Names, labels, field ids and text matching this case-insensitive pattern are left out of
    /// snapshots and out of the highlight search; the ".?" lets forms such as "apikey", "api_key"
    /// and "api key" all match.
    /// </summary>
    static readonly Regex Private = new("password|parola|şifre|sifre|token|secret|credential|private.?key|api.?key|connection.?string", RegexOptions.IgnoreCase);

    /// <summary>
    /// Per-window state: Instance is a random id kept for as long as the window lives in the table,
    /// while Screen and Title stay empty until SetPage sets them, so Stamp falls back to the
    /// window's type name.
    /// </summary>
    sealed class WindowIdentity
    {
        internal string Instance = Guid.NewGuid().ToString("N");
        internal string Screen = "", Title = "";
    }
    /// <summary>
    /// Generated id for elements that have neither an automation id nor a Name; it is random, so it
    /// stays the same only while the element object is alive.
    /// </summary>
    sealed class FieldIdentity
    {
        internal readonly string Id = "observed-" + Guid.NewGuid().ToString("N");
    }
    /// <summary>
    /// Draws a 3-pixel blue rounded frame 3 pixels outside the element; it is not hit-testable, so
    /// clicks still reach the field underneath.
    /// </summary>
    sealed class FieldHighlight : Adorner
    {
        internal FieldHighlight(UIElement element) : base(element) { IsHitTestVisible = false; }
        protected override void OnRender(DrawingContext drawing)
        { var bounds = new Rect(AdornedElement.RenderSize); bounds.Inflate(3, 3); drawing.DrawRoundedRectangle(null, new Pen(Brushes.DodgerBlue, 3), bounds, 4, 4); }
    }
    // The WPF-typed tables live in a nested holder, so the WinForms path (run where WPF is absent,
    // e.g. Mono) never loads WPF types when this class's static fields are set up.
    static class WpfTables
    {
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, WindowIdentity> Identity = new();
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, FieldIdentity> FieldIds = new();
    }
    static System.Runtime.CompilerServices.ConditionalWeakTable<Window, WindowIdentity> Identity => WpfTables.Identity;
    static System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, FieldIdentity> FieldIds => WpfTables.FieldIds;
    /// <summary>
    /// Uses the automation id, then Name, each cut to 100 characters, and only when both are empty
    /// issues a weak-table id. That lets Wpf and ShowFieldAsync compute the same id for the same
    /// element. Elements that share a Name share an id, which is why ShowFieldAsync requires
    /// exactly one match.
    /// </summary>
    static string FieldId(FrameworkElement element)
    {
        var automationId = Text(System.Windows.Automation.AutomationProperties.GetAutomationId(element), 100);
        if (automationId.Length == 0) automationId = Text(element.Name, 100);
        return automationId.Length > 0 ? automationId : FieldIds.GetValue(element, _ => new FieldIdentity()).Id;
    }
    public static void SetPage(Window window, string screen, string title)
    { var identity = Identity.GetOrCreateValue(window); identity.Screen = screen; identity.Title = title; }
    /// <summary>
    /// Depth-first, collects each visible owned window, skipping assistant windows and everything
    /// they own. It prefers the last active one, then the last one visited, else root. Example:
    /// root owns A, and A owns B; with none active the candidates are [A, B], so B is returned.
    /// </summary>
    public static Window SourceWindow(Window root)
    {
        var candidates = new List<Window>();
        void Visit(Window window)
        {
            foreach (Window owned in window.OwnedWindows) if (owned.IsVisible && !IsAssistant(owned)) { candidates.Add(owned); Visit(owned); }
        }
        Visit(root);
        return candidates.LastOrDefault(w => w.IsActive) ?? candidates.LastOrDefault() ?? root;
    }
    /// <summary>
    /// Assistant windows are recognised by their runtime type name only.
    /// </summary>
    static bool IsAssistant(Window w) => w.GetType().Name is "AssistantChatWindow" or "RalroRoAiWpfWindow" or "TekParkurLocalAiWindow";
    public static RalroRoAiWindowSnapshot Capture(Window root, string product, string track, string job)
    {
        // Wpf returns null for a null or hidden root, which turns into this exception.
        var result = Wpf(root) ?? throw new InvalidOperationException("Pencere bilgisi alınamadı.");
        result.ProductId = product; result.PlatformId = "windows"; result.SelectedTrackId = track; result.SelectedJobId = job;
        return Seal(result);
    }
    /// <summary>
    /// The hash is taken with the revision blanked and the time at default, so identical content
    /// gives the same ContextRevision whenever it is captured; the time is filled in only
    /// afterwards.
    /// </summary>
    static RalroRoAiWindowSnapshot Seal(RalroRoAiWindowSnapshot result)
    {
        result.ContextRevision = ""; result.ObservedAtUtc = default;
        result.ContextRevision = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(result)))).ToLowerInvariant();
        result.ObservedAtUtc = DateTimeOffset.UtcNow;
        return result;
    }
    /// <summary>
    /// ParentWindowId is the owner's instance id, created if the owner has none yet. A SetPage
    /// title replaces the captured title unless the route contains "canvas". The snapshot is sealed
    /// again because these identity fields change the hash.
    /// </summary>
    static RalroRoAiWindowSnapshot Stamp(RalroRoAiWindowSnapshot result, Window window)
    {
        var identity = Identity.GetOrCreateValue(window); result.WindowInstanceId = identity.Instance;
        result.ParentWindowId = window.Owner is null ? "" : Identity.GetOrCreateValue(window.Owner).Instance;
        result.SourceScreenId = window.GetType().Name; result.ScreenId = identity.Screen.Length > 0 ? identity.Screen : window.GetType().Name;
        if (identity.Title.Length > 0 && !result.Route.Contains("canvas", StringComparison.OrdinalIgnoreCase)) result.Title = identity.Title;
        result.AppVersion = window.GetType().Assembly.GetName().Version?.ToString(3) ?? "";
        return Seal(result);
    }

    /// <summary>
    /// Collapses each run of whitespace to one space, trims, and cuts to max characters; null
    /// becomes empty. Example: "  a\n\t b " gives "a b".
    /// </summary>
    static string Text(string? text, int max = 160)
    {
        var value = Regex.Replace(text ?? "", "\\s+", " ").Trim();
        return value.Length <= max ? value : value[..max];
    }
    public static RalroRoAiWindowSnapshot? Wpf(Window window)
    {
        if (window is null || !window.IsVisible) return null;
        window = SourceWindow(window);
        // Only the chosen source window is checked for a published snapshot.
        foreach (var candidate in new[] { window })
        {
            // A window may store its own snapshot as JSON after this prefix. It is used only if
            // observed less than 10 seconds ago and no more than 2 seconds in the future;
            // otherwise, or on malformed JSON, the tree walk below runs.
            if (candidate.Tag is string tag && tag.StartsWith("ralroro.ai.window:", StringComparison.Ordinal))
            {
                try
                {
                    var parsed = JsonSerializer.Deserialize<RalroRoAiWindowSnapshot>(tag["ralroro.ai.window:".Length..], new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (parsed is not null && DateTimeOffset.UtcNow - parsed.ObservedAtUtc < TimeSpan.FromSeconds(10) && parsed.ObservedAtUtc <= DateTimeOffset.UtcNow.AddSeconds(2))
                    {
                        // Truncated is set when either published list already holds 80 or more
                        // entries; fields with private labels are removed and coverage is marked
                        // partial.
                        parsed.Title = Text(candidate.Title); parsed.Truncated |= parsed.Fields.Length >= 80 || parsed.Actions.Length >= 80;
                        parsed.Fields = [.. parsed.Fields.Where(f => !Private.IsMatch(f.Label)).Take(80)]; parsed.Coverage = "PARTIAL";
                        parsed.CoverageReason = "Mevcut Tuval gözlemi; bildirilmeyen alanlar ve nedenler bilinmiyor.";
                        return Stamp(parsed, window);
                    }
                }
                catch (System.Text.Json.JsonException) { }
            }
        }
        // Route is the window's type name, which Stamp later checks for "canvas".
        var result = new RalroRoAiWindowSnapshot { Title = Text(window.Title), Route = window.GetType().Name, ObservedAtUtc = DateTimeOffset.UtcNow };
        var fields = new List<RalroRoAiWindowField>(); var actions = new List<RalroRoAiWindowAction>(); var sections = new HashSet<string>(); var visited = 0;
        void Walk(DependencyObject item)
        {
            // After 6000 visited nodes each further node is skipped and the snapshot is marked
            // truncated.
            if (++visited > 6000) { result.Truncated = true; return; }
            // Data grids are not descended into; only a coverage reason is recorded for them.
            if (item is DataGrid) { result.CoverageReason = "Tablo satırları ve ham ürün kodları gözleme alınmadı."; return; }
            if (item is FrameworkElement element)
            {
                // Hidden elements, password boxes, private names and the two opt-out tags end the
                // walk for their whole subtree.
                if (!element.IsVisible || item is PasswordBox || Private.IsMatch(element.Name) || element.Tag as string is "ai-private" or "ai-ignore-context") return;
                var label = Text(System.Windows.Automation.AutomationProperties.GetName(element));
                if (label.Length == 0) label = Text(element.Name, 100);
                var fieldId = FieldId(element);
                if (Private.IsMatch(label) || Private.IsMatch(fieldId)) return;
                // Buttons other than toggles become actions only when they have string content or
                // an automation name. Like toggles and text blocks, they are still descended, so
                // text nested inside them is read too.
                if (element is ButtonBase button && element is not ToggleButton)
                {
                    var name = Text((button.Content as string) ?? System.Windows.Automation.AutomationProperties.GetName(element), 100);
                    if (name.Length > 0) actions.Add(new RalroRoAiWindowAction { ActionId = fieldId, Label = name, Enabled = element.IsEnabled });
                }
                else if (element is ToggleButton toggle)
                    fields.Add(new RalroRoAiWindowField { FieldId = fieldId, Label = Text((toggle.Content as string) ?? label, 100), Value = toggle.IsChecked == true ? "Açık" : "Kapalı", Enabled = element.IsEnabled });
                else if (element is ComboBox combo)
                {
                    // For ContentControl items the shown content is used instead of the item's
                    // ToString; an empty selection adds no field.
                    var selected = Text(combo.SelectedItem is ContentControl cc ? cc.Content?.ToString() : combo.SelectedItem?.ToString());
                    if (selected.Length > 0) fields.Add(new RalroRoAiWindowField { FieldId = fieldId, Label = label, Value = selected, Enabled = element.IsEnabled });
                    return;
                }
                else if (element is TextBox textBox)
                {
                    // Only text that parses as a number in the current culture, or a box tagged
                    // "ai-value", is copied; any other text is reduced to a filled or empty
                    // marker.
                    var numeric = double.TryParse(textBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out _) || Equals(element.Tag, "ai-value");
                    fields.Add(new RalroRoAiWindowField
                    {
                        FieldId = fieldId, Label = label, Value = numeric ? Text(textBox.Text) : textBox.Text.Length > 0 ? "Doldurulmuş" : "Boş",
                        Enabled = element.IsEnabled && !textBox.IsReadOnly, DisabledReason = textBox.IsReadOnly ? "Salt okunur" : "", ValidationMessage = Validation.GetHasError(textBox) ? Text(Validation.GetErrors(textBox).FirstOrDefault()?.ErrorContent?.ToString()) : ""
                    });
                    return;
                }
                else if (element is TextBlock block)
                {
                    var text = Text(block.Text);
                    if (text.Length > 0 && !Private.IsMatch(text))
                    {
                        // Text at weight 600 or more becomes a section heading. Other text becomes
                        // a field unless a field already has that value, so text equal to a
                        // collected value is not added twice.
                        if (block.FontWeight.ToOpenTypeWeight() >= 600) sections.Add(text);
                        else if (!fields.Any(f => f.Value == text)) fields.Add(new RalroRoAiWindowField { Label = "Ekran bilgisi", Value = text, Enabled = true });
                    }
                }
            }
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++) Walk(VisualTreeHelper.GetChild(item, i));
        }
        Walk(window);
        // Keeps at most 80 fields, 80 actions and 30 sections, and flags truncation when more were
        // collected.
        result.Truncated |= fields.Count > 80 || actions.Count > 80 || sections.Count > 30;
        result.Fields = [.. fields.Take(80)]; result.Actions = [.. actions.Take(80)]; result.Sections = [.. sections.Take(30)];
        return Stamp(result, window);
    }
    public static async Task<bool> ShowFieldAsync(Window root, RalroRoAssistantGuideStep step, Func<RalroRoAiWindowSnapshot> capture, Func<bool> authorized, CancellationToken cancellation)
    {
        // Current re-captures the window and requires authorization, a SHOW_FIELD step with a
        // field id that has not expired, and the same window instance, revision, track and screen,
        // with exactly one field carrying the id. Cancellation throws here.
        bool Current() { cancellation.ThrowIfCancellationRequested(); if (!authorized() || step.Kind != "SHOW_FIELD" || step.FieldId.Length == 0 || step.ExpiresAtUtc <= DateTimeOffset.UtcNow) return false; var now = capture(); return now.WindowInstanceId == step.WindowInstanceId && now.ContextRevision == step.ContextRevision && now.SelectedTrackId == step.TrackId && now.ScreenId == step.ScreenId && now.Fields.Count(x => x.FieldId == step.FieldId) == 1; }
        if (!Current()) return false;
        // Returns true only once a highlight has been added.
        var window = SourceWindow(root); var targets = new List<FrameworkElement>(); var visited = 0;
        void Find(DependencyObject item)
        {
            // Find uses skip rules like Walk's and stops at text boxes, combo boxes and toggle
            // buttons, the only kinds it can target.
            if (++visited > 6000 || item is DataGrid or PasswordBox) return;
            if (item is FrameworkElement candidate)
            {
                if (!candidate.IsVisible || Private.IsMatch(candidate.Name + " " + System.Windows.Automation.AutomationProperties.GetName(candidate)) || candidate.Tag is "ai-private" or "ai-ignore-context") return;
                if (candidate is TextBox or ComboBox or ToggleButton)
                {
                    if (FieldId(candidate) == step.FieldId) targets.Add(candidate);
                    return;
                }
            }
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++) Find(VisualTreeHelper.GetChild(item, i));
        }
        Find(window);
        if (targets.Count != 1) return false;
        var target = targets[0];
        target.BringIntoView();
        // Waiting at Loaded priority lets the scroll from BringIntoView and layout finish before
        // size and visibility are checked again.
        await target.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded, cancellation);
        // Everything is checked again because the content or the source window may have changed
        // during the await.
        if (!Current() || !target.IsVisible || SourceWindow(root) != window || target.ActualWidth <= 0 || target.ActualHeight <= 0) return false;
        var layer = AdornerLayer.GetAdornerLayer(target);
        if (layer is null) return false;
        var highlight = new FieldHighlight(target);
        layer.Add(highlight);
        // The timer stops itself and removes the highlight after 4 seconds.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += (_, _) => { timer.Stop(); layer.Remove(highlight); };
        timer.Start();
        return true;
    }

    /// <summary>
    /// Captures a Form with the same 6000-node, 80-item and 30-section limits. It sets no field or
    /// action ids and does not call Stamp or Seal, so identity fields and ContextRevision are left
    /// unset.
    /// </summary>
    public static RalroRoAiWindowSnapshot? WinForms(System.Windows.Forms.Form window)
    {
        if (window is null || !window.Visible) return null;
        var result = new RalroRoAiWindowSnapshot { Title = Text(window.Text), Route = window.GetType().Name, ObservedAtUtc = DateTimeOffset.UtcNow };
        var fields = new List<RalroRoAiWindowField>(); var actions = new List<RalroRoAiWindowAction>(); var sections = new HashSet<string>(); var visited = 0;
        void Walk(System.Windows.Forms.Control c)
        {
            if (++visited > 6000) { result.Truncated = true; return; }
            // A hidden control, a private name or the "ai-private" tag skips the control and all
            // its children.
            if (!c.Visible || Private.IsMatch(c.Name) || Equals(c.Tag, "ai-private")) return;
            var label = Text(c.AccessibleName ?? c.Name, 100);
            if (Private.IsMatch(label)) return;
            if (c is System.Windows.Forms.TextBox textBox)
            {
                // Masked text boxes are skipped entirely.
                if (textBox.UseSystemPasswordChar || textBox.PasswordChar != '\0') return;
                var numeric = double.TryParse(textBox.Text, out _) || Equals(c.Tag, "ai-value");
                fields.Add(new RalroRoAiWindowField { Label = label, Value = numeric ? Text(textBox.Text) : textBox.Text.Length > 0 ? "Doldurulmuş" : "Boş", Enabled = c.Enabled && !textBox.ReadOnly });
                return;
            }
            else if (c is System.Windows.Forms.Button)
                actions.Add(new RalroRoAiWindowAction { Label = Text(c.Text, 100), Enabled = c.Enabled });
            else if (c is System.Windows.Forms.CheckBox check)
                fields.Add(new RalroRoAiWindowField { Label = Text(c.Text, 100), Value = check.Checked ? "Açık" : "Kapalı", Enabled = c.Enabled });
            else if (c is System.Windows.Forms.ComboBox or System.Windows.Forms.NumericUpDown)
                fields.Add(new RalroRoAiWindowField { Label = label, Value = Text(c.Text), Enabled = c.Enabled });
            else if (c is System.Windows.Forms.GroupBox or System.Windows.Forms.TabPage)
                sections.Add(Text(c.Text, 100));
            else if (c is System.Windows.Forms.Label && c.Text.Length > 0 && !Private.IsMatch(c.Text))
                fields.Add(new RalroRoAiWindowField { Label = "Ekran bilgisi", Value = Text(c.Text), Enabled = true });
            // Every control that reaches here is descended into; text boxes returned earlier.
            foreach (System.Windows.Forms.Control child in c.Controls) Walk(child);
        }

        Walk(window);
        result.Truncated |= fields.Count > 80 || actions.Count > 80;
        result.Fields = [.. fields.Take(80)]; result.Actions = [.. actions.Take(80)]; result.Sections = [.. sections.Take(30)];
        return result;
    }
}
