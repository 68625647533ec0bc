namespace RalroRo.Printing.Zebra.Printing;

/// <summary>
/// Zebra/ZPL yazıcı işlemlerinde oluşan standart exception sınıfı.
/// </summary>
public sealed class ZebraPrinterException : IOException
{
    /// <summary>
    /// Yeni Zebra yazıcı exception örneği oluşturur.
    /// </summary>
    /// <param name="printerIpAddress">Yazıcı IP adresi.</param>
    /// <param name="printerPort">Yazıcı portu.</param>
    /// <param name="message">Exception mesajı.</param>
    /// <param name="innerException">İç exception.</param>
    public ZebraPrinterException(
        string printerIpAddress,
        int printerPort,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        // The address and port are kept apart from the message, so callers can read the failing
        // endpoint without parsing the text.
        PrinterIpAddress = printerIpAddress;
        PrinterPort = printerPort;
    }

    /// <summary>
    /// İşlemin yapıldığı yazıcı IP adresi.
    /// </summary>
    public string PrinterIpAddress { get; }

    /// <summary>
    /// İşlemin yapıldığı yazıcı portu.
    /// </summary>
    public int PrinterPort { get; }
}
