/*
 * Searches local request folders for the newest saved license-request JSON that matches a machine
 * fingerprint and a license scope, and returns its request id and proof. Files come from a
 * machine-wide folder and a per-user folder for the product role, limited by size and count and
 * read newest first. Properties are looked up by name ignoring case, and a wrapping "request"
 * object is unwrapped when present. Unreadable or non-matching files are skipped silently, and
 * null means nothing matched.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
namespace RalroRo.Licensing.Core;

public static class RequestProofReceiptFinder
{
    public static RequestProofReceipt? FindRecent(string productRole, string machineFingerprint, string licenseScope)
    {
        // A null role falls back to empty, so the search then covers each base folder and
        // everything beneath it.
        var requestDirectories = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalroRo", "Licensing", "Requests", productRole ?? string.Empty),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalroRo", "LicenseRequests", productRole ?? string.Empty)
        };

        // Across both folders, files from 1 byte to 1 MiB are sorted newest first and only the 200
        // newest are read. The first match returns.
        foreach (var file in requestDirectories
            .Where(Directory.Exists)
            .SelectMany(directory => Directory.EnumerateFiles(directory, "*.json", SearchOption.AllDirectories))
            .Select(path => new FileInfo(path))
            .Where(candidate => candidate.Length > 0 && candidate.Length <= 1024L * 1024L)
            .OrderByDescending(candidate => candidate.LastWriteTimeUtc)
            .Take(200))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file.FullName));
                var root = document.RootElement;
                if (TryGet(root, "request", out var nested) && nested.ValueKind == JsonValueKind.Object)
                {
                    root = nested;
                }

                var machine = Read(root, "MachineFingerprint");
                var scope = Read(root, "LicenseScope");
                var requestId = Read(root, "RequestId");
                var proof = Read(root, "RequestProof").ToUpperInvariant();
                // Fingerprint and scope match ignoring case after trimming, and a null fingerprint
                // or scope never matches. The upper-cased proof must be 64 hex digits.
                if (!string.Equals(machine, machineFingerprint?.Trim(), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(scope, licenseScope?.Trim(), StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(requestId)
                    || proof.Length != 64
                    || proof.Any(ch => !Uri.IsHexDigit(ch)))
                {
                    continue;
                }

                return new RequestProofReceipt(
                    requestId,
                    proof,
                    Read(root, "ProductId"),
                    Read(root, "ProductDeviceId"),
                    Read(root, "InstallationId"));
            }
            catch
            {
            }
        }

        return null;
    }

    private static string Read(JsonElement element, string name)
    {
        return TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case. A non-object element makes
    /// EnumerateObject throw, and the caller's catch turns that into a skipped file.
    /// </summary>
    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
