/*
 * Declares one cancellable async check whose LicenseCheckResult tells whether printing may go
 * ahead.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RalroRo.Printing.Zebra.Licensing;

public interface IRuntimeLicenseGuard
{
    Task<LicenseCheckResult> EnsureCanPrintAsync(CancellationToken cancellationToken = default);
}
