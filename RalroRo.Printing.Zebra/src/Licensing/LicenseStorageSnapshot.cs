/*
 * Immutable records that pair each captured license storage file's path with its raw bytes.
 */
using System.Collections.Generic;

namespace RalroRo.Printing.Zebra.Licensing;

public sealed record LicenseStorageSnapshot(
    IReadOnlyList<LicenseStorageFileSnapshot> Files);

public sealed record LicenseStorageFileSnapshot(
    string Path,
    byte[] Content);
