using System;
using System.Linq;

namespace RalroRo.MerkeziLisans;

/// <summary>
/// Active-document candidate ordering used before revocation enforcement.
///
/// Only candidates carrying a license id are eligible; the one with the latest
/// ValidFromUtc wins and ties keep the original order. Signature and identity
/// verification stay separate in the runtime.
/// </summary>
public static class MerkeziLisansRevocationCandidateSelector
{
    /// <summary>
    /// Returns null when no candidate has a license id. A missing ValidFromUtc sorts as the oldest,
    /// and the index keeps ties in argument order.
    /// </summary>
    public static MerkeziLisansDocument? SelectCurrent(
        params MerkeziLisansDocument?[] candidates)
    {
        return (candidates ?? Array.Empty<MerkeziLisansDocument?>())
            .Select((candidate, index) => new { candidate, index })
            .Where(item =>
                item.candidate != null &&
                !string.IsNullOrWhiteSpace(item.candidate.LicenseId))
            .OrderByDescending(item => item.candidate!.ValidFromUtc ?? DateTimeOffset.MinValue)
            .ThenBy(item => item.index)
            .Select(item => item.candidate)
            .FirstOrDefault();
    }
}
