/*
 * Stores one assistant appearance per identity as a JSON file under local application data,
 * normalizing it on both save and load. Load returns a default instance when the file is missing,
 * holds null or cannot be read or parsed.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRo.Mes.Contracts;

namespace RalroRo.Ai.Desktop;

public static class AssistantAppearanceStorage
{
    /// <summary>
    /// The identity is SHA-256 hashed and hex-encoded in lowercase, so any identity string maps to
    /// a fixed 64-character file name.
    /// </summary>
    private static string PathFor(string identity) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalroRo", "AssistantAppearance", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant() + ".json");
    public static RalroRoAssistantAppearance Load(string identity) { try { var p = PathFor(identity); return (File.Exists(p) ? JsonSerializer.Deserialize<RalroRoAssistantAppearance>(File.ReadAllText(p)) : null)?.Normalize() ?? new(); } catch { return new(); } }
    /// <summary>
    /// The JSON goes to a uniquely named temp file first and is then moved over the target with
    /// overwrite, rather than being written into the target in place.
    /// </summary>
    public static void Save(string identity, RalroRoAssistantAppearance value) { var p = PathFor(identity); Directory.CreateDirectory(Path.GetDirectoryName(p)!); var tmp = p + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(value.Normalize()), new UTF8Encoding(false)); File.Move(tmp, p, true); }
}
