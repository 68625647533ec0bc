/*
 * Splits a print origin in dots into home, left-shift and label-top values. Negative X moves into
 * ShiftLeft and negative Y into LabelTop, and values outside the command limits are rejected.
 */
namespace RalroRo.Printing.Zebra.Printing;

public sealed record ZplOriginCommands(int HomeX, int HomeY, int ShiftLeft, int LabelTop)
{
    public static ZplOriginCommands Create(int originX, int originY, int mediaLabelTop)
    {
        var homeX = Math.Max(0, originX);
        var homeY = Math.Max(0, originY);
        var shiftLeft = -(long)Math.Min(0, originX);
        // The arithmetic uses long, so negating int.MinValue cannot overflow. With originX -30,
        // HomeX is 0 and ShiftLeft is 30. With originY -20 and mediaLabelTop 10, LabelTop is -10.
        var effectiveLabelTop = (long)mediaLabelTop + Math.Min(0, originY);

        if (homeX > 32000 || homeY > 32000 || shiftLeft > 9999)
        {
            throw new InvalidOperationException("Baskı başlangıcı etiket komut sınırını aşıyor. Tuval / Baskı 0 Noktası ayarını kontrol edin.");
        }

        // The ±120 limit is checked after the media top and the negative Y have been combined, so
        // two in-range parts can still be rejected together.
        if (effectiveLabelTop is < -120 or > 120)
        {
            throw new InvalidOperationException(
                "Dikey başlangıç düzeltmesi etiket komutunun -120 / +120 nokta sınırını aşıyor. " +
                "Medya/sensör başlangıcını kontrol edin; değer yazıcıya gönderilmedi.");
        }

        return new ZplOriginCommands(homeX, homeY, (int)shiftLeft, (int)effectiveLabelTop);
    }
}
