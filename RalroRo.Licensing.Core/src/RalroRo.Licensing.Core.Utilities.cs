/*
 * Holds update-check settings and renders them as an aligned, multi-line Turkish summary for
 * display.
 */
using System.Text.Json;
namespace RalroRo.Licensing.Core;

public sealed class UpdateCheckSettings
{
    public bool AutoUpdateCheckEnabled { get; set; }
    public DateTimeOffset? LastCheckUtc { get; set; }
    public string LastAvailableVersion { get; set; } = string.Empty;
    public string UpdateChannel { get; set; } = "Manual";

    /// <summary>
    /// Relies on the property defaults: auto-check off, no last check, empty version and the
    /// "Manual" channel.
    /// </summary>
    public static UpdateCheckSettings DisabledDefault()
    {
        return new UpdateCheckSettings();
    }

    /// <summary>
    /// The last check time is shown in the machine's local time; a missing check or version shows
    /// "Yok" or "-".
    /// </summary>
    public string ToSummaryText()
    {
        return string.Join(Environment.NewLine,
            "Güncelleme Kontrolü : " + (AutoUpdateCheckEnabled ? "Açık" : "Kapalı"),
            "Son Kontrol         : " + (LastCheckUtc is null ? "Yok" : LastCheckUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")),
            "Yayındaki Sürüm     : " + (string.IsNullOrWhiteSpace(LastAvailableVersion) ? "-" : LastAvailableVersion),
            "Kanal               : " + UpdateChannel,
            string.Empty,
            "Kural: Otomatik kontrol varsayılan kapalıdır. Manuel kontrol kullanıcı başlatmadan internet isteği yapılmaz.");
    }
}
