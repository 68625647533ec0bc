namespace RalroRo.RusCodes;

/// <summary>
/// Chestny ZNAK code shapes ChestnyCodeFormat.Validate recognises: Standard is the long code
/// (AI 91 + AI 92 crypto), Identification the product identity only (AI 01 + AI 21), Short the
/// AI 93 verification code.
/// </summary>
public enum ChestnyCodeKind
{
    None,
    Standard,
    Identification,
    Short,
    ShortCrypto = Short
}

/// <summary>
/// State of one scanner-read inspection check; NotVerified is a check that has no evidence yet.
/// </summary>
public enum ChestnyInspectionState
{
    Pass,
    Fail,
    Pending,
    NotVerified
}

/// <summary>
/// Regulated GS1 code kinds. The Chestny kinds carry two names each (ChestnyShort is the AI 93
/// code RegulatedGs1CodeValidationResult calls veterinary); both name one kind.
/// </summary>
public enum RegulatedGs1CodeKind
{
    None,
    ChestnyStandard,
    ChestnyIdentification,
    ChestnyShort,
    TurkeyIts,
    RussiaChestnyStandard = ChestnyStandard,
    RussiaChestnyIdentification = ChestnyIdentification,
    RussiaChestnyVeterinary = ChestnyShort
}

/// <summary>
/// What a code file is loaded for; Auto lets the engine detect product and box columns.
/// </summary>
public enum RusCodeMappingPurpose
{
    Auto,
    BoxFile,
    ProductFile
}

public enum RusCodeRole
{
    Unknown,
    Product,
    Box,
    Reference,
    Ignored,
    Ignore = Ignored
}
