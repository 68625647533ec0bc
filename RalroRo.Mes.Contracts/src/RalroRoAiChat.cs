/*
 * Plain serialization contracts shaped for System.Text.Json. They cover the full assistant chat
 * reply, a narrower public chat reply, a system health snapshot, and the catalog and save request
 * for per-user track access. The types hold data only. Every string defaults to empty or a fixed
 * text, and every collection defaults to an empty array, so a newly constructed instance never
 * exposes null lists or null strings.
 */
using System.Text.Json.Serialization;

namespace RalroRo.Mes.Contracts;

public sealed class RalroRoAiChatResponse
{
    /// <summary>
    /// The attribute leaves ChestnyInspection out of the written JSON when it is null. The other
    /// nullable members carry no such attribute, so their null handling follows whatever serializer
    /// options are in use.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ChestnyAssistantResult? ChestnyInspection { get; set; }
    public string ConversationId { get; set; } = string.Empty;
    public string InteractionId { get; set; } = string.Empty;
    public string Answer { get; set; } = string.Empty;
    /// <summary>
    /// Intent and Surface are enums with no initializer, so they start at the enum's zero value
    /// until assigned.
    /// </summary>
    public RalroRoAiIntent Intent { get; set; }
    public string ModelProvider { get; set; } = string.Empty;
    public bool GenerativeModelAvailable { get; set; }
    public bool NetworkUsed { get; set; }
    public bool SensitiveInputRedacted { get; set; }
    public bool PhysicalCommandExecuted { get; set; }
    public DateTimeOffset GeneratedAtUtc { get; set; }
    /// <summary>
    /// The list properties start as shared empty arrays rather than null. Callers can enumerate
    /// them without a null check, and a new list must be assigned, not appended to.
    /// </summary>
    public IReadOnlyList<RalroRoAiToolOperationDto> ToolOperations { get; set; } = Array.Empty<RalroRoAiToolOperationDto>();
    public MesAiAnswerDto? MesAnswer { get; set; }
    public RalroRoAiWorkDraftDto? WorkDraft { get; set; }
    public RalroRoAiResearchResultDto? Research { get; set; }
    public RalroRoAiSystemHealthDto? SystemHealth { get; set; }
    public IReadOnlyList<RalroRoAiCapabilityDto> Capabilities { get; set; } = Array.Empty<RalroRoAiCapabilityDto>();
    /// <summary>
    /// Workspace is the only identifier here that has a non-empty default; it is the literal
    /// "RALRORO".
    /// </summary>
    public string Workspace { get; set; } = "RALRORO";
    public RalroRoAiSurface Surface { get; set; }
    public RalroRoAssistantGuideStep[] GuideSteps { get; set; } = [];
    public IReadOnlyList<RalroRoAiSourceDto> Sources { get; set; } = Array.Empty<RalroRoAiSourceDto>();
    /// <summary>
    /// The default SafetyNotice is a fixed Turkish statement. It says the assistant gives no
    /// physical machine commands and that state-changing actions need authorization and explicit
    /// confirmation. This text is sent unless a caller overwrites it.
    /// </summary>
    public string SafetyNotice { get; set; } = "RalroRo AI fiziksel makine komutu vermez; durum değiştiren işlemler yetki ve açık onay gerektirir.";
    public string[] Suggestions { get; set; } = [];
    public string[] SuggestionTokens { get; set; } = [];
}

/// <summary>
/// A reduced public reply. It drops intent, tool operations, drafts, health and capabilities. It
/// adds AssistantName, SourcesVerified and a PrivacyNotice in place of the safety notice.
/// </summary>
public sealed class RalroRoAiPublicChatResponse
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ChestnyAssistantResult? ChestnyInspection { get; set; }
    public string ConversationId { get; set; } = string.Empty;
    public string InteractionId { get; set; } = string.Empty;
    public string Answer { get; set; } = string.Empty;
    public string AssistantName { get; set; } = "RalroRo AI";
    public string Provider { get; set; } = string.Empty;
    public bool GenerativeModelAvailable { get; set; }
    public bool NetworkUsed { get; set; }
    public bool SourcesVerified { get; set; }
    public bool SensitiveInputRedacted { get; set; }
    public DateTimeOffset GeneratedAtUtc { get; set; }
    public IReadOnlyList<RalroRoAiSourceDto> Sources { get; set; } = Array.Empty<RalroRoAiSourceDto>();
    /// <summary>
    /// The default PrivacyNotice is Turkish text asking users not to share passwords, license keys,
    /// tokens or personal secrets.
    /// </summary>
    public string PrivacyNotice { get; set; } = "Parola, lisans anahtarı, token ve kişisel sır paylaşmayın.";
    public RalroRoAssistantGuideStep[] GuideSteps { get; set; } = [];
    public string[] Suggestions { get; set; } = [];
    public string[] SuggestionTokens { get; set; } = [];
}

public sealed class RalroRoAiSystemHealthDto
{
    public string ModelProvider { get; set; } = string.Empty;
    public bool DatabaseReachable { get; set; }
    /// <summary>
    /// Track and work-order counts are int, while conversation and draft counts are long.
    /// </summary>
    public int ActiveTrackCount { get; set; }
    public int OpenWorkOrderCount { get; set; }
    public long ConversationCount { get; set; }
    public long DraftCount { get; set; }
    public bool PhysicalControlEnabled { get; set; }
    public bool ExternalResearchEnabled { get; set; }
    public DateTimeOffset CheckedAtUtc { get; set; }
    public IReadOnlyList<string> Findings { get; set; } = Array.Empty<string>();
}

public sealed class MesAccessTrackDto
{
    public string TrackId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public sealed class MesUserTrackScopeCatalogDto
{
    public DateTimeOffset GeneratedAtUtc { get; set; }
    public IReadOnlyList<MesAccessUserDto> Users { get; set; } = Array.Empty<MesAccessUserDto>();
    public IReadOnlyList<MesAccessTrackDto> Tracks { get; set; } = Array.Empty<MesAccessTrackDto>();
    public IReadOnlyList<MesUserTrackScopeDto> Scopes { get; set; } = Array.Empty<MesUserTrackScopeDto>();
    /// <summary>
    /// The default SafetyMessage is Turkish text saying that non-administrator users see only the
    /// tracks they have been explicitly allowed.
    /// </summary>
    public string SafetyMessage { get; set; } = "Yönetici dışındaki kullanıcılar yalnız açıkça izin verilen Parkurları görebilir.";
}

public sealed class MesUserTrackScopeSaveRequest
{
    public long UserId { get; set; }
    public string TrackId { get; set; } = string.Empty;
    public bool Allowed { get; set; }
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// ExpectedRevision carries the revision the caller last read, so the saved scope can be
    /// compared with the current one. This type does not perform that comparison.
    /// </summary>
    public long ExpectedRevision { get; set; }
}
