/*
 * Holds the shared MES contract checks. The three Validate overloads collect every failure for
 * events, sessions and Modbus profiles instead of stopping at the first, so an empty list means
 * the value passed. Each event is sealed by a SHA-256 digest that also covers the previous event's
 * hash: SignIntegrity writes the ComputeIntegrityHash result into IntegrityHash, and event
 * validation recomputes it. Editing any hashed field after signing therefore makes the event fail.
 * CanTransition encodes the allowed runtime-state graph, and CanDecide gates approval decisions.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRo.Mes.Contracts;

/// <summary>Ortak doğrulama ve şema sınırları.</summary>
public static class MesContractRules
{
    /// <summary>
    /// Twenty-four hour default span for approvals. CanDecide does not read it; it compares only
    /// ExpiresAtUtc with the time it is given.
    /// </summary>
    public static readonly TimeSpan DefaultApprovalLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// Any other SchemaVersion is rejected by Validate. The version is also the first hashed field,
    /// so raising it changes every new digest.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Inclusive upper bound for one CountRecorded event: 1 and 1,000,000 pass, while 0 and
    /// 1,000,001 fail.
    /// </summary>
    public const long MaximumSingleCountQuantity = 1_000_000;

    /// <summary>
    /// The hash check runs last and recomputes the digest, so it also fails when any other hashed
    /// field changed after signing.
    /// </summary>
    public static IReadOnlyList<string> Validate(MesProductionEventDto value)
    {
        var errors = new List<string>();
        if (value.SchemaVersion != CurrentSchemaVersion) errors.Add("Desteklenmeyen MES olay şema sürümü.");
        if (string.IsNullOrWhiteSpace(value.ClientEventId)) errors.Add("ClientEventId zorunludur.");
        if (string.IsNullOrWhiteSpace(value.SessionId)) errors.Add("SessionId zorunludur.");
        if (string.IsNullOrWhiteSpace(value.NodeId)) errors.Add("NodeId zorunludur.");
        if (value.SequenceNumber <= 0) errors.Add("SequenceNumber sıfırdan büyük olmalıdır.");
        if (value.OccurredAtUtc == default) errors.Add("OccurredAtUtc zorunludur.");
        if (value.RecordedAtUtc == default) errors.Add("RecordedAtUtc zorunludur.");
        // Allows five minutes of clock skew. If recorded is 10:00, an occurrence at 10:04 passes
        // and one at 10:06 fails.
        if (value.OccurredAtUtc > value.RecordedAtUtc.AddMinutes(5))
            errors.Add("Olay zamanı kayıt zamanından ileri olamaz.");
        // Only CountRecorded may carry a quantity. Every other kind must send 0, so AlarmRaised
        // with Quantity 5 is rejected.
        if (value.Kind == MesEventKind.CountRecorded)
        {
            if (value.CountKind is null) errors.Add("Sayım olayında CountKind zorunludur.");
            if (value.Quantity <= 0 || value.Quantity > MaximumSingleCountQuantity)
                errors.Add($"Sayım miktarı 1 ile {MaximumSingleCountQuantity} arasında olmalıdır.");
        }
        else if (value.Quantity != 0)
        {
            errors.Add("Sayım dışı olaylarda Quantity sıfır olmalıdır.");
        }
        // Blank or malformed text fails. "[]" and "42" parse but also fail, because the root is
        // not an object.
        if (!IsJsonObject(value.PayloadJson)) errors.Add("PayloadJson geçerli bir JSON nesnesi olmalıdır.");
        if (!HasValidIntegrityHash(value)) errors.Add("MES olay bütünlük özeti geçersizdir.");
        return errors;
    }

    /// <summary>
    /// Only MonitorOnly authority passes, so LocalSupervisedStop and LocalAutoTargetStop are always
    /// rejected here.
    /// </summary>
    public static IReadOnlyList<string> Validate(MesProductionSessionDto value)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(value.SessionId)) errors.Add("SessionId zorunludur.");
        if (string.IsNullOrWhiteSpace(value.TrackId)) errors.Add("TrackId zorunludur.");
        if (string.IsNullOrWhiteSpace(value.MachineId)) errors.Add("MachineId zorunludur.");
        if (string.IsNullOrWhiteSpace(value.WorkOrderNo)) errors.Add("WorkOrderNo zorunludur.");
        if (string.IsNullOrWhiteSpace(value.ProductCode)) errors.Add("ProductCode zorunludur.");
        if (value.TargetQuantity <= 0) errors.Add("TargetQuantity sıfırdan büyük olmalıdır.");
        if (value.ControlAuthority != MesControlAuthority.MonitorOnly)
            errors.Add("MES V1 yalnız MONITOR_ONLY yetkisini kabul eder.");
        return errors;
    }

    public static IReadOnlyList<string> Validate(MesModbusProfileDto value)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(value.Name)) errors.Add("Modbus profil adı zorunludur.");
        if (string.IsNullOrWhiteSpace(value.TrackId)) errors.Add("Modbus Parkur kodu zorunludur.");
        if (string.IsNullOrWhiteSpace(value.MachineId)) errors.Add("Modbus makine kimliği zorunludur.");
        if (!Enum.IsDefined(value.Transport)) errors.Add("Modbus taşıma türü geçersizdir.");
        // Only Tcp uses Host and Port. Rtu, Ascii and any undefined transport fall through to the
        // serial checks, so an invalid transport also collects serial errors.
        if (value.Transport == MesModbusTransport.Tcp)
        {
            if (string.IsNullOrWhiteSpace(value.Host)) errors.Add("Modbus TCP sunucu adresi zorunludur.");
            if (value.Port is < 1 or > 65535) errors.Add("Modbus TCP portu 1-65535 aralığında olmalıdır.");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(value.SerialPort)) errors.Add("Modbus seri portu zorunludur.");
            if (value.BaudRate is < 300 or > 4000000) errors.Add("Modbus baud hızı geçersizdir.");
            if (value.SerialDataBits is < 5 or > 8) errors.Add("Modbus veri biti 5-8 aralığında olmalıdır.");
        }
        if (value.UnitId is < 0 or > 247) errors.Add("Modbus Unit ID 0-247 aralığında olmalıdır.");
        if (!Enum.IsDefined(value.DataArea)) errors.Add("Modbus veri alanı geçersizdir.");
        if (value.Address is < 0 or > 65535) errors.Add("Modbus adresi 0-65535 aralığında olmalıdır.");
        if (value.AddressBase is not (0 or 1)) errors.Add("Modbus adres tabanı yalnız 0 veya 1 olabilir.");
        if (!Enum.IsDefined(value.DataType)) errors.Add("Modbus veri tipi geçersizdir.");
        if (!Enum.IsDefined(value.ByteOrder)) errors.Add("Modbus byte/word sırası geçersizdir.");
        // Scale must be finite and non-zero, while Offset may be zero. NaN and both infinities
        // fail either check.
        if (double.IsNaN(value.Scale) || double.IsInfinity(value.Scale) || value.Scale == 0)
            errors.Add("Modbus ölçeği sıfır olmayan sonlu bir sayı olmalıdır.");
        if (double.IsNaN(value.Offset) || double.IsInfinity(value.Offset))
            errors.Add("Modbus ofseti sonlu bir sayı olmalıdır.");
        if (value.PollIntervalMs is < 100 or > 60000) errors.Add("Modbus sorgu aralığı 100-60000 ms olmalıdır.");
        if (value.TimeoutMs is < 100 or > 30000) errors.Add("Modbus zaman aşımı 100-30000 ms olmalıdır.");
        if (value.RetryCount is < 0 or > 10) errors.Add("Modbus tekrar sayısı 0-10 aralığında olmalıdır.");
        if (value.MaximumAgeSeconds is < 1 or > 86400)
            errors.Add("Modbus veri tazelik süresi 1-86400 saniye olmalıdır.");
        // Bounds are compared only when both are set. Equal bounds pass, and a single bound always
        // passes.
        if (value.MinimumValue is not null && value.MaximumValue is not null &&
            value.MinimumValue.Value > value.MaximumValue.Value)
            errors.Add("Modbus minimum değeri maksimumdan büyük olamaz.");
        if (!Enum.IsDefined(value.QualityRule)) errors.Add("Modbus kalite kuralı geçersizdir.");
        if (value.AccessMode is not (MesModbusAccessMode.ReadOnly or MesModbusAccessMode.PreparedWriteDisabled))
            errors.Add("Modbus erişim kipi geçersizdir.");
        if (!Enum.IsDefined(value.CommissioningState)) errors.Add("Modbus devreye alma durumu geçersizdir.");
        // Only CommissionedReadOnly demands SimulationVerified be true; the other commissioning
        // states pass without it.
        if (value.CommissioningState == MesModbusCommissioningState.CommissionedReadOnly && !value.SimulationVerified)
            errors.Add("Saha salt-okunur devreye alma öncesinde simülasyon doğrulaması zorunludur.");
        if (string.IsNullOrWhiteSpace(value.ReadRoleCodesCsv)) errors.Add("En az bir Modbus okuma rolü zorunludur.");
        if (string.IsNullOrWhiteSpace(value.FailSafeBehavior)) errors.Add("Modbus fail-safe davranışı zorunludur.");
        return errors;
    }

    /// <summary>
    /// The checks run in order. Staying put is always allowed, even Archived to Archived. Otherwise
    /// Archived is terminal, and any other state may enter EmergencyStopActive, Fault or Unknown
    /// before the table below is consulted. For example, Completed to Fault is true, while Paused
    /// to Ready is false.
    /// </summary>
    public static bool CanTransition(MesRuntimeState from, MesRuntimeState to)
    {
        if (from == to) return true;
        if (from == MesRuntimeState.Archived) return false;
        if (to is MesRuntimeState.EmergencyStopActive or MesRuntimeState.Fault or MesRuntimeState.Unknown)
            return true;
        // Recovery from Fault, EmergencyStopActive or Unknown goes through Ready, Maintenance or
        // PlannedStop; Running is not reachable directly from them.
        return from switch
        {
            MesRuntimeState.Uncommissioned => to == MesRuntimeState.Ready,
            MesRuntimeState.Ready => to is MesRuntimeState.Running or MesRuntimeState.Maintenance or MesRuntimeState.Archived,
            MesRuntimeState.Running => to is MesRuntimeState.Paused or MesRuntimeState.Changeover or MesRuntimeState.Cleaning
                or MesRuntimeState.Maintenance or MesRuntimeState.PlannedStop or MesRuntimeState.UnplannedStop
                or MesRuntimeState.Blocked or MesRuntimeState.Starved or MesRuntimeState.Completed,
            MesRuntimeState.Paused or MesRuntimeState.Changeover or MesRuntimeState.Cleaning
                or MesRuntimeState.PlannedStop or MesRuntimeState.UnplannedStop or MesRuntimeState.Blocked
                or MesRuntimeState.Starved => to is MesRuntimeState.Running or MesRuntimeState.Maintenance or MesRuntimeState.Completed,
            MesRuntimeState.Maintenance => to is MesRuntimeState.Ready or MesRuntimeState.PlannedStop,
            MesRuntimeState.Fault or MesRuntimeState.EmergencyStopActive or MesRuntimeState.Unknown =>
                to is MesRuntimeState.Ready or MesRuntimeState.Maintenance or MesRuntimeState.PlannedStop,
            MesRuntimeState.Completed => to == MesRuntimeState.Archived,
            _ => false
        };
    }

    /// <summary>
    /// Returns true for every approval type; the argument is discarded.
    /// </summary>
    public static bool RequiresIndependentAdministrator(MesApprovalType type)
    {
        _ = type;
        return true;
    }

    /// <summary>
    /// All four conditions must hold. Expiry is strict, so an ExpiresAtUtc equal to nowUtc blocks
    /// the decision. Names are compared trimmed and case-insensitively, so " op1" cannot decide a
    /// request from "OP1".
    /// </summary>
    public static bool CanDecide(MesApprovalRequestDto request, string decisionActor, DateTimeOffset nowUtc) =>
        request.Status == MesApprovalStatus.Pending &&
        request.ExpiresAtUtc > nowUtc &&
        !string.IsNullOrWhiteSpace(decisionActor) &&
        !string.Equals(request.RequestedBy.Trim(), decisionActor.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool IsJsonObject(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Olayın bütünlük özetini üretir.
    /// </summary>
    public static string ComputeIntegrityHash(MesProductionEventDto value)
    {
        // Fields are joined with a newline in this fixed order. Reordering, adding or removing a
        // field changes every digest, so stored hashes would no longer verify.
        const string separator = "\n";
        // Strings are trimmed and null becomes empty. Enums enter as numbers, and an absent
        // CountKind or RuntimeState becomes an empty field. Times are converted to UTC in
        // round-trip "O" form. IntegrityHash itself is excluded, so signing does not alter the
        // input. The previous hash is upper-cased, so either case links identically.
        var fields = new[]
        {
            value.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            Normalize(value.ClientEventId),
            Normalize(value.SessionId),
            Normalize(value.TenantId),
            Normalize(value.TrackId),
            Normalize(value.MachineId),
            Normalize(value.NodeId),
            value.SequenceNumber.ToString(CultureInfo.InvariantCulture),
            ((int)value.Kind).ToString(CultureInfo.InvariantCulture),
            value.CountKind is { } ck ? ((int)ck).ToString(CultureInfo.InvariantCulture) : string.Empty,
            value.Quantity.ToString(CultureInfo.InvariantCulture),
            ((int)value.Source).ToString(CultureInfo.InvariantCulture),
            value.RuntimeState is { } rs ? ((int)rs).ToString(CultureInfo.InvariantCulture) : string.Empty,
            value.OccurredAtUtc.ToUniversalTime().ToString("O"),
            value.RecordedAtUtc.ToUniversalTime().ToString("O"),
            Normalize(value.ActorId),
            Normalize(value.Reason),
            Normalize(value.CorrelationId),
            NormalizeJson(value.PayloadJson),
            Normalize(value.PreviousIntegrityHash).ToUpperInvariant()
        };
        var canonical = string.Join(separator, fields);
        // The result is 64 uppercase hex characters.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexString(digest);
    }

    /// <summary>
    /// The comparison ignores case, so a lowercase copy of the stored hash still verifies.
    /// </summary>
    public static bool HasValidIntegrityHash(MesProductionEventDto value) =>
        value.IntegrityHash.Length == 64 &&
        string.Equals(value.IntegrityHash, ComputeIntegrityHash(value), StringComparison.OrdinalIgnoreCase);

    /// <summary>Olayın bütünlük özetini hesaplayıp olaya yazar.</summary>
    public static void SignIntegrity(MesProductionEventDto value) =>
        value.IntegrityHash = ComputeIntegrityHash(value);

    private static string Normalize(string value) => value?.Trim() ?? string.Empty;

    /// <summary>
    /// Re-serializes the parsed root compactly, so { "a": 1 } and {"a":1} hash alike, though
    /// property order still matters. Blank input becomes {}, and unparseable text is hashed
    /// trimmed.
    /// </summary>
    private static string NormalizeJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return "{}";
        try
        {
            using var document = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(document.RootElement);
        }
        catch (JsonException)
        {
            return json.Trim();
        }
    }
}
