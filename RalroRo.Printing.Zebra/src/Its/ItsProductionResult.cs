namespace RalroRo.Printing.Zebra.Its;

/// <summary>
/// Outcome of one ItsCodeRegistry.AppendAndExport call: the records taken into production, the
/// repeats left out, and where the registry and this job's CSV/JSONL exports were written.
/// </summary>
public sealed record ItsProductionResult(
    IReadOnlyList<ItsCodeRecord> Accepted,
    IReadOnlyList<ItsCodeRecord> Duplicates,
    IReadOnlyList<string> Messages,
    string RegistryPath,
    string CsvPath,
    string JsonlPath);
