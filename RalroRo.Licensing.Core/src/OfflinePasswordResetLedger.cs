using System.Text;

namespace RalroRo.Licensing.Core;

/// <summary>
/// Records applied offline password reset documents in the reset folder so that a document can
/// be applied once only. One tab-separated line per document: id, license id, device hash, UTC time.
/// A ledger that cannot be read throws, and the applier then refuses the document.
/// </summary>
public sealed class OfflinePasswordResetLedger
{
    private readonly string _path;

    public OfflinePasswordResetLedger(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Şifre sıfırlama defteri dizini boş.", nameof(directory));
        _path = Path.Combine(Path.GetFullPath(directory), "consumed-resets.ledger");
    }

    public bool IsConsumed(string documentId)
    {
        var id = (documentId ?? string.Empty).Trim();
        if (id.Length == 0 || !File.Exists(_path)) return false;
        return File.ReadLines(_path, Encoding.UTF8)
            .Any(line => string.Equals(line.Split('\t')[0].Trim(), id, StringComparison.OrdinalIgnoreCase));
    }

    public void MarkConsumed(string documentId, string licenseId, string deviceHash)
    {
        var id = (documentId ?? string.Empty).Trim();
        if (id.Length == 0) throw new ArgumentException("Şifre sıfırlama belge kimliği boş.", nameof(documentId));
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var line = string.Join("\t", id, Clean(licenseId), Clean(deviceHash), DateTimeOffset.UtcNow.ToString("O")) + "\n";
        File.AppendAllText(_path, line, new UTF8Encoding(false));
    }

    private static string Clean(string? value) => (value ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
}
