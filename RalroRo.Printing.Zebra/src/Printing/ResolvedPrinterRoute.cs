using RalroRo.Printing.Zebra.Hardware;

namespace RalroRo.Printing.Zebra.Printing;

/// <summary>
/// The printer a label goes to: a configured device slot for the purpose, or the legacy address of
/// the top bar (IsLegacyFallback), which has no device entry and therefore no origin calibration.
/// </summary>
public sealed record ResolvedPrinterRoute(
    PrinterDevicePurpose Purpose,
    PrinterDeviceSlot Slot,
    string DisplayName,
    string IpAddress,
    int Port,
    bool IsLegacyFallback = false)
{
    public string DisplayText => $"{DisplayName} ({IpAddress}:{Port})" + (IsLegacyFallback ? " [eski tek yazıcı ayarı]" : string.Empty);
}
