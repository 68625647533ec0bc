namespace RalroRo.Licensing.Core;

/// <summary>
/// A party that takes part in committing a newly accepted product licence
/// (ProductLicenseBootstrapOptions.CommitParticipant). No caller in this code base invokes it yet,
/// so it declares no members.
/// </summary>
public interface IProductLicenseCommitParticipant
{
}
