/*
 * Stores a printer's origin offset in millimetres together with the printer and label context it
 * was verified for, and enforces a test-then-lock workflow. RecordPhysicalTest stores candidate
 * values in the Pending fields. VerifyAndLock accepts values only when they match that pending
 * test after rounding, then bumps Revision, appends to History, clears the pending fields and
 * locks. Unlock logs to UnlockHistory and drops the record to ReverificationRequired through
 * MarkReverificationRequired. Normalize repairs loaded data and runs inside Validate,
 * CanApplyToDpi and BuildContextKey, so those calls can change State.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalroRo.Printing.Zebra.Hardware;

/// <summary>
/// Yazıcı sıfır noktası kalibrasyonunun kalıcı kaydı.
/// </summary>
public sealed class PrinterOriginCalibration
{
    public const int CurrentVersion = 1;
    /// <summary>
    /// Upper bound for test copies; RecordPhysicalTest and Validate both require 1..20 while a test
    /// is pending.
    /// </summary>
    public const int MaximumTestCopies = 20;
    public const string DirectionPendingText = "Fiziksel artı/eksi yönü gerçek yazıcı testiyle doğrulanmayı bekliyor.";
    public const string DirectionVerifiedText = "Fiziksel artı/eksi yönü test etiketiyle doğrulandı.";
    /// <summary>
    /// Offsets are limited to ±100 mm, checked on the unrounded value, so 100.004 is rejected even
    /// though it would round to 100.00.
    /// </summary>
    public static readonly decimal MaximumAbsoluteOffsetMm = 100m;
    private static readonly int[] SupportedDpiValues = [203, 300, 600];

    /// <summary>Kalibrasyon dosya sürümü.</summary>
    public int Version { get; set; } = CurrentVersion;

    /// <summary>
    /// Being in the VerifiedLocked state is not enough on its own; IsVerifiedAndLocked also needs
    /// Revision above zero and a verification time.
    /// </summary>
    public PrinterOriginCalibrationState State { get; set; } = PrinterOriginCalibrationState.NotVerified;

    public decimal OriginXMm { get; set; }

    public decimal OriginYMm { get; set; }

    public int Dpi { get; set; } = 203;
    public string MediaType { get; set; } = "Gap/Web";
    public decimal LabelWidthMm { get; set; }
    public decimal LabelHeightMm { get; set; }
    /// <summary>
    /// Zero means the record has never been locked; each VerifyAndLock adds one, so the first lock
    /// gives 1.
    /// </summary>
    public int Revision { get; set; }
    public string VerifiedBy { get; set; } = string.Empty;
    public DateTimeOffset? VerifiedAtUtc { get; set; }
    public string DirectionVerification { get; set; } = DirectionPendingText;
    public string ReverificationReason { get; set; } = string.Empty;

    /// <summary>
    /// Candidate values from the last physical test. They are cleared on lock and on
    /// reverification, and compared field by field in PendingTestMatches.
    /// </summary>
    public decimal? PendingOriginXMm { get; set; }
    public decimal? PendingOriginYMm { get; set; }
    public int? PendingDpi { get; set; }
    public string PendingMediaType { get; set; } = string.Empty;
    public decimal? PendingLabelWidthMm { get; set; }
    public decimal? PendingLabelHeightMm { get; set; }
    public int PendingTestCopies { get; set; }
    public DateTimeOffset? PendingTestedAtUtc { get; set; }
    public string PendingTestedBy { get; set; } = string.Empty;

    public List<PrinterOriginCalibrationRevision> History { get; set; } = [];
    public List<PrinterOriginCalibrationUnlock> UnlockHistory { get; set; } = [];

    public bool IsVerifiedAndLocked =>
        State == PrinterOriginCalibrationState.VerifiedLocked &&
        Revision > 0 &&
        VerifiedAtUtc.HasValue;

    /// <summary>
    /// PendingMediaType, PendingTestCopies and PendingTestedBy are not part of this check. Validate
    /// checks them separately once this is true.
    /// </summary>
    public bool HasPendingPhysicalTest =>
        PendingOriginXMm.HasValue &&
        PendingOriginYMm.HasValue &&
        PendingDpi.HasValue &&
        PendingLabelWidthMm.HasValue &&
        PendingLabelHeightMm.HasValue &&
        PendingTestedAtUtc.HasValue;

    public void Normalize()
    {
        // A missing or non-positive version, e.g. 0 from a file without the field, is reset to the
        // current version.
        Version = Version <= 0 ? CurrentVersion : Version;
        MediaType = NormalizeMediaType(MediaType);
        PendingMediaType = string.IsNullOrWhiteSpace(PendingMediaType) ? string.Empty : NormalizeMediaType(PendingMediaType);
        VerifiedBy = (VerifiedBy ?? string.Empty).Trim();
        PendingTestedBy = (PendingTestedBy ?? string.Empty).Trim();
        ReverificationReason = (ReverificationReason ?? string.Empty).Trim();
        DirectionVerification = string.IsNullOrWhiteSpace(DirectionVerification)
            ? DirectionPendingText
            : DirectionVerification.Trim();

        History ??= [];
        UnlockHistory ??= [];
        // Null entries and entries with revision 0 or less are dropped, and the rest are sorted so
        // revisions run in ascending order.
        History = History
            .Where(x => x is not null && x.Revision > 0)
            .OrderBy(x => x.Revision)
            .ToList();

        // An out-of-range stored copy count is reset to 0 rather than rejected here.
        if (PendingTestCopies is < 0 or > MaximumTestCopies)
            PendingTestCopies = 0;

        // "Doğrulandı" yazıp revizyon/tarih vermeyen kayıtlar kilitli sayılmaz.
        if (State == PrinterOriginCalibrationState.VerifiedLocked &&
            (Revision <= 0 || !VerifiedAtUtc.HasValue))
        {
            State = PrinterOriginCalibrationState.NotVerified;
        }
    }

    public void Validate()
    {
        // Normalize runs first, so an inconsistent locked record is demoted before the locked-only
        // checks, which then do not apply to it.
        Normalize();
        ValidateOffset(OriginXMm, nameof(OriginXMm));
        ValidateOffset(OriginYMm, nameof(OriginYMm));

        if (Revision < 0)
            throw new InvalidOperationException("Kalibrasyon revizyonu negatif olamaz.");

        if (IsVerifiedAndLocked)
        {
            // Context and user checks run only for a locked record; an unverified record may keep
            // a zero label size.
            ValidateContext(Dpi, MediaType, LabelWidthMm, LabelHeightMm);
            if (string.IsNullOrWhiteSpace(VerifiedBy))
                throw new InvalidOperationException("Doğrulanmış kalibrasyonda kullanıcı bilgisi zorunludur.");
        }

        if (HasPendingPhysicalTest)
        {
            // HasPendingPhysicalTest tüm alanların dolu olduğunu garanti ediyor ama .NET
            // compiler'ı bu invariant'ı bilmiyor; null-forgiving ile uyarıyı kapatıyoruz.
            ValidateOffset(PendingOriginXMm!.Value, nameof(PendingOriginXMm));
            ValidateOffset(PendingOriginYMm!.Value, nameof(PendingOriginYMm));
            ValidateContext(PendingDpi!.Value, PendingMediaType, PendingLabelWidthMm!.Value, PendingLabelHeightMm!.Value);
            if (PendingTestCopies is < 1 or > MaximumTestCopies)
                throw new InvalidOperationException($"Test baskı adedi 1-{MaximumTestCopies} arasında olmalıdır.");
            if (string.IsNullOrWhiteSpace(PendingTestedBy))
                throw new InvalidOperationException("Test baskısında kullanıcı bilgisi zorunludur.");
        }
    }

    /// <summary>
    /// Yazıcı fiziksel olarak çalıştıktan sonra kalibrasyon değeriyle basılan test/adaylık kaydı.
    /// Bu işlem kalıcı doğrulama yapmaz; kilitleme ayrı <see cref="VerifyAndLock"/> işlemiyle yapılır.
    /// </summary>
    public void RecordPhysicalTest(
        decimal originXMm,
        decimal originYMm,
        int dpi,
        string mediaType,
        decimal labelWidthMm,
        decimal labelHeightMm,
        int copies,
        string testedBy,
        DateTimeOffset testedAtUtc)
    {
        // All arguments are checked before any field is assigned, so a rejected call leaves the
        // record unchanged.
        ValidateOffset(originXMm, nameof(originXMm));
        ValidateOffset(originYMm, nameof(originYMm));
        ValidateContext(dpi, mediaType, labelWidthMm, labelHeightMm);
        ArgumentException.ThrowIfNullOrWhiteSpace(testedBy);
        if (copies is < 1 or > MaximumTestCopies)
            throw new ArgumentOutOfRangeException(nameof(copies), copies, $"Test baskı adedi 1-{MaximumTestCopies} arasında olmalıdır.");

        // Values are stored rounded to two decimals, away from zero, e.g. 1.005 becomes 1.01 and
        // -1.005 becomes -1.01.
        PendingOriginXMm = RoundMm(originXMm);
        PendingOriginYMm = RoundMm(originYMm);
        PendingDpi = dpi;
        PendingMediaType = NormalizeMediaType(mediaType);
        PendingLabelWidthMm = RoundMm(labelWidthMm);
        PendingLabelHeightMm = RoundMm(labelHeightMm);
        PendingTestCopies = copies;
        PendingTestedBy = testedBy.Trim();
        PendingTestedAtUtc = testedAtUtc;

        // On an already locked record the pending test is stored but State and the direction text
        // stay as they are. VerifyAndLock still refuses until the record is unlocked.
        if (!IsVerifiedAndLocked)
        {
            DirectionVerification = DirectionPendingText;
            State = PrinterOriginCalibrationState.TestPending;
        }
    }

    /// <summary>
    /// Inputs are rounded the same way as stored values and media type is compared
    /// case-insensitively. For example, a pending X of 1.00 matches inputs 1.004 and 0.995, and
    /// "gap/web" matches "Gap/Web". Copies and tester are not compared.
    /// </summary>
    public bool PendingTestMatches(
        decimal originXMm,
        decimal originYMm,
        int dpi,
        string mediaType,
        decimal labelWidthMm,
        decimal labelHeightMm)
    {
        if (!HasPendingPhysicalTest)
            return false;

        return PendingOriginXMm == RoundMm(originXMm) &&
               PendingOriginYMm == RoundMm(originYMm) &&
               PendingDpi == dpi &&
               string.Equals(PendingMediaType, NormalizeMediaType(mediaType), StringComparison.OrdinalIgnoreCase) &&
               PendingLabelWidthMm == RoundMm(labelWidthMm) &&
               PendingLabelHeightMm == RoundMm(labelHeightMm);
    }

    public void VerifyAndLock(
        decimal originXMm,
        decimal originYMm,
        int dpi,
        string mediaType,
        decimal labelWidthMm,
        decimal labelHeightMm,
        string verifiedBy,
        DateTimeOffset verifiedAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(verifiedBy);
        if (IsVerifiedAndLocked)
            throw new InvalidOperationException("Kalibrasyon kilitli. Değişiklik için önce yetkili kullanıcı gerekçe girerek kilidi açmalıdır.");
        // This makes the lock depend on a prior RecordPhysicalTest with the same rounded values;
        // changing any value after testing requires a new test.
        if (!PendingTestMatches(originXMm, originYMm, dpi, mediaType, labelWidthMm, labelHeightMm))
            throw new InvalidOperationException("Bu değerler fiziksel test etiketiyle sınanmadı. Önce test baskısı gönderin; değer değişirse testi tekrarlayın.");

        OriginXMm = RoundMm(originXMm);
        OriginYMm = RoundMm(originYMm);
        Dpi = dpi;
        MediaType = NormalizeMediaType(mediaType);
        LabelWidthMm = RoundMm(labelWidthMm);
        LabelHeightMm = RoundMm(labelHeightMm);
        // History gets a snapshot with the new revision number, so its entries grow in step with
        // Revision.
        Revision++;
        VerifiedBy = verifiedBy.Trim();
        VerifiedAtUtc = verifiedAtUtc;
        DirectionVerification = DirectionVerifiedText;
        ReverificationReason = string.Empty;
        State = PrinterOriginCalibrationState.VerifiedLocked;

        History ??= [];
        History.Add(new PrinterOriginCalibrationRevision
        {
            Revision = Revision,
            OriginXMm = OriginXMm,
            OriginYMm = OriginYMm,
            Dpi = Dpi,
            MediaType = MediaType,
            LabelWidthMm = LabelWidthMm,
            LabelHeightMm = LabelHeightMm,
            VerifiedBy = VerifiedBy,
            VerifiedAtUtc = verifiedAtUtc
        });
        // The pending fields are cleared before Validate, so Validate's pending-test branch is
        // skipped. It then checks the newly locked offsets, context and VerifiedBy.
        ClearPendingTest();
        Validate();
    }

    /// <summary>
    /// The origin values are kept, but because State leaves VerifiedLocked, IsVerifiedAndLocked and
    /// the CanApply checks return false until the record is locked again.
    /// </summary>
    public void MarkReverificationRequired(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        Normalize();
        ClearPendingTest();
        // A record that was never locked goes back to NotVerified instead of
        // ReverificationRequired, and its direction text is left as it is.
        if (Revision <= 0)
        {
            State = PrinterOriginCalibrationState.NotVerified;
            ReverificationReason = reason.Trim();
            return;
        }
        State = PrinterOriginCalibrationState.ReverificationRequired;
        ReverificationReason = reason.Trim();
        DirectionVerification = DirectionPendingText;
        ClearPendingTest();
    }

    /// <summary>
    /// The unlock entry records the revision that was in force. Revision itself is not changed, so
    /// the next lock continues from it, e.g. 2 becomes 3.
    /// </summary>
    public void Unlock(string user, string reason, DateTimeOffset atUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(user);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        if (!IsVerifiedAndLocked)
            throw new InvalidOperationException("Açılacak doğrulanmış bir kalibrasyon kilidi yok.");
        UnlockHistory ??= [];
        UnlockHistory.Add(new PrinterOriginCalibrationUnlock(user.Trim(), reason.Trim(), atUtc, Revision));
        MarkReverificationRequired(reason);
    }

    /// <summary>
    /// Yalnızca DPI eşleşmesini denetler.
    /// Farklı etiket boyutlarında <see cref="CanApplyToContext"/> kullanılmalı.
    /// </summary>
    public bool CanApplyToDpi(int dpi)
    {
        // Because Normalize runs here, a stored VerifiedLocked state without a revision or
        // timestamp is demoted before the check, and the call returns false.
        Normalize();
        return IsVerifiedAndLocked && Dpi == dpi;
    }

    /// <summary>
    /// Media type is not part of this comparison; only DPI and the rounded label size are checked.
    /// </summary>
    public bool CanApplyToContext(int dpi, decimal widthMm, decimal heightMm) =>
        CanApplyToDpi(dpi) &&
        LabelWidthMm == RoundMm(widthMm) &&
        LabelHeightMm == RoundMm(heightMm);

    public string BuildContextKey()
    {
        Normalize();
        // Invariant formatting keeps a dot separator and "0.##" drops trailing zeros, e.g. 203
        // dpi, Gap/Web and 100.00 × 62.50 mm give "DPI=203;MEDIA=Gap/Web;LABEL=100x62.5".
        return FormattableString.Invariant($"DPI={Dpi};MEDIA={MediaType};LABEL={LabelWidthMm:0.##}x{LabelHeightMm:0.##}");
    }

    /// <summary>
    /// Resets every pending field so HasPendingPhysicalTest becomes false.
    /// </summary>
    private void ClearPendingTest()
    {
        PendingOriginXMm = null;
        PendingOriginYMm = null;
        PendingDpi = null;
        PendingMediaType = string.Empty;
        PendingLabelWidthMm = null;
        PendingLabelHeightMm = null;
        PendingTestCopies = 0;
        PendingTestedBy = string.Empty;
        PendingTestedAtUtc = null;
    }

    private static void ValidateOffset(decimal value, string fieldName)
    {
        if (Math.Abs(value) > MaximumAbsoluteOffsetMm)
            throw new ArgumentOutOfRangeException(fieldName, value, $"Sıfır noktası -{MaximumAbsoluteOffsetMm} mm ile +{MaximumAbsoluteOffsetMm} mm arasında olmalıdır.");
    }

    private static void ValidateContext(int dpi, string mediaType, decimal labelWidthMm, decimal labelHeightMm)
    {
        if (!SupportedDpiValues.Contains(dpi))
            throw new ArgumentOutOfRangeException(nameof(dpi), dpi, "DPI yalnızca 203, 300 veya 600 olabilir.");
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaType);
        if (labelWidthMm <= 0 || labelHeightMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(labelWidthMm), "Etiket genişliği ve yüksekliği pozitif olmalıdır.");
    }

    /// <summary>
    /// A blank media type falls back to "Gap/Web", so a missing value can never fail the mediaType
    /// check after normalization.
    /// </summary>
    private static string NormalizeMediaType(string value) => string.IsNullOrWhiteSpace(value) ? "Gap/Web" : value.Trim();
    private static decimal RoundMm(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
