/*
 * Holds how a license is bound to a machine, with the bound fingerprint.
 */
namespace RalroRo.Licensing.Core;

public sealed class MachinePolicy
{
    public string BindingMode { get; set; } = "SingleMachine";
    public string MachineFingerprint { get; set; } = string.Empty;
}
