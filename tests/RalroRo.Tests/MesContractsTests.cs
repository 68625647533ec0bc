/*
 * Checks the MES contract rules: integrity hashing and validation of production events, and
 * validation of sessions and Modbus profiles. It also covers runtime state transitions and
 * approval decisions. Each test builds plain DTOs, changes a few fields and compares the exact
 * error strings that MesContractRules returns. Event tests rely on signing after the last edit,
 * because any field changed after SignIntegrity shows up as an integrity error instead of the rule
 * error being tested.
 */
using RalroRo.Mes.Contracts;

namespace RalroRo.Tests;

public class MesContractsTests
{
    /// <summary>
    /// Fixed clock shared by every event so occurred and recorded times can be compared without
    /// drift.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a valid count event and signs it last, so the stored hash covers every field set
    /// above.
    /// </summary>
    private static MesProductionEventDto CountEvent()
    {
        var value = new MesProductionEventDto
        {
            ClientEventId = "evt-1", SessionId = "S1", TrackId = "P1", MachineId = "M1", NodeId = "node-a",
            SequenceNumber = 1, Kind = MesEventKind.CountRecorded, CountKind = MesCountKind.Good, Quantity = 5,
            Source = MesEventSource.DigitalInput, OccurredAtUtc = Now, RecordedAtUtc = Now, PayloadJson = "{ \"line\": 1 }"
        };
        MesContractRules.SignIntegrity(value);
        return value;
    }

    [Fact]
    public void EventValidation_SignedEventPassesAndEditsBreakTheHash()
    {
        var value = CountEvent();
        Assert.Empty(MesContractRules.Validate(value));
        Assert.True(MesContractRules.HasValidIntegrityHash(value));
        // The hash is kept as a fixed 64-character text.
        Assert.Equal(64, value.IntegrityHash.Length);

        // Whitespace in the payload and around text fields does not change the fingerprint.
        var same = CountEvent();
        same.PayloadJson = "{\"line\":1}";
        same.NodeId = " node-a ";
        Assert.Equal(value.IntegrityHash, MesContractRules.ComputeIntegrityHash(same));

        // Editing after signing leaves the hash stale, so validation reports only the integrity
        // error and none of the other rules.
        value.Quantity = 6;
        Assert.Equal(["MES olay bütünlük özeti geçersizdir."], MesContractRules.Validate(value));
    }

    [Fact]
    public void EventValidation_RuleErrors()
    {
        var value = CountEvent();
        value.CountKind = null;
        // One above the allowed maximum, so the quantity range rule fails.
        value.Quantity = MesContractRules.MaximumSingleCountQuantity + 1;
        // Six minutes after RecordedAtUtc, which breaks the rule that an event cannot happen after
        // it was recorded.
        value.OccurredAtUtc = Now.AddMinutes(6);
        value.PayloadJson = "[1]";
        value.SchemaVersion = 2;
        // Re-signed after the edits so the five rule errors are not joined by an integrity error,
        // which the count of 5 below relies on.
        MesContractRules.SignIntegrity(value);
        var errors = MesContractRules.Validate(value);
        Assert.Contains("Desteklenmeyen MES olay şema sürümü.", errors);
        Assert.Contains("Sayım olayında CountKind zorunludur.", errors);
        Assert.Contains(errors, e => e.StartsWith("Sayım miktarı 1 ile"));
        Assert.Contains("Olay zamanı kayıt zamanından ileri olamaz.", errors);
        Assert.Contains("PayloadJson geçerli bir JSON nesnesi olmalıdır.", errors);
        Assert.Equal(5, errors.Count);

        // An alarm keeps the count fixture's Quantity of 5, so the rule that non-count events
        // carry zero quantity fails along with the blank id.
        var alarm = CountEvent();
        alarm.Kind = MesEventKind.AlarmRaised;
        alarm.ClientEventId = " ";
        MesContractRules.SignIntegrity(alarm);
        // The order is fixed: the identifier check comes before the quantity check.
        Assert.Equal(["ClientEventId zorunludur.", "Sayım dışı olaylarda Quantity sıfır olmalıdır."], MesContractRules.Validate(alarm));
    }

    [Fact]
    public void SessionValidation_AcceptsOnlyMonitorOnly()
    {
        // A session with a positive target and the default control authority passes.
        var session = new MesProductionSessionDto { SessionId = "S1", TrackId = "P1", MachineId = "M1", WorkOrderNo = "WO-1", ProductCode = "PRD", TargetQuantity = 100 };
        Assert.Empty(MesContractRules.Validate(session));
        session.ControlAuthority = MesControlAuthority.LocalSupervisedStop;
        session.TargetQuantity = 0;
        // Errors come back in field order: the target check first, then the authority check that
        // accepts only MONITOR_ONLY.
        Assert.Equal(["TargetQuantity sıfırdan büyük olmalıdır.", "MES V1 yalnız MONITOR_ONLY yetkisini kabul eder."], MesContractRules.Validate(session));
    }

    [Fact]
    public void ModbusProfileValidation()
    {
        // Defaults plus a host are valid, so the default transport is host-based.
        var profile = new MesModbusProfileDto { Name = "Sayaç", TrackId = "P1", MachineId = "M1", Host = "127.0.0.1" };
        Assert.Empty(MesContractRules.Validate(profile));

        profile.Transport = MesModbusTransport.Rtu;
        profile.Host = "";
        profile.CommissioningState = MesModbusCommissioningState.CommissionedReadOnly;
        // A value outside the defined enum members, to hit the access mode check.
        profile.AccessMode = (MesModbusAccessMode)3;
        profile.Scale = double.NaN;
        profile.MinimumValue = 10;
        profile.MaximumValue = 1;
        // Expects five errors in a fixed order. An RTU transport needs a serial port and NaN is
        // not a finite non-zero scale. Minimum 10 is above maximum 1, and a read-only commissioned
        // state needs simulation validation first.
        var errors = MesContractRules.Validate(profile);
        Assert.Equal(
        [
            "Modbus seri portu zorunludur.",
            "Modbus ölçeği sıfır olmayan sonlu bir sayı olmalıdır.",
            "Modbus minimum değeri maksimumdan büyük olamaz.",
            "Modbus erişim kipi geçersizdir.",
            "Saha salt-okunur devreye alma öncesinde simülasyon doğrulaması zorunludur."
        ], errors);
    }

    [Fact]
    public void RuntimeStateTransitions()
    {
        Assert.True(MesContractRules.CanTransition(MesRuntimeState.Uncommissioned, MesRuntimeState.Ready));
        Assert.True(MesContractRules.CanTransition(MesRuntimeState.Ready, MesRuntimeState.Running));
        Assert.True(MesContractRules.CanTransition(MesRuntimeState.Running, MesRuntimeState.Fault));
        Assert.True(MesContractRules.CanTransition(MesRuntimeState.Fault, MesRuntimeState.Ready));
        Assert.True(MesContractRules.CanTransition(MesRuntimeState.Completed, MesRuntimeState.Archived));
        // A state may move to itself, so re-archiving is allowed while leaving Archived for any
        // other state is not.
        Assert.True(MesContractRules.CanTransition(MesRuntimeState.Archived, MesRuntimeState.Archived));
        Assert.False(MesContractRules.CanTransition(MesRuntimeState.Archived, MesRuntimeState.EmergencyStopActive));
        Assert.False(MesContractRules.CanTransition(MesRuntimeState.Running, MesRuntimeState.Ready));
        // Uncommissioned has to pass through Ready before Running.
        Assert.False(MesContractRules.CanTransition(MesRuntimeState.Uncommissioned, MesRuntimeState.Running));
    }

    [Fact]
    public void ApprovalDecision_NeedsAnotherActorBeforeExpiry()
    {
        // A count correction requested by one actor and expiring one hour after the fixed clock.
        var request = new MesApprovalRequestDto { Type = MesApprovalType.CountCorrection, RequestedBy = "Ayse", ExpiresAtUtc = Now.AddHours(1) };
        Assert.True(MesContractRules.RequiresIndependentAdministrator(request.Type));
        Assert.True(MesContractRules.CanDecide(request, "Mehmet", Now));
        // Actor names are compared after trimming and ignoring case, so the requester cannot
        // decide their own request.
        Assert.False(MesContractRules.CanDecide(request, " ayse ", Now));
        Assert.False(MesContractRules.CanDecide(request, "", Now));
        // Deciding at exactly the expiry instant is refused, so a decision must come strictly
        // before it.
        Assert.False(MesContractRules.CanDecide(request, "Mehmet", request.ExpiresAtUtc));
        request.Status = MesApprovalStatus.Approved;
        // Once the request carries a decision it cannot be decided again.
        Assert.False(MesContractRules.CanDecide(request, "Mehmet", Now));
    }
}
