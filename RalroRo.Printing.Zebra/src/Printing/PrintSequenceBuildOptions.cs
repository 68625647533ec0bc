/*
 * Holds the settings for building a print sequence, with defaults of 12 for KoliIcerigi, BoxFirst
 * ordering, explicit box rows on and one copy. Validate throws ArgumentOutOfRangeException on the
 * first bad value it finds.
 */
using System;
using RalroRo.Printing.Zebra.Models;

namespace RalroRo.Printing.Zebra.Printing;

public sealed record PrintSequenceBuildOptions(
    int KoliIcerigi = 12,
    KoliPrintOrderMode KoliPrintOrderMode = KoliPrintOrderMode.BoxFirst,
    bool UseExplicitBoxRows = true,
    int KoliKopyaAdedi = 1)
{
    public void Validate()
    {
        if (KoliIcerigi <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(KoliIcerigi),
                KoliIcerigi,
                "Koli içeriği sıfırdan büyük olmalıdır.");
        }

        if (KoliKopyaAdedi <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(KoliKopyaAdedi),
                KoliKopyaAdedi,
                "Koli kopya adedi sıfırdan büyük olmalıdır.");
        }

        // Enum.IsDefined rejects integers cast to the enum that match no declared member, because
        // the record accepts any such value.
        if (!Enum.IsDefined(typeof(KoliPrintOrderMode), KoliPrintOrderMode))
        {
            throw new ArgumentOutOfRangeException(
                nameof(KoliPrintOrderMode),
                KoliPrintOrderMode,
                "Geçersiz koli baskı sıra modu.");
        }
    }
}
