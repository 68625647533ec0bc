using ZXing.OneD;

namespace RalroRo.Printing.Zebra.App;

/// <summary>
/// Screen preview of a Code 128 barcode, drawn from the same ZXing module pattern a printer would
/// receive, with the value under the bars when humanReadable is set.
/// </summary>
internal static class Code128PreviewRenderer
{
    public static void Draw(Graphics graphics, Rectangle rect, string value, bool humanReadable)
    {
        graphics.FillRectangle(Brushes.White, rect);
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        var state = graphics.Save();
        graphics.SetClip(rect);
        try
        {
            var text = value ?? string.Empty;
            var textHeight = humanReadable ? Math.Max(8, Math.Min(18, rect.Height / 4)) : 0;
            var barsHeight = rect.Height - textHeight;
            if (text.Length == 0 || barsHeight <= 2)
            {
                graphics.DrawRectangle(Pens.Gray, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                return;
            }

            var modules = new Code128Writer().encode(text);
            // One module width for every bar keeps the ratios right; the symbol is centered in
            // whatever width is left over.
            var moduleWidth = rect.Width / (float)modules.Length;
            var x0 = rect.X + (rect.Width - moduleWidth * modules.Length) / 2f;
            for (var i = 0; i < modules.Length; i++)
            {
                if (modules[i])
                {
                    graphics.FillRectangle(Brushes.Black, x0 + i * moduleWidth, rect.Y, moduleWidth, barsHeight);
                }
            }

            if (humanReadable)
            {
                using var font = new Font("Consolas", textHeight * 0.75f, FontStyle.Regular, GraphicsUnit.Pixel);
                TextRenderer.DrawText(graphics, text, font, new Rectangle(rect.X, rect.Y + barsHeight, rect.Width, textHeight), Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }
        catch (Exception ex)
        {
            // A value Code 128 cannot carry is shown as a red box with the reason, like the
            // DataMatrix preview does.
            using var pen = new Pen(Color.Red, 1f);
            graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
            using var font = new Font("Segoe UI", 7f, FontStyle.Bold);
            TextRenderer.DrawText(graphics, "Code128 üretilemedi\n" + ex.Message, font, rect, Color.Red, TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        finally
        {
            graphics.Restore(state);
        }
    }
}
