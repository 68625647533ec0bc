namespace RalroRo.Printing.Zebra.Contracts;

/// <summary>
/// Sends raw ZPL/text to a Zebra printer; the overload without a port uses 9100.
/// </summary>
public interface IZebraRawPrinter
{
    Task SendZplAsync(string ipAddress, string zpl, CancellationToken cancellationToken = default);

    Task SendZplAsync(string ipAddress, int port, string zpl, CancellationToken cancellationToken = default);
}
