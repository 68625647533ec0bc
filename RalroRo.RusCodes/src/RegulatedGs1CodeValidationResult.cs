/*
 * Derives a profile id, a catalog profile and two classification flags from the validated Kind.
 */
namespace RalroRo.RusCodes;

/// <summary>
/// Immutable outcome of format-only validation of a candidate regulated GS1 code.
/// </summary>
public sealed record RegulatedGs1CodeValidationResult(
    bool IsCandidate,
    bool IsValid,
    RegulatedGs1CodeKind Kind,
    string NormalizedCode,
    string? Gtin,
    string? Serial,
    string? Error)
{
    /// <summary>
    /// All three Russian kinds share one profile id. Any unlisted kind yields "", which Profile
    /// passes to Find.
    /// </summary>
    public string ProfileId =>
        Kind switch
        {
            RegulatedGs1CodeKind.RussiaChestnyStandard or
            RegulatedGs1CodeKind.RussiaChestnyIdentification or
            RegulatedGs1CodeKind.RussiaChestnyVeterinary => "RU-CHESTNY-BUILDING-MATERIAL",
            RegulatedGs1CodeKind.TurkeyIts => "TR-ITS-GS1-01-21-17-10",
            _ => ""
        };

    public RegulatedGs1ProfileDescriptor? Profile => RegulatedGs1ProfileCatalog.Find(ProfileId);

    /// <summary>
    /// A valid identification-only Russian code is not printable, although IsChestny still counts
    /// it.
    /// </summary>
    public bool IsPrintableMarkingCode => IsValid
        && Kind is RegulatedGs1CodeKind.RussiaChestnyStandard
            or RegulatedGs1CodeKind.RussiaChestnyVeterinary
            or RegulatedGs1CodeKind.TurkeyIts;

    public bool IsChestny => Kind is RegulatedGs1CodeKind.RussiaChestnyStandard
        or RegulatedGs1CodeKind.RussiaChestnyIdentification
        or RegulatedGs1CodeKind.RussiaChestnyVeterinary;
}
