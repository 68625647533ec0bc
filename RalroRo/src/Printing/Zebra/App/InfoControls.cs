namespace RalroRo.Printing.Zebra.App;

/// <summary>
/// Explanatory text block. The title names the block for screen readers and is the heading of the
/// tooltip that repeats the text when it does not fit.
/// </summary>
public sealed class InfoLabel : Label
{
    private readonly ToolTip _toolTip = new() { ShowAlways = true };

    public InfoLabel(string title)
    {
        Title = title ?? string.Empty;
        AccessibleName = Title;
        _toolTip.ToolTipTitle = Title;
    }

    public string Title { get; }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        AccessibleDescription = Text;
        _toolTip.SetToolTip(this, Text);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>
/// Small "i" button that shows a help text in a message box.
/// </summary>
public static class InfoButton
{
    public static Button Create(string title, string text)
    {
        var button = new Button
        {
            Text = "ⓘ " + title,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(22, 105, 205),
            AccessibleName = title,
            AccessibleDescription = text,
            Anchor = AnchorStyles.Left,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => MessageBox.Show(button.FindForm(), text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return button;
    }
}
