/*
 * Holds fixed descriptive metadata for the two supported regulated profiles: a static descriptor
 * per profile, a list of both, and a lookup by profile id. No validation happens here. The
 * descriptors carry identifiers, a shared implementation revision, an effective-from date, the
 * authority, payload schema text, reference links and a scope note.
 */
namespace RalroRo.RusCodes;

/// <summary>
/// Uygulama profili bilgisi. Bu değerler veri bütünlüğü ve milat tespiti
/// için dışarı verilir; hiçbir zaman barkodun doğruluğuna dair iddiada bulunulmaz.
/// </summary>
public sealed record RegulatedGs1ProfileDescriptor(
    string ProfileId,
    string ImplementationRevision,
    DateOnly ImplementationEffectiveFrom,
    string Authority,
    string PayloadSchema,
    string PrimaryRuleSourceUrl,
    IReadOnlyList<string> ReferenceUrls,
    string RegulatoryScopeNote);

/// <summary>
/// Mevzuat/spesifikasyon milatı. Ülke ve kod türü başına desteklenen
/// desen, başlangıç tarihi ve resmî kaynaklar burada birleştirilir.
/// Veri doğrulama/kodlama mantığı buraya taşınmamalıdır.
/// </summary>
public static class RegulatedGs1ProfileCatalog
{
    /// <summary>
    /// These ids match the constants in RegulatedGs1CodeFormat as literal text only; they are not
    /// linked to them.
    /// </summary>
    public const string ChestnyBuildingMaterialProfileId = "RU-CHESTNY-BUILDING-MATERIAL";
    public const string TurkeyItsProfileId = "TR-ITS-GS1-01-21-17-10";
    /// <summary>
    /// Both descriptors use this single revision string, so changing it changes both profiles.
    /// </summary>
    public const string CurrentImplementationRevision = "2026-09-07.1";

    /// <summary>
    /// The effective-from date below is written separately from the revision string; nothing ties
    /// the two together.
    /// </summary>
    public static RegulatedGs1ProfileDescriptor ChestnyBuildingMaterial { get; } = new(
        ChestnyBuildingMaterialProfileId,
        CurrentImplementationRevision,
        new DateOnly(2026, 9, 7),
        "Chestny ZNAK / CRPT",
        "01+GTIN14+21+SERIAL13+GS+91+KEY4+GS+92+SIGNATURE44 veya 01+GTIN14+21+SERIAL13+GS+93+VERIFY4",
        "https://markirovka.ru/knowledge/tovarnye-gruppy/stroitelnye-materialy/sostav-koda-markirovki-stroitelnie-materiali",
        [
            "https://markirovka.ru/knowledge/tovarnye-gruppy/stroitelnye-materialy/kakie-stroitelnye-materialy-podlezhat-obyazatelnoy-markirovke",
            "https://markirovka.ru/knowledge/obshchie-voprosi-markirovki/mp-chz-business/kak-poluchit-polnuyu-simvolnuyu-posledovatelnost-koda-markirovki-s-kripto-chastyu-putem-skanirovaniya",
            "https://ref.gs1.org/standards/genspecs/",
            "https://ref.gs1.org/guidelines/datamatrix/"
        ],
        "Zorunluluk tarihi ve kapsamı ürünün TN VED/OKPD-2 sınıfına göre değişir; AI 21 ilk karakteri kodun düzenlendiği EAEU ülkesidir (1-5/A-E/a-e). Profil ham kod yapısını doğrular; kriptografik gerçeklik ve resmî kayıt durumu ayrıca doğrulanır.");

    public static RegulatedGs1ProfileDescriptor TurkeyIts { get; } = new(
        TurkeyItsProfileId,
        CurrentImplementationRevision,
        new DateOnly(2026, 9, 7),
        "T.C. Sağlık Bakanlığı / TİTCK İlaç Takip Sistemi",
        "01+GTIN14+21+SERIAL(1..20)+GS+17+YYMMDD+10+BATCH(1..20)",
        "https://www.tisd.org.tr/Upload/mevzuat/333-titck_barkodKarekodKlvz.pdf",
        [
            "https://www.tisd.org.tr/mevzuatKategori.aspx?set_id=8",
            "https://ref.gs1.org/standards/genspecs/",
            "https://ref.gs1.org/guidelines/datamatrix/"
        ],
        "Bu profil beşeri tıbbi ürün karekod payload yapısını doğrular; İTS bildirim/ruhsat uygunluğu ayrı iş sürecidir.");

    /// <summary>
    /// Static initializers run in the order they are written, so this list must stay below the two
    /// descriptor properties or its entries would be null.
    /// </summary>
    public static IReadOnlyList<RegulatedGs1ProfileDescriptor> All { get; } =
    [
        ChestnyBuildingMaterial,
        TurkeyIts
    ];

    /// <summary>
    /// Matching is ordinal and case-sensitive, and the method returns null when no profile has the
    /// id.
    /// </summary>
    public static RegulatedGs1ProfileDescriptor? Find(string profileId)
        => All.FirstOrDefault(profile => string.Equals(profile.ProfileId, profileId, StringComparison.Ordinal));
}
