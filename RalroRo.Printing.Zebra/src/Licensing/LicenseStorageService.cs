/*
 * Keeps the licence as JSON in license.lic under a root directory, mirrors it to a machine-wide
 * location under the common application data folder, and records a state document on each save.
 * Reads go only to the root file, and any read failure is reported as no licence.
 * CaptureSnapshotAsync and RestoreSnapshotAsync work as a pair around a change. The snapshot holds
 * the bytes, or the absence, of each file SaveAsync can write plus their .bak siblings, and
 * restoring rewrites or deletes each one to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRo.MerkeziLisans;
using RalroRo.Printing.Zebra.Storage;

namespace RalroRo.Printing.Zebra.Licensing;

public sealed class LicenseStorageService
{
    private const string LicenseFileName = "license.lic";
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively; the same options are
    /// used for every JSON read and write here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _root;
    private readonly string _licensePath;

    public LicenseStorageService(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);

        _root = root;
        _licensePath = Path.Combine(root, LicenseFileName);
        // Created eagerly, so a root that cannot be created fails in the constructor rather than
        // at the first save.
        Directory.CreateDirectory(_root);
    }

    public string Root => _root;
    public string LicensePath => _licensePath;
    /// <summary>
    /// The standard folders do not depend on the root passed in, so every instance shares the same
    /// mirror and state paths.
    /// </summary>
    public string StandardLicenseFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalroRo", "Licensing", "Licenses", "ZebraLabelEditor");
    public string StandardStateFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalroRo", "Licensing", "State", "ZebraLabelEditor");
    public string StandardLicensePath => Path.Combine(StandardLicenseFolder, LicenseFileName);
    public string StatePath => Path.Combine(StandardStateFolder, "license-state.json");

    public async Task<LicenseFile?> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(_licensePath))
            {
                return null;
            }

            return await AtomicFileWriter.ReadJsonWithBackupAsync<LicenseFile>(_licensePath, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Missing files and unreadable or corrupt files both produce null, so callers cannot
            // tell them apart.
            return null;
        }
    }

    /// <summary>
    /// Writes a licence the caller has already verified: the local file (with its .bak), the
    /// standard-path mirror and the import state ("ImportedAndValidated"). A mirror failure is only
    /// noted in license-mirror-warning.txt when tolerateMirrorFailure is true (the install
    /// transaction passes false so it rolls back instead); a state that cannot be written to
    /// StatePath goes to license-state.json under the root with a license-state-warning.txt.
    /// </summary>
    public async Task SaveAsync(LicenseFile license, CancellationToken cancellationToken = default, bool tolerateMirrorFailure = true)
    {
        ArgumentNullException.ThrowIfNull(license);
        // The root file is written first and with no catch; if it fails, neither the mirror nor
        // the state is written.
        await AtomicFileWriter.WriteJsonAsync(_licensePath, license, JsonOptions, cancellationToken).ConfigureAwait(false);

        try
        {
            await AtomicFileWriter.WriteJsonAsync(StandardLicensePath, license, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (tolerateMirrorFailure && ex is not OperationCanceledException)
        {
            await AtomicFileWriter.WriteTextAsync(Path.Combine(_root, "license-mirror-warning.txt"), $"{DateTimeOffset.UtcNow:O} {StandardLicensePath}: {ex.Message}", cancellationToken).ConfigureAwait(false);
        }

        var now = DateTimeOffset.UtcNow;
        var state = new RalroRo.Licensing.Core.LicenseStateDocument
        {
            ProductRole = "ZebraLabelEditor",
            LastSuccessfulLocalValidationUtc = now,
            LastSeenLocalTimeUtc = now,
            LastLicenseFilePath = _licensePath,
            LastImportStatus = "ImportedAndValidated"
        };
        try
        {
            await AtomicFileWriter.WriteJsonAsync(StatePath, state, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // If this fallback write also fails, its exception propagates to the caller; the
            // fallback file is one of the paths SnapshotPaths covers.
            await AtomicFileWriter.WriteJsonAsync(Path.Combine(_root, "license-state.json"), state, JsonOptions, cancellationToken).ConfigureAwait(false);
            await AtomicFileWriter.WriteTextAsync(Path.Combine(_root, "license-state-warning.txt"), $"{now:O} {StatePath}: {ex.Message}", cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads every path from SnapshotPaths; a null content marks a file that did not exist, which
    /// restore later deletes.
    /// </summary>
    public async Task<LicenseStorageSnapshot> CaptureSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var files = new List<LicenseStorageFileSnapshot>();
        foreach (var path in SnapshotPaths())
        {
            files.Add(new LicenseStorageFileSnapshot(
                path,
                File.Exists(path) ? await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false) : null));
        }

        return new LicenseStorageSnapshot(files);
    }

    public async Task RestoreSnapshotAsync(LicenseStorageSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Files are restored one at a time in snapshot order; an exception stops the loop and
        // leaves the remaining files as they are.
        foreach (var item in snapshot.Files)
        {
            await RestoreFileAsync(item.Path, item.Content, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Six files, each followed by its .bak sibling, giving twelve paths; the variable named
    /// warning holds the root fallback state file.
    /// </summary>
    private IEnumerable<string> SnapshotPaths()
    {
        var warning = Path.Combine(_root, "license-state.json");
        var mirrorWarning = Path.Combine(_root, "license-mirror-warning.txt");
        var stateWarning = Path.Combine(_root, "license-state-warning.txt");

        foreach (var path in new[] { _licensePath, StandardLicensePath, StatePath, warning, mirrorWarning, stateWarning })
        {
            yield return path;
            yield return path + ".bak";
        }
    }

    private static async Task RestoreFileAsync(string path, byte[]? content, CancellationToken cancellationToken)
    {
        if (content is null)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return;
        }

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A unique temp name in the target's own directory, such as license.lic.<32 hex
        // digits>.rollback.tmp, so CreateNew never collides with a leftover and the move replaces
        // the target in one step.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".rollback.tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Forces the bytes to disk before the move, so the data is durable before it takes
                // the target's place.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // The temp file is still present only when the write or move failed; after a
            // successful move it no longer exists.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Only deserializes the given file; nothing is verified or stored. A missing file or invalid
    /// JSON throws, and a JSON literal null gives null.
    /// </summary>
    public async Task<LicenseFile?> ImportFromFileAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        using var stream = File.OpenRead(sourcePath);
        return await JsonSerializer.DeserializeAsync<LicenseFile>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the stored bytes unchanged, overwriting any file at targetPath; does nothing when
    /// there is no local licence.
    /// </summary>
    public async Task ExportReadableCopyAsync(string targetPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_licensePath))
        {
            return;
        }

        var bytes = await File.ReadAllBytesAsync(_licensePath, cancellationToken).ConfigureAwait(false);

        var directory = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllBytesAsync(targetPath, bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes only the root license.lic; the mirror, the state files and any .bak remain. Because
    /// LoadAsync checks that file's existence first, a later load returns null even if a .bak is
    /// left behind.
    /// </summary>
    public void DeleteLocalLicenseOnly()
    {
        try
        {
            if (File.Exists(_licensePath))
            {
                File.Delete(_licensePath);
            }
        }
        catch
        {
            // Shutdown/license removal cleanup must not prevent exit.
        }
    }
}
