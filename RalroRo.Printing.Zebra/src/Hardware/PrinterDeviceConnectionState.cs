namespace RalroRo.Printing.Zebra.Hardware;

/// <summary>
/// Last known connection state of a printer slot. Undefined (0) is a slot without an address;
/// Offline is an addressed printer that has not been tested yet. The second names are the words
/// the windows use for the same states.
/// </summary>
public enum PrinterDeviceConnectionState
{
    Undefined = 0,
    Offline = 1,
    NotConnected = 2,
    Testing = 3,
    Connected = 4,
    Error = 5,

    Unknown = Undefined,
    Connecting = Testing,
    Ready = Connected,
    Available = Connected,
    Warning = NotConnected,
    Failed = Error
}
