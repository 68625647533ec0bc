/*
 * Deserialization shape for a license status response: a success flag, status text, known, active
 * and revoked flags, and an optional revocation command. Any JSON properties without a matching
 * member are kept in Extra.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRo.MerkeziLisans;

internal sealed class MerkeziLisansStatusEnvelope
{
    public bool Ok { get; set; }
    public string Status { get; set; } = string.Empty;
    public bool Known { get; set; }
    public bool Active { get; set; }
    public bool Revoked { get; set; }
    public MerkeziLisansRevocationCommand? RevocationCommand { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}
