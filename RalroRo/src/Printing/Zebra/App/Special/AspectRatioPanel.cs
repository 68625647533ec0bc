namespace RalroRo.Printing.Zebra.App.Special;

/// <summary>
/// Centers a white card of a fixed width:height ratio under a caption line. Docked children fill
/// the card: the panel keeps its Padding equal to the space around the card.
/// </summary>
public sealed class AspectRatioPanel : Panel
{
    private float _aspectRatio = 1f;
    private string _caption = string.Empty;
    private int _cardPadding;
    private int _captionHeight;

    public AspectRatioPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    /// <summary>
    /// Width divided by height; values of zero or less count as 1 (a square).
    /// </summary>
    public float AspectRatio
    {
        get => _aspectRatio;
        set { _aspectRatio = value > 0f ? value : 1f; UpdateCard(); }
    }

    public string Caption
    {
        get => _caption;
        set { _caption = value ?? string.Empty; Invalidate(); }
    }

    public int CardPadding
    {
        get => _cardPadding;
        set { _cardPadding = Math.Max(0, value); UpdateCard(); }
    }

    public int CaptionHeight
    {
        get => _captionHeight;
        set { _captionHeight = Math.Max(0, value); UpdateCard(); }
    }

    /// <summary>
    /// The largest rectangle of the ratio that fits below the caption, centered. Example: 500x324
    /// with a 24 caption and ratio 1.5 gives a 450x300 card at (25, 24).
    /// </summary>
    public Rectangle CardBounds
    {
        get
        {
            var available = new Rectangle(0, _captionHeight, Math.Max(0, ClientSize.Width), Math.Max(0, ClientSize.Height - _captionHeight));
            var width = available.Width;
            var height = (int)Math.Round(width / _aspectRatio);
            if (height > available.Height)
            {
                height = available.Height;
                width = (int)Math.Round(height * _aspectRatio);
            }

            return new Rectangle(available.X + (available.Width - width) / 2, available.Y + (available.Height - height) / 2, width, height);
        }
    }

    protected override void OnResize(EventArgs eventargs)
    {
        UpdateCard();
        base.OnResize(eventargs);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var card = CardBounds;
        if (_captionHeight > 0 && _caption.Length > 0)
        {
            TextRenderer.DrawText(e.Graphics, _caption, Font, new Rectangle(card.X, 0, Math.Max(card.Width, 1), _captionHeight), Color.FromArgb(70, 80, 95), TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        if (card.Width > 0 && card.Height > 0)
        {
            e.Graphics.FillRectangle(Brushes.White, card);
            using var pen = new Pen(Color.FromArgb(190, 198, 210));
            e.Graphics.DrawRectangle(pen, card.X, card.Y, card.Width - 1, card.Height - 1);
        }
    }

    private void UpdateCard()
    {
        var card = CardBounds;
        var padding = new Padding(
            card.Left + _cardPadding,
            card.Top + _cardPadding,
            Math.Max(0, ClientSize.Width - card.Right) + _cardPadding,
            Math.Max(0, ClientSize.Height - card.Bottom) + _cardPadding);
        // Setting an equal Padding would still relayout, so it is only assigned when it changes.
        if (Padding != padding)
        {
            Padding = padding;
        }

        Invalidate();
    }
}
