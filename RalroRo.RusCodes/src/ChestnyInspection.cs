/*
 * Records pairing a marking code with the job row it came from, plus the result of a single named
 * inspection check.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RalroRo.RusCodes;

public sealed record ChestnyInspectionSource(
    string JobKey,
    int RowId,
    string ProductName,
    string Code)
{
    /// <summary>
    /// Uppercase hex SHA-256 of JobKey, RowId and Code joined with newlines; ProductName does not
    /// affect it.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JobKey + "\n" + RowId + "\n" + Code)));
}

public sealed record ChestnyInspectionCheck(
    string Title,
    ChestnyInspectionState State,
    string Detail);
