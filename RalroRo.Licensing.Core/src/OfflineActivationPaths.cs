/*
 * Lays out the offline activation folder tree. A root, either given or under machine-wide
 * application data, holds Requests, Licenses, State and Logs branches, each split per product
 * through Safe, and a mirror root sits apart from it. The properties only compute path strings;
 * EnsureProduct is what creates a product's folders.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace RalroRo.Licensing.Core;

/// <summary>
/// RalroRo ürünleri için ortak çevrimdışı iş alanı.
/// </summary>
public sealed class OfflineActivationPaths
{
    public const string CommonRootFolderName = "RalroRo";
    public const string LicensingFolderName = "Licensing";

    /// <summary>
    /// A given root places the mirror inside it as "Mirror" unless mirrorRoot is supplied. With no
    /// root, the mirror defaults to per-user local application data rather than the machine-wide
    /// folder. Supplied roots are trimmed and made absolute against the current directory.
    /// </summary>
    public OfflineActivationPaths(string? root = null, string? mirrorRoot = null)
    {
        bool explicitRoot = !string.IsNullOrWhiteSpace(root);
        Root = explicitRoot
            ? Path.GetFullPath(root!.Trim())
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                CommonRootFolderName,
                LicensingFolderName);
        MirrorRoot = !string.IsNullOrWhiteSpace(mirrorRoot)
            ? Path.GetFullPath(mirrorRoot!.Trim())
            : explicitRoot
                ? Path.Combine(Root, "Mirror")
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    CommonRootFolderName,
                    "LicenseMirror");
    }

    public string Root { get; }
    public string MirrorRoot { get; }
    public string RequestsRoot => Path.Combine(Root, "Requests");
    public string LicensesRoot => Path.Combine(Root, "Licenses");
    public string StateRoot => Path.Combine(Root, "State");
    public string LogsRoot => Path.Combine(Root, "Logs");

    public string PendingRequests(string productRole) => Path.Combine(RequestsRoot, Safe(productRole), "pending");
    public string SentRequests(string productRole) => Path.Combine(RequestsRoot, Safe(productRole), "sent");
    public string FailedRequests(string productRole) => Path.Combine(RequestsRoot, Safe(productRole), "failed");
    public string ProductLicenses(string productRole) => Path.Combine(LicensesRoot, Safe(productRole));
    public string ProductState(string productRole) => Path.Combine(StateRoot, Safe(productRole));
    public string ProductLogs(string productRole) => Path.Combine(LogsRoot, Safe(productRole));
    /// <summary>The installed licence and its state file, as 005 LicenseStorageService names them.</summary>
    public string LicenseFile(string productRole) => Path.Combine(ProductLicenses(productRole), "license.lic");
    public string StateFile(string productRole) => Path.Combine(ProductState(productRole), "license-state.json");
    /// <summary>
    /// Keyed by product code instead of role, and EnsureProduct does not create it.
    /// </summary>
    public string ProductMirror(string productCode) => Path.Combine(MirrorRoot, Safe(productCode));

    /// <summary>
    /// Creates all six per-role folders; folders that already exist are left as they are, so
    /// repeated calls are harmless.
    /// </summary>
    public void EnsureProduct(string productRole)
    {
        Directory.CreateDirectory(PendingRequests(productRole));
        Directory.CreateDirectory(SentRequests(productRole));
        Directory.CreateDirectory(FailedRequests(productRole));
        Directory.CreateDirectory(ProductLicenses(productRole));
        Directory.CreateDirectory(ProductState(productRole));
        Directory.CreateDirectory(ProductLogs(productRole));
    }

    /// <summary>
    /// Turns a name into one path segment. Runs of characters outside A-Z, a-z, 0-9, "_", "." and
    /// "-" become a single "_", then leading and trailing "_", "." and "-" are trimmed. For
    /// example, " My App/2 " gives "My_App_2", while "../" or a blank value gives "Unknown".
    /// </summary>
    public static string Safe(string? value)
    {
        string safe = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(safe)) return "Unknown";
        safe = Regex.Replace(safe, "[^A-Za-z0-9_.-]+", "_");
        safe = safe.Trim('_', '.', '-');
        return string.IsNullOrWhiteSpace(safe) ? "Unknown" : safe;
    }
}
