/*
 * Turns the raw facts about a loaded license into a display-ready summary. Evaluate picks one
 * status from an ordered chain of checks, computes remaining and used day counts, and copies
 * identity, timestamps and the policy thresholds onto a LicenseRuntimeSummary. The warning helpers
 * then read only that summary, so they use the thresholds in force when it was built, not the
 * policy itself. Clock tamper is judged twice from the same state and current time: once to choose
 * the status and once for the summary flag.
 */
namespace RalroRo.Licensing.Core;

public static class LicenseRuntimeEvaluator
{
    public static LicenseRuntimeSummary Evaluate(LicenseRuntimeEvaluationInput input, LicenseRuntimePolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        policy ??= LicenseRuntimePolicy.Default;

        // A default NowUtc falls back to the real clock; setting NowUtc pins the time used by
        // every calculation below.
        var now = input.NowUtc == default ? DateTimeOffset.UtcNow : input.NowUtc;
        var status = DetermineStatus(input, policy, now);
        var remainingDays = CalculateRemainingDays(input.ValidUntilUtc, input.IsLifetimeLicense, now);
        // Whole calendar days between the start's UTC date and now's date, with times of day
        // dropped, so a start at 23:00 and now at 01:00 two days later counts 2. A start in the
        // future gives a negative value, which the short display clamps to 0.
        var usedDays = input.ValidFromUtc.HasValue
            ? (int?)Math.Floor((now.Date - input.ValidFromUtc.Value.UtcDateTime.Date).TotalDays)
            : null;

        // Explicit input timestamps win and otherwise fall back to the persisted state; the
        // renewal notice prefers the critical-warning time over the plain expiry-warning time.
        return new LicenseRuntimeSummary
        {
            Status = status,
            ValidFromUtc = input.ValidFromUtc,
            ValidUntilUtc = input.ValidUntilUtc,
            RemainingDays = remainingDays,
            UsedDays = usedDays,
            IsLifetimeLicense = input.IsLifetimeLicense,
            LicenseDurationText = BuildDurationText(input.ValidFromUtc, input.ValidUntilUtc, input.IsLifetimeLicense),
            LicenseId = input.LicenseId,
            CustomerName = input.CustomerName,
            ProductRole = input.ProductRole,
            DeploymentMode = input.DeploymentMode,
            UsageType = input.UsageType,
            LicenseScope = input.LicenseScope,
            Edition = input.Edition,
            MachineMatch = input.MachineMatch,
            SignatureValid = input.SignatureValid,
            LastLocalValidationUtc = input.LastLocalValidationUtc ?? input.State?.LastSuccessfulLocalValidationUtc,
            LastOnlineCheckUtc = input.LastOnlineCheckUtc ?? input.State?.LastOnlineCheckUtc,
            LastRenewalNoticeUtc = input.LastRenewalNoticeUtc ?? input.State?.CriticalWarningShownAtUtc ?? input.State?.ExpiryWarningShownAtUtc,
            Features = input.Features,
            Limits = input.Limits,
            GraceDaysAfterExpiry = policy.GraceDaysAfterExpiry,
            ExpiringSoonDays = policy.ExpiringSoonDays,
            CriticalWarningDays = policy.CriticalWarningDays,
            OnlineCheckRequiredNearExpiryDays = policy.OnlineCheckRequiredNearExpiryDays,
            CriticalWarningAlreadyShown = input.State?.CriticalWarningShown ?? false,
            ExpiryWarningAlreadyShown = input.State?.ExpiryWarningShown ?? false,
            ClockTamperSuspected = (input.State?.ClockTamperSuspected ?? false) || IsClockTamperSuspected(input.State, now),
            MachineFingerprintShort = input.MachineFingerprintShort,
            LicenseFilePath = input.LicenseFilePath
        };
    }

    /// <summary>
    /// Maps the whole-day span between the two UTC dates to a coarse label; each year threshold
    /// sits 15 days under a multiple of 365, so 730 days gives the 2-year label and 300 days gives
    /// 300 plus the day suffix. A missing date yields an empty string.
    /// </summary>
    private static string BuildDurationText(DateTimeOffset? start, DateTimeOffset? end, bool lifetime)
    {
        if (lifetime)
            return "Ömür Boyu";

        if (!start.HasValue || !end.HasValue)
            return string.Empty;

        var totalDays = (end.Value.UtcDateTime.Date - start.Value.UtcDateTime.Date).TotalDays;
        if (totalDays >= 1080)
            return "3 Yıl";

        if (totalDays >= 715)
            return "2 Yıl";

        if (totalDays >= 350)
            return "1 Yıl";

        // Max keeps an end date before the start from producing a negative day count.
        return Math.Max(0, (int)Math.Round(totalDays)) + " Gün";
    }

    /// <summary>
    /// True only for a critical warning not yet shown, with status ExpiringSoon or GracePeriod and
    /// RemainingDays at or under CriticalWarningDays. The "once" rests solely on
    /// CriticalWarningAlreadyShown, which Evaluate copies from the state's CriticalWarningShown.
    /// </summary>
    public static bool ShouldShowCriticalWarningOnce(LicenseRuntimeSummary summary)
    {
        if (summary.CriticalWarningAlreadyShown)
            return false;

        if (summary.Status is not LicenseRuntimeStatus.ExpiringSoon and not LicenseRuntimeStatus.GracePeriod)
            return false;

        if (!summary.RemainingDays.HasValue)
            return false;

        return summary.RemainingDays.Value <= summary.CriticalWarningDays;
    }

    /// <summary>
    /// Lifetime licenses and those with no end date have no RemainingDays and never get a
    /// recommendation; past the end RemainingDays is 0 or less, so any non-negative threshold
    /// recommends a check.
    /// </summary>
    public static bool IsOnlineCheckRecommended(LicenseRuntimeSummary summary)
    {
        if (!summary.RemainingDays.HasValue)
            return false;

        return summary.RemainingDays.Value <= summary.OnlineCheckRequiredNearExpiryDays;
    }

    /// <summary>
    /// The first failing check decides the status, so a revoked license with a bad signature
    /// reports Revoked; reordering these changes which problem the user sees.
    /// </summary>
    private static LicenseRuntimeStatus DetermineStatus(LicenseRuntimeEvaluationInput input, LicenseRuntimePolicy policy, DateTimeOffset now)
    {
        if (!input.HasLicense)
            return input.PendingApproval ? LicenseRuntimeStatus.PendingApproval : LicenseRuntimeStatus.NoLicense;

        if (input.Revoked)
            return LicenseRuntimeStatus.Revoked;

        if (!input.SignatureValid)
            return LicenseRuntimeStatus.SignatureInvalid;

        if (!input.MachineMatch)
            return LicenseRuntimeStatus.MachineMismatch;

        if (!input.ScopeMatch)
            return LicenseRuntimeStatus.ScopeMismatch;

        if (IsClockTamperSuspected(input.State, now))
            return LicenseRuntimeStatus.ClockTamperSuspected;

        // A start more than five minutes in the future is reported as SignatureInvalid rather than
        // a status of its own; the five minutes absorb small clock differences.
        if (input.ValidFromUtc.HasValue && now < input.ValidFromUtc.Value.AddMinutes(-5))
            return LicenseRuntimeStatus.SignatureInvalid;

        if (input.IsLifetimeLicense)
            return LicenseRuntimeStatus.Active;

        // A non-lifetime license with no end date is also reported as SignatureInvalid.
        if (!input.ValidUntilUtc.HasValue)
            return LicenseRuntimeStatus.SignatureInvalid;

        var validUntil = input.ValidUntilUtc.Value;
        // Example: end 1 Jun 12:00 with 3 grace days gives GracePeriod up to and including 4 Jun
        // 12:00, then Expired. Negative grace is clamped to 0, which means no grace.
        if (now >= validUntil)
        {
            var grace = Math.Max(0, policy.GraceDaysAfterExpiry);
            if (grace == 0)
                return LicenseRuntimeStatus.Expired;

            var graceEnds = validUntil.AddDays(grace);
            return now <= graceEnds
                ? LicenseRuntimeStatus.GracePeriod
                : LicenseRuntimeStatus.Expired;
        }

        // Fractional days are compared here, so 30.5 days left with ExpiringSoonDays 30 is still
        // Active, although CalculateRemainingDays would report 31.
        var remainingDays = (validUntil - now).TotalDays;
        return remainingDays <= policy.ExpiringSoonDays
            ? LicenseRuntimeStatus.ExpiringSoon
            : LicenseRuntimeStatus.Active;
    }

    /// <summary>
    /// Rounds up, so any part day counts as a whole one: 0.2 days left gives 1, half a day past the
    /// end gives 0, and 1.5 days past gives -1.
    /// </summary>
    private static int? CalculateRemainingDays(DateTimeOffset? validUntilUtc, bool lifetime, DateTimeOffset now)
    {
        if (lifetime)
            return null;

        if (!validUntilUtc.HasValue)
            return null;

        return (int)Math.Ceiling((validUntilUtc.Value - now).TotalDays);
    }

    /// <summary>
    /// Suspected when the state already says so, or when now is more than five minutes earlier than
    /// the last seen local time, meaning the clock went backwards. A default LastSeenLocalTimeUtc
    /// counts as no recorded time and is skipped.
    /// </summary>
    private static bool IsClockTamperSuspected(LicenseStateDocument? state, DateTimeOffset now)
    {
        if (state is null)
            return false;

        if (state.ClockTamperSuspected)
            return true;

        return state.LastSeenLocalTimeUtc != default && now.AddMinutes(5) < state.LastSeenLocalTimeUtc;
    }
}

/// <summary>
/// CanRun and the text properties are computed from the stored fields on every read, so changing
/// Status or the dates changes them too.
/// </summary>
public sealed class LicenseRuntimeSummary
{
    public LicenseRuntimeStatus Status { get; set; }

    public DateTimeOffset? ValidFromUtc { get; set; }

    public DateTimeOffset? ValidUntilUtc { get; set; }

    public int? RemainingDays { get; set; }

    public int? UsedDays { get; set; }

    public bool IsLifetimeLicense { get; set; }

    /// <summary>
    /// Grace counts as runnable even though the end date has passed; every other status blocks
    /// running.
    /// </summary>
    public bool CanRun =>
        Status is LicenseRuntimeStatus.Active
            or LicenseRuntimeStatus.ExpiringSoon
            or LicenseRuntimeStatus.GracePeriod;

    public string Message => StatusText;

    public string StatusText => Status switch
    {
        LicenseRuntimeStatus.NoLicense => "Lisans Yok",
        LicenseRuntimeStatus.PendingApproval => "Onay Bekliyor",
        LicenseRuntimeStatus.Active => "Aktif",
        LicenseRuntimeStatus.ExpiringSoon => "Süresi Yaklaşıyor",
        LicenseRuntimeStatus.GracePeriod => "Grace Period",
        LicenseRuntimeStatus.Expired => "Süresi Doldu",
        LicenseRuntimeStatus.Revoked => "Revoked",
        LicenseRuntimeStatus.MachineMismatch => "Makine Uyuşmazlığı",
        LicenseRuntimeStatus.SignatureInvalid => "İmza Geçersiz",
        LicenseRuntimeStatus.ScopeMismatch => "Kapsam Uyuşmazlığı",
        LicenseRuntimeStatus.ClockTamperSuspected => "Saat Manipülasyonu Şüphesi",
        _ => Status.ToString()
    };

    /// <summary>
    /// Converted to the local time zone before formatting, so the shown day can differ from the UTC
    /// date; null shows a dash.
    /// </summary>
    public string ValidFromText => ValidFromUtc?.ToLocalTime().ToString("dd.MM.yyyy") ?? "-";

    public string ValidUntilText => ValidUntilUtc?.ToLocalTime().ToString("dd.MM.yyyy") ?? "-";

    /// <summary>
    /// A few statuses get different labels here; all the others fall back to StatusText.
    /// </summary>
    public string DisplayStatusText => Status switch
    {
        LicenseRuntimeStatus.Active => "Lisans Aktif",
        LicenseRuntimeStatus.ExpiringSoon => "Süresi Yaklaşıyor",
        LicenseRuntimeStatus.PendingApproval => "Bekleyen Talep",
        LicenseRuntimeStatus.Expired => "Lisans Süresi Doldu",
        LicenseRuntimeStatus.Revoked => "İptal Edildi",
        _ => StatusText
    };

    public string ToShortDisplayText()
    {
        // Negative day counts are clamped to 0 for display, and lifetime licenses replace
        // duration, end date and remaining days with fixed labels, whatever the stored values are.
        var durationText = IsLifetimeLicense ? "Ömür Boyu" : string.IsNullOrWhiteSpace(LicenseDurationText) ? "-" : LicenseDurationText;
        var usedDaysText = UsedDays.HasValue ? $"{Math.Max(0, UsedDays.Value)} Gün" : "-";
        var remainingDaysValueText = IsLifetimeLicense ? "Sınırsız" : RemainingDays.HasValue ? $"{Math.Max(0, RemainingDays.Value)} Gün" : "-";
        return "Lisans Durumu  : " + DisplayStatusText + Environment.NewLine +
               "Lisans Süresi  : " + durationText + Environment.NewLine +
               "Başlama Tarihi : " + ValidFromText + Environment.NewLine +
               "Bitiş Tarihi   : " + (IsLifetimeLicense ? "Süresiz" : ValidUntilText) + Environment.NewLine +
               "Kullanılan Gün : " + usedDaysText + Environment.NewLine +
               "Kalan Gün      : " + remainingDaysValueText;
    }

    public string LicenseDurationText { get; set; } = string.Empty;

    public string LicenseId { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;

    public string ProductRole { get; set; } = string.Empty;

    public string DeploymentMode { get; set; } = string.Empty;

    public string UsageType { get; set; } = string.Empty;

    public string LicenseScope { get; set; } = string.Empty;

    public string Edition { get; set; } = string.Empty;

    public bool MachineMatch { get; set; }

    public bool SignatureValid { get; set; }

    public DateTimeOffset? LastLocalValidationUtc { get; set; }

    public DateTimeOffset? LastOnlineCheckUtc { get; set; }

    public DateTimeOffset? LastRenewalNoticeUtc { get; set; }

    public IReadOnlyList<string> Features { get; set; } = [];

    public IReadOnlyDictionary<string, int> Limits { get; set; } = new Dictionary<string, int>();

    public int GraceDaysAfterExpiry { get; set; }

    /// <summary>
    /// These defaults hold only for a summary built outside Evaluate, which overwrites all four
    /// thresholds from the policy.
    /// </summary>
    public int ExpiringSoonDays { get; set; } = 30;

    public int CriticalWarningDays { get; set; } = 7;

    public int OnlineCheckRequiredNearExpiryDays { get; set; } = 30;

    public bool ExpiryWarningAlreadyShown { get; set; }

    public bool CriticalWarningAlreadyShown { get; set; }

    public bool ClockTamperSuspected { get; set; }

    public string MachineFingerprintShort { get; set; } = string.Empty;

    public string LicenseFilePath { get; set; } = string.Empty;
}
