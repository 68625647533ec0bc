namespace RalroRo.Printing.Zebra.Printing;

/// <summary>
/// Zebra yazıcıya raw TCP gönderimi için ayarlar.
/// </summary>
/// <param name="ConnectTimeoutMilliseconds">TCP bağlantı timeout süresi.</param>
/// <param name="SendTimeoutMilliseconds">Gönderim timeout süresi.</param>
/// <param name="NoDelay">TCP NoDelay ayarı.</param>
public sealed record ZebraTcpPrinterSettings(
    int ConnectTimeoutMilliseconds = 3000,
    int SendTimeoutMilliseconds = 5000,
    bool NoDelay = true)
{
    /// <summary>
    /// Default ayarlar.
    /// </summary>
    public static ZebraTcpPrinterSettings Default { get; } = new();

    /// <summary>
    /// Ayarları doğrular.
    /// </summary>
    public void Validate()
    {
        // Zero and negative values are rejected because CancelAfter would cancel at once at 0 and
        // throw on negatives other than -1.
        if (ConnectTimeoutMilliseconds <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(ConnectTimeoutMilliseconds),
                ConnectTimeoutMilliseconds,
                "ConnectTimeoutMilliseconds pozitif olmalıdır.");

        if (SendTimeoutMilliseconds <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(SendTimeoutMilliseconds),
                SendTimeoutMilliseconds,
                "SendTimeoutMilliseconds pozitif olmalıdır.");
    }
}

/// <summary>
/// Zebra yazıcı TCP bağlantı testi sonucu.
/// </summary>
/// <param name="PrinterIpAddress">Yazıcı IP adresi.</param>
/// <param name="PrinterPort">Yazıcı portu.</param>
/// <param name="IsSuccess">Test başarılı mı?</param>
/// <param name="Duration">Bağlantı süresi.</param>
/// <param name="Message">Kullanıcıya gösterilebilir mesaj.</param>
/// <param name="ErrorMessage">Varsa teknik hata mesajı.</param>
public sealed record ZebraConnectionTestResult(
    string PrinterIpAddress,
    int PrinterPort,
    bool IsSuccess,
    TimeSpan Duration,
    string Message,
    string? ErrorMessage = null);
