/*
 * Supplies the current computer id from the shared fingerprint provider, through an instance.
 */
using RalroRo.Licensing.Core;

namespace RalroRo.Printing.Zebra.Licensing;

public sealed class MachineFingerprintService
{
    public string GetFingerprint()
    {
        return MachineFingerprintProvider.CreateComputerId();
    }
}
