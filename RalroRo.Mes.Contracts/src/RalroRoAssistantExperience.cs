/*
 * Holds the assistant's shared constants, a time-of-day greeting in Russian, English or Turkish,
 * and a map from surface names to product codes. It also holds the chat window's appearance
 * settings, whose Normalize step clamps sizes, limits the font family, validates hex colours and
 * forces the corner to left or right. History pages and guide steps are plain data.
 */
using System.Text.RegularExpressions;

namespace RalroRo.Mes.Contracts;

public static class RalroRoAssistantExperience
{
    public const string Revision = "assistant-experience/1";
    public const string Name = "RalroRo Asistan";
    public const int PageSize = 15;
    public const bool AutomaticHistoryDeletion = false;

    public static string Greeting(int localHour, string language = "tr")
    {
        // Out-of-range hours are clamped before matching: 25 becomes 23 and -3 becomes 0, and both
        // give the night greeting. The bands are 5 to 11 morning, 12 to 17 day, 18 to 21 evening,
        // and 22 to 4 night.
        var hour = Math.Clamp(localHour, 0, 23);
        // The language match is exact and case-sensitive; anything other than ru or en, including
        // null, falls through to Turkish.
        if (language == "ru")
        {
            var prefix = hour switch { >= 5 and < 12 => "Доброе утро", >= 12 and < 18 => "Добрый день", >= 18 and < 22 => "Добрый вечер", _ => "Доброй ночи" };
            return prefix + ". Я помощник RalroRo. Чем могу помочь?";
        }
        if (language == "en")
        {
            var prefix = hour switch { >= 5 and < 12 => "Good morning", >= 12 and < 18 => "Good afternoon", >= 18 and < 22 => "Good evening", _ => "Good night" };
            return prefix + ". I am RalroRo Assistant. How can I help you?";
        }
        return (hour switch { >= 5 and < 12 => "Hayırlı sabahlar", >= 12 and < 18 => "Hayırlı günler", >= 18 and < 22 => "Hayırlı akşamlar", _ => "Hayırlı geceler" }) + ". Ben RalroRo Asistanıyım. Size nasıl yardımcı olabilirim?";
    }

    /// <summary>
    /// Surface names not listed here, including null, map to unknown.
    /// </summary>
    public static string Product(string surface) => surface switch
    {
        "PublicWebsite" => "web-site",
        "ServerPanelDesktop" => "server-panel",
        "ServerTrack" => "server-parkur",
        "ServerPanelMobile" => "mobile-server-panel",
        "SingleTrack" => "tek-parkur",
        _ => "unknown",
    };
}

public sealed class RalroRoAssistantAppearance
{
    public string Revision { get; set; } = RalroRoAssistantExperience.Revision;
    public double Width { get; set; } = 420;
    public double Height { get; set; } = 640;
    public double FontSize { get; set; } = 14;
    public string FontFamily { get; set; } = "Segoe UI";
    public string HeaderColor { get; set; } = "#1354B8";
    public string BackgroundColor { get; set; } = "#F3F6FB";
    public string TextColor { get; set; } = "#15263D";
    public string UserMessageColor { get; set; } = "#D9E9FF";
    public string AssistantMessageColor { get; set; } = "#FFFFFF";
    public bool Bold { get; set; }
    public string BubbleColor { get; set; } = "#1354B8";
    public double BubbleDiameter { get; set; } = 54;
    public string Corner { get; set; } = "right";
    public double EdgeGap { get; set; } = 16;

    public RalroRoAssistantAppearance Normalize()
    {
        // Non-finite values take the fallback and finite ones are clamped: Width 1200 becomes 900,
        // 100 becomes 300, and NaN becomes 420.
        static double Number(double v, double min, double max, double fallback) => !double.IsNaN(v) && !double.IsInfinity(v) ? Math.Clamp(v, min, max) : fallback;
        Revision = RalroRoAssistantExperience.Revision;
        Width = Number(Width, 300, 900, 420); Height = Number(Height, 360, 1000, 640); FontSize = Number(FontSize, 12, 24, 14);
        BubbleDiameter = Number(BubbleDiameter, 40, 88, 54); EdgeGap = Number(EdgeGap, 8, 40, 16);
        // Any family outside the four listed, including null, is replaced by Segoe UI.
        if (FontFamily is not ("Segoe UI" or "Arial" or "Verdana" or "Tahoma")) FontFamily = "Segoe UI";
        HeaderColor = Color(HeaderColor, "#1354B8"); BackgroundColor = Color(BackgroundColor, "#F3F6FB"); TextColor = Color(TextColor, "#15263D");
        UserMessageColor = Color(UserMessageColor, "#D9E9FF"); AssistantMessageColor = Color(AssistantMessageColor, "#FFFFFF"); BubbleColor = Color(BubbleColor, "#1354B8");
        // Only the exact string left survives; anything else, including Left or null, becomes
        // right.
        Corner = Corner == "left" ? "left" : "right";
        // Normalizes in place and returns the same instance, so calls can be chained.
        return this;
    }

    /// <summary>
    /// A value matching # followed by six hex digits is upper-cased, so #abc123 becomes #ABC123;
    /// shorter forms such as #abc, colour names or null take the fallback.
    /// </summary>
    internal static string Color(string v, string fallback) =>
        Regex.IsMatch(v ?? "", "^#[0-9A-Fa-f]{6}$") ? v.ToUpperInvariant() : fallback;
}

public sealed class RalroRoAssistantHistoryPage
{
    public string ConversationId { get; set; } = "";
    public RalroRoAssistantMessage[] Messages { get; set; } = Array.Empty<RalroRoAssistantMessage>();
    public string NextCursor { get; set; } = "";
    public string HistoryRevision { get; set; } = "";
}

public sealed class RalroRoAssistantGuideStep
{
    public string StepId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string ScreenId { get; set; } = "";
    public string FieldId { get; set; } = "";
    public string WindowInstanceId { get; set; } = "";
    public string ContextRevision { get; set; } = "";
    public string TrackId { get; set; } = "";
    public string Status { get; set; } = "OFFERED";
    public System.DateTimeOffset ExpiresAtUtc { get; set; }
}
