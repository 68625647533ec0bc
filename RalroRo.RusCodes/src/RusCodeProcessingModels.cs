/*
 * Plain data types for reading and mapping code lists: a progress record and two mutable mapping
 * classes, one per source column and one per source cell. Each mapping class carries an assigned
 * RusCodeRole together with a Turkish display label derived from it.
 */
namespace RalroRo.RusCodes;

/// <summary>
/// Kod okuma ilerleme bilgisi.
/// </summary>
public sealed record RusCodeReadProgress(
    int Percent,
    string Stage,
    long BytesRead = 0,
    long TotalBytes = 0);

public sealed class RusCodeMappingColumn
{
    public int SourceColumn { get; init; }
    public string ColumnName { get; init; } = string.Empty;
    public int DataCount { get; init; }
    public string SampleValue { get; init; } = string.Empty;
    /// <summary>
    /// Role is settable while the source fields are init-only, so only the role assignment changes
    /// after creation.
    /// </summary>
    public RusCodeRole Role { get; set; }

    /// <summary>
    /// Recomputed from Role on every read; any role without an arm, such as the default, shows as
    /// "not selected".
    /// </summary>
    public string RoleText => Role switch
    {
        RusCodeRole.Product => "Ürün",
        RusCodeRole.Box => "Koli / KİTU",
        RusCodeRole.Reference => "Bağlantı / Yardımcı",
        RusCodeRole.Ignored => "Kullanma",
        _ => "Seçilmedi"
    };
}

public sealed class RusCodeMappingCell
{
    public int Id { get; init; }
    public int SourceRow { get; init; }
    public int SourceColumn { get; init; }
    public string ColumnName { get; init; } = string.Empty;
    public string RawValue { get; init; } = string.Empty;
    public string NormalizedValue { get; set; } = string.Empty;
    public RusCodeRole Role { get; set; }
    /// <summary>
    /// IsSelected, ParentBoxCode and DetectionReason are set after creation; ParentBoxCode stays
    /// empty until a box code is assigned.
    /// </summary>
    public bool IsSelected { get; set; }
    public string ParentBoxCode { get; set; } = string.Empty;
    public string DetectionReason { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the column label, an unmatched role here reads "undetermined" rather than "not
    /// selected".
    /// </summary>
    public string RoleText => Role switch
    {
        RusCodeRole.Product => "Ürün",
        RusCodeRole.Box => "Koli / KİTU",
        RusCodeRole.Reference => "Bağlantı / Yardımcı",
        RusCodeRole.Ignored => "Kullanma",
        _ => "Belirsiz"
    };
}
