using System.Text.Json.Serialization;

namespace RalroRo.Printing.Zebra.Hardware;

/// <summary>
/// Values start at 1, so default 0 names no slot.
/// </summary>
public enum PrinterDeviceSlot
{
    Printer1 = 1,
    Printer2 = 2
}

public enum PrinterDevicePurpose
{
    ProductLabels = 1,
    BoxLabels = 2,
    Product = ProductLabels,
    ProductLabel = ProductLabels,
    Box = BoxLabels,
    BoxLabel = BoxLabels
}

/// <summary>
/// NotVerified is 0, the value any unset field defaults to. PendingPhysicalVerification is the
/// calibration window's name of TestPending: a test label went out and awaits its physical check.
/// </summary>
public enum PrinterOriginCalibrationState
{
    NotVerified = 0,
    TestPending = 1,
    VerifiedLocked = 2,
    ReverificationRequired = 3,
    PendingPhysicalVerification = TestPending,
    TestPrinted = TestPending,
    Verified = VerifiedLocked,
    NeedsReverification = ReverificationRequired
}
