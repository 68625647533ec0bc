/*
 * Sends ZPL text to a printer over a raw TCP socket and tests whether a printer port accepts
 * connections. Each send validates its input, waits for the instance-wide gate, connects through
 * ConnectAsync with its own timeout, then writes and flushes the UTF-8 bytes under a separate send
 * timeout. Socket, stream and timeout failures come out as ZebraPrinterException, while
 * cancellation by the caller propagates unchanged. TestConnectionAsync uses the same connect path
 * but returns a ZebraConnectionTestResult instead of throwing for network failures, and it does
 * not take the send gate.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using RalroRo.Printing.Zebra.Contracts;

namespace RalroRo.Printing.Zebra.Printing;

/// <summary>
/// Zebra yazıcıya raw TCP üzerinden ZPL/text gönderimi yapan bileşen.
/// </summary>
/// <remarks>
/// ZPL içeriği UTF8 olarak gönderilir.
/// </remarks>
public sealed class ZebraTcpPrinter : IZebraRawPrinter
{
    /// <summary>
    /// One permit, so at most one send runs at a time on this instance, even for different
    /// printers; other callers wait in WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    /// <inheritdoc />
    public Task SendZplAsync(
        string ipAddress,
        string zpl,
        CancellationToken cancellationToken = default)
    {
        // Defaults are port 9100 and the default settings: 3000 ms to connect, 5000 ms to send,
        // NoDelay on.
        return SendZplAsync(
            ipAddress,
            port: 9100,
            zpl,
            settings: ZebraTcpPrinterSettings.Default,
            cancellationToken);
    }

    /// <inheritdoc />
    public Task SendZplAsync(
        string ipAddress,
        int port,
        string zpl,
        CancellationToken cancellationToken = default)
    {
        return SendZplAsync(
            ipAddress,
            port,
            zpl,
            settings: ZebraTcpPrinterSettings.Default,
            cancellationToken);
    }

    /// <summary>
    /// Zebra yazıcıya ZPL/text gönderir.
    /// </summary>
    /// <param name="ipAddress">Yazıcı IP adresi.</param>
    /// <param name="port">Yazıcı TCP portu.</param>
    /// <param name="zpl">Gönderilecek ZPL/text içeriği.</param>
    /// <param name="settings">TCP gönderim ayarları.</param>
    /// <param name="cancellationToken">İptal token değeri.</param>
    public async Task SendZplAsync(
        string ipAddress,
        int port,
        string zpl,
        ZebraTcpPrinterSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate and outside the try, so argument errors reach the caller
        // as ArgumentException and never hold the permit.
        ValidateEndpoint(ipAddress, port);
        ArgumentException.ThrowIfNullOrWhiteSpace(zpl);
        ZplSelfCheck.EnsureSafeZpl(zpl, "Raw TCP gönderim");
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();

        // The wait sits outside the try because a cancelled wait takes no permit, so the finally
        // must not Release one.
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var client = await ConnectAsync(
                ipAddress,
                port,
                settings,
                cancellationToken).ConfigureAwait(false);

            using var stream = client.GetStream();

            // This timeout covers only write and flush; the connection has its own budget, so with
            // defaults a send can take about 3000 + 5000 ms.
            using var sendTimeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            sendTimeoutCts.CancelAfter(settings.SendTimeoutMilliseconds);

            // Encoding.GetBytes emits no byte-order mark, and a non-ASCII character such as "ş"
            // becomes two bytes.
            var bytes = RawZplEncoding.GetBytes(zpl);

            await stream.WriteAsync(bytes, sendTimeoutCts.Token)
                .ConfigureAwait(false);

            await stream.FlushAsync(sendTimeoutCts.Token)
                .ConfigureAwait(false);
        }
        catch (ZebraPrinterException)
        {
            // ZebraPrinterException derives from IOException, so without this rethrow the
            // connect-timeout exception from ConnectAsync would be wrapped again by the
            // IOException handler below.
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ZebraPrinterException(
                ipAddress,
                port,
                $"Etiket yazıcıya ZPL gönderimi timeout oldu. IP={ipAddress}, Port={port}, Timeout={settings.SendTimeoutMilliseconds} ms.");
        }
        catch (SocketException ex)
        {
            throw new ZebraPrinterException(
                ipAddress,
                port,
                $"Etiket yazıcı TCP bağlantısı başarısız. IP={ipAddress}, Port={port}. Hata: {ex.Message}",
                ex);
        }
        catch (IOException ex)
        {
            throw new ZebraPrinterException(
                ipAddress,
                port,
                $"Etiket yazıcı stream yazma hatası. IP={ipAddress}, Port={port}. Hata: {ex.Message}",
                ex);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Yazıcının TCP portuna bağlanabildiğini test eder.
    /// </summary>
    /// <param name="ipAddress">Yazıcı IP adresi.</param>
    /// <param name="port">Yazıcı TCP portu.</param>
    /// <param name="settings">TCP timeout ayarları.</param>
    /// <param name="cancellationToken">İptal token değeri.</param>
    /// <returns>Bağlantı testi sonucu.</returns>
    public async Task<ZebraConnectionTestResult> TestConnectionAsync(
        string ipAddress,
        int port,
        ZebraTcpPrinterSettings? settings = null,
        CancellationToken cancellationToken = default)
    {
        // Invalid arguments still throw here; only network failures become a failed result.
        ValidateEndpoint(ipAddress, port);

        settings ??= ZebraTcpPrinterSettings.Default;
        settings.Validate();

        var startedAt = Stopwatch.StartNew();

        try
        {
            using var client = await ConnectAsync(
                ipAddress,
                port,
                settings,
                cancellationToken).ConfigureAwait(false);

            // Stopped before the return, so Duration covers only the connection attempt, not
            // disposing the client.
            startedAt.Stop();

            return new ZebraConnectionTestResult(
                PrinterIpAddress: ipAddress,
                PrinterPort: port,
                IsSuccess: true,
                Duration: startedAt.Elapsed,
                Message: $"Yazıcı TCP bağlantı testi başarılı. IP={ipAddress}, Port={port}.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            startedAt.Stop();

            return new ZebraConnectionTestResult(
                PrinterIpAddress: ipAddress,
                PrinterPort: port,
                IsSuccess: false,
                Duration: startedAt.Elapsed,
                Message: $"Yazıcı TCP bağlantı testi timeout oldu. IP={ipAddress}, Port={port}.",
                ErrorMessage: $"Timeout: {settings.ConnectTimeoutMilliseconds} ms");
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            startedAt.Stop();

            return new ZebraConnectionTestResult(
                PrinterIpAddress: ipAddress,
                PrinterPort: port,
                IsSuccess: false,
                Duration: startedAt.Elapsed,
                Message: $"Yazıcı TCP bağlantı testi başarısız. IP={ipAddress}, Port={port}.",
                ErrorMessage: ex.Message);
        }
    }

    private static async Task<TcpClient> ConnectAsync(
        string ipAddress,
        int port,
        ZebraTcpPrinterSettings settings,
        CancellationToken cancellationToken)
    {
        // The linked token fires on either caller cancellation or the connect timeout; it is
        // disposed when this method returns, which does not affect the returned client.
        using var connectTimeoutCts =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        connectTimeoutCts.CancelAfter(settings.ConnectTimeoutMilliseconds);

        var client = new TcpClient
        {
            NoDelay = settings.NoDelay
        };

        try
        {
            await client.ConnectAsync(
                ipAddress,
                port,
                connectTimeoutCts.Token).ConfigureAwait(false);

            // Ownership of the connected client passes to the caller, which disposes it through
            // its using declaration.
            return client;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Disposed here because the client is never returned; the wrapped timeout carries no
            // inner exception.
            client.Dispose();

            throw new ZebraPrinterException(
                ipAddress,
                port,
                $"Etiket yazıcı TCP bağlantısı timeout oldu. IP={ipAddress}, Port={port}, Timeout={settings.ConnectTimeoutMilliseconds} ms.");
        }
        catch
        {
            // Any other failure, such as a SocketException or a cancellation by the caller, leaves
            // after disposal; SendZplAsync wraps the socket and IO cases.
            client.Dispose();
            throw;
        }
    }

    private static void ValidateEndpoint(string ipAddress, int port)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ipAddress);

        // Rejects 0, negatives and anything above 65535, so only 1 through 65535 pass; for
        // example, 70000 throws ArgumentOutOfRangeException.
        if (port is <= 0 or > 65535)
            throw new ArgumentOutOfRangeException(
                nameof(port),
                port,
                "Port 1-65535 aralığında olmalıdır.");
    }
    private static readonly System.Text.Encoding RawZplEncoding = System.Text.Encoding.UTF8;
}
