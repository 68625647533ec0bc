/*
 * Holds the outcome of mapping a spreadsheet's cells to product and box code roles, and lets the
 * caller edit those roles before the result is used. Cells and Columns are shared state: role
 * edits change cells, and then the column roles, the product-to-box links and the Errors/Warnings
 * lists are rebuilt in that order. Code lists, counts and the detected format are recomputed from
 * Cells on every read, so they never go stale but are not cheap. Validate must run after any edit,
 * and each public edit method calls it itself.
 */
namespace RalroRo.RusCodes;

public sealed class RusCodeMappingResult
{
    public string FileName { get; init; } = string.Empty;
    public string SourceMode { get; init; } = string.Empty;
    public RusCodeMappingPurpose Purpose { get; init; }
    public List<RusCodeMappingCell> Cells { get; init; } = [];
    public List<RusCodeMappingColumn> Columns { get; init; } = [];
    /// <summary>
    /// Raw rows as read from the source; SourceRowCount reports their count.
    /// </summary>
    internal List<List<string>> SourceRows { get; set; } = [];
    public List<string> Errors { get; } = [];
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// Defaults to 1; SetDataStartRow changes it through the engine.
    /// </summary>
    public int DataStartRow { get; internal set; } = 1;

    public bool HasManualChanges { get; private set; }
    public int SourceRowCount => SourceRows.Count;
    public IReadOnlyList<string> ProductCodes
    {
        get
        {
            // Blank normalized values are skipped here, but not in LinkedProductCount or
            // GroupSizes.
            var products = Cells
                .Where(x => x.Role == RusCodeRole.Product && !string.IsNullOrWhiteSpace(x.NormalizedValue))
                .ToList();
            var boxCodes = BoxCodes;
            var boxOrder = boxCodes
                .Select((code, index) => new { code, index })
                .ToDictionary(x => x.code, x => x.index, StringComparer.Ordinal);
            // With boxes present, products are grouped in the order their parent box first appears
            // in BoxCodes, and then by row and column. Unlinked products, or products whose parent
            // is not in the list, sort last through int.MaxValue. For example, with boxes B1 then
            // B2, a row-3 product of B2 comes after a row-7 product of B1.
            var ordered = boxCodes.Count == 0
                ? products.OrderBy(x => x.SourceRow).ThenBy(x => x.SourceColumn)
                : products.OrderBy(x => boxOrder.TryGetValue(x.ParentBoxCode, out var order) ? order : int.MaxValue).ThenBy(x => x.SourceRow).ThenBy(x => x.SourceColumn);
            // Distinct keeps the first occurrence, so a duplicated code keeps its earliest sorted
            // position.
            return ordered
                .Select(x => x.NormalizedValue)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
    }
    /// <summary>
    /// The order follows the order of the Cells list. Duplicates and blank values are dropped.
    /// </summary>
    public IReadOnlyList<string> BoxCodes => Cells
        .Where(x => x.Role == RusCodeRole.Box)
        .Select(x => x.NormalizedValue)
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .Distinct(StringComparer.Ordinal)
        .ToList();
    public int LinkedProductCount => Cells.Count(x => x.Role == RusCodeRole.Product && !string.IsNullOrWhiteSpace(x.ParentBoxCode));
    /// <summary>
    /// When columns still need roles, unknown data is counted per column through DataCount;
    /// otherwise unknown cells are counted one by one.
    /// </summary>
    public int UnknownCount => RequiresColumnSelection
        ? Columns.Where(x => x.Role == RusCodeRole.Unknown).Sum(x => x.DataCount)
        : Cells.Count(x => x.Role == RusCodeRole.Unknown);
    public bool HasSingleDataColumn => Columns.Count == 1;
    /// <summary>
    /// Box files never need a per-column choice, whatever their column count.
    /// </summary>
    public bool RequiresColumnSelection => Purpose != RusCodeMappingPurpose.BoxFile && Columns.Count > 1;
    public bool HasUnassignedColumns => Columns.Any(x => x.Role == RusCodeRole.Unknown);
    /// <summary>
    /// Valid means there are no errors and at least one code of the kind the purpose needs: box
    /// codes for a box file, product codes otherwise.
    /// </summary>
    public bool IsValid => Errors.Count == 0 && (Purpose == RusCodeMappingPurpose.BoxFile ? BoxCodes.Count > 0 : ProductCodes.Count > 0);

    /// <summary>
    /// The products-only label requires no boxes, and the box-only label requires zero products.
    /// </summary>
    public string DetectedFormat => ProductCodes.Count switch
    {
        > 0 when BoxCodes.Count > 0 => "Birleşik Ürün + Koli",
        > 0 => "Sadece Ürün",
        0 when BoxCodes.Count > 0 => "Sadece Koli / KİTU",
        _ => "Belirsiz"
    };

    /// <summary>
    /// Counts linked products per box code. Products with an empty normalized value still count.
    /// </summary>
    public IReadOnlyDictionary<string, int> GroupSizes => Cells
        .Where(x => x.Role == RusCodeRole.Product && !string.IsNullOrWhiteSpace(x.ParentBoxCode))
        .GroupBy(x => x.ParentBoxCode, StringComparer.Ordinal)
        .ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal);

    public void SetDataStartRow(int rowNumber) => RusCodeMappingEngine.RebuildFromDataStart(this, rowNumber);
    internal void ResetManualChanges() => HasManualChanges = false;

    public void AssignRole(IEnumerable<int> cellIds, RusCodeRole role)
    {
        // A HashSet makes each membership check constant time, and duplicate ids have no extra
        // effect.
        var ids = cellIds.ToHashSet();
        foreach (var cell in Cells.Where(x => ids.Contains(x.Id)))
        {
            cell.Role = role;
            // Product, Box and Ignore keep a normalized value; any other role clears it, which
            // keeps such cells out of every code list.
            cell.NormalizedValue = role is RusCodeRole.Product or RusCodeRole.Box or RusCodeRole.Ignore
                ? RusCodeMappingEngine.NormalizeCode(cell.RawValue) : string.Empty;
            cell.DetectionReason = "Kullanıcı tarafından seçildi";
            if (role != RusCodeRole.Product) cell.ParentBoxCode = string.Empty;
        }
        HasManualChanges = true;
        // Recomputes column roles first, then drops every product link, then validates. Links made
        // by AssignProductsToBox are therefore lost after any role change.
        RefreshColumnRoles();
        RebuildColumnLinks();
        Validate();
    }

    public void AssignColumnRole(int sourceColumn, RusCodeRole role)
    {
        var column = Columns.FirstOrDefault(x => x.SourceColumn == sourceColumn);
        // An unknown column is ignored silently, and HasManualChanges is not set.
        if (column is null) return;
        column.Role = role;
        RusCodeMappingEngine.MaterializeColumn(this, column, role, "Sütun rolü kullanıcı tarafından seçildi", false);
        HasManualChanges = true;
        RebuildColumnLinks();
        Validate();
    }

    public void AssignProductsToBox(IEnumerable<int> productCellIds, string boxCode)
    {
        var normalized = RusCodeMappingEngine.NormalizeCode(boxCode);
        // The box code is normalized and checked before any cell is touched, so a blank code
        // leaves the result unchanged. The box does not need to exist; Validate reports a missing
        // parent.
        if (string.IsNullOrWhiteSpace(normalized)) throw new InvalidOperationException("Bağlanacak koli/KİTU kodu seçilmedi.");
        var ids = productCellIds.ToHashSet();
        // Column roles are not recomputed here, even though cells become products.
        foreach (var cell in Cells.Where(x => ids.Contains(x.Id)))
        {
            cell.Role = RusCodeRole.Product;
            cell.NormalizedValue = RusCodeMappingEngine.NormalizeCode(cell.RawValue);
            cell.ParentBoxCode = normalized;
            cell.DetectionReason = "Kullanıcı tarafından koliye bağlandı";
        }
        HasManualChanges = true;
        Validate();
    }

    public void ClearSelection()
    {
        foreach (var cell in Cells) cell.IsSelected = false;
    }

    /// <summary>
    /// Lists are cleared first, so each call fully replaces earlier messages. Samples are capped at
    /// 10 or 5, and the counts in the messages are sample sizes, not totals.
    /// </summary>
    public void Validate()
    {
        Errors.Clear();
        Warnings.Clear();
        var products = Cells.Where(x => x.Role == RusCodeRole.Product && !string.IsNullOrWhiteSpace(x.NormalizedValue)).ToList();
        var boxes = Cells.Where(x => x.Role == RusCodeRole.Box && !string.IsNullOrWhiteSpace(x.NormalizedValue)).ToList();

        var duplicateProducts = products.GroupBy(x => x.NormalizedValue, StringComparer.Ordinal).Where(x => x.Count() > 1).Take(10).ToList();
        var duplicateBoxes = boxes.GroupBy(x => x.NormalizedValue, StringComparer.Ordinal).Where(x => x.Count() > 1).Take(10).ToList();
        var boxSet = boxes.Select(x => x.NormalizedValue).ToHashSet(StringComparer.Ordinal);
        var conflicts = products.Select(x => x.NormalizedValue).Intersect(boxSet, StringComparer.Ordinal).Take(10).ToList();
        var invalidProducts = products.Where(x => !ChestnyCodeFormat.ValidateBuildingMaterial(x.NormalizedValue).IsPrintableMarkingCode).Take(5).ToList();
        if (invalidProducts.Count > 0) Errors.Add($"Ürün seçilen sütunda yapı malzemesi sözleşmesine uygun tam Chestny ZNAK LongCode/ShortCode olmayan {invalidProducts.Count} örnek bulundu: {string.Join(", ", invalidProducts.Select(x => $"satır {x.SourceRow} {Mask(x.RawValue)} ({ChestnyCodeFormat.ValidateBuildingMaterial(x.NormalizedValue).Error})"))}.");
        // A box cell passes if it either looks like a box code or is a full printable marking
        // code.
        var invalidBoxes = boxes.Where(x => !RusCodeMappingEngine.LooksLikeBoxCode(x.NormalizedValue) && !ChestnyCodeFormat.ValidateBuildingMaterial(x.NormalizedValue).IsPrintableMarkingCode)
            .Take(5).ToList();
        if (invalidBoxes.Count > 0) Errors.Add($"Koli/KİTU seçilen sütunda geçerli AI 00/SSCC veya tam Chestny ZNAK kodu olmayan {invalidBoxes.Count} örnek bulundu: {string.Join(", ", invalidBoxes.Select(x => $"satır {x.SourceRow} {Mask(x.RawValue)}"))}.");
        foreach (var item in duplicateProducts)
            Errors.Add($"Ürün kodu birden fazla satırda seçilmiş: {Mask(item.Key)} ({item.Count()} kayıt). ");
        foreach (var item in duplicateBoxes)
            Errors.Add($"Koli/KİTU kodu birden fazla satırda seçilmiş: {Mask(item.Key)} ({item.Count()} kayıt). ");
        if (conflicts.Count > 0) Errors.Add("Aynı kod hem Ürün hem Koli/KİTU olarak seçilemez: " + string.Join(", ", conflicts.Select(Mask)) + ".");

        // Link checks run only when both boxes and products exist. Without any box, links to
        // absent boxes go unreported.
        if (boxSet.Count > 0 && products.Count > 0)
        {
            var missingParents = products
                .Where(x => !string.IsNullOrWhiteSpace(x.ParentBoxCode) && !boxSet.Contains(x.ParentBoxCode))
                .Select(x => x.ParentBoxCode)
                .Distinct(StringComparer.Ordinal)
                .Take(10)
                .ToList();
            if (missingParents.Count > 0)
                Errors.Add("Ürünlerin bağlı olduğu bazı Koli/KİTU kodları listede yok: " + string.Join(", ", missingParents.Select(Mask)) + ".");
            var linkedParents = products.Select(x => x.ParentBoxCode).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.Ordinal);
            // The unlinked-box warning is raised only when at least one product is linked, so
            // files without any linking do not trigger it.
            var unlinkedBoxes = linkedParents.Count == 0 ? new List<string>() : boxSet.Where(x => !linkedParents.Contains(x)).Take(10).ToList();
            if (unlinkedBoxes.Count > 0)
                Warnings.Add($"{unlinkedBoxes.Count} Koli/KİTU için bağlı ürün bulunamadı. Örnek: {string.Join(", ", unlinkedBoxes.Select(Mask))}.");
        }
        if (Purpose != RusCodeMappingPurpose.BoxFile && products.Count == 0) Warnings.Add("Ürün olarak seçilmiş kayıt bulunmuyor. Bu veri tek başına iş emri oluşturamaz.");
        if (Purpose == RusCodeMappingPurpose.BoxFile && boxes.Count == 0) Warnings.Add("Koli/KİTU olarak seçilmiş kayıt bulunmuyor.");
        if (RequiresColumnSelection && HasUnassignedColumns) Errors.Add("Her dolu sütun için Ürün, Koli/KİTU veya Kullanma rolü seçilmelidir.");
        if (UnknownCount > 0) Warnings.Add($"{UnknownCount} hücre otomatik sınıflandırılmadı; gerekirse seçip Ürün, Koli veya Kullanma olarak işaretleyin.");
    }

    /// <summary>
    /// Values up to 12 characters are shown whole. Longer ones keep the first 6 and last 4
    /// characters; for example, a 20-character code "ABCDEF0123456789WXYZ" becomes "ABCDEF…WXYZ".
    /// </summary>
    private static string Mask(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Length <= 12 ? value : $"{value[..6]}…{value[^4..]}";
    private void RefreshColumnRoles()
    {
        foreach (var column in Columns)
        {
            var roles = Cells.Where(x => x.SourceColumn == column.SourceColumn).Select(x => x.Role).Distinct().ToList();
            // A column takes a role only when all its cells share it. Mixed roles give Unknown,
            // which blocks validity when column selection is required.
            column.Role = roles.Count == 1 ? roles[0] : RusCodeRole.Unknown;
        }
    }
    private void RebuildColumnLinks()
    {
        // Clears the parent box of every product cell; nothing is relinked here.
        foreach (var product in Cells.Where(x => x.Role == RusCodeRole.Product)) product.ParentBoxCode = string.Empty;
    }
}
