/*
 * Plain data shapes for the assistant: capabilities with a risk level and an on/off flag,
 * conversation history messages, research results with their sources, and fields read from the
 * window the assistant is opened on. String properties start empty rather than null.
 */
namespace RalroRo.Mes.Contracts;

public sealed class RalroRoAiCapabilityDto
{
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// A capability built without setting Risk counts as ReadOnly, and Enabled starts false.
    /// </summary>
    public RalroRoAiActionRisk Risk { get; set; } = RalroRoAiActionRisk.ReadOnly;
    public bool Enabled { get; set; }
}

/// <summary>
/// One message of a conversation's history page.
/// </summary>
public sealed class RalroRoAssistantMessage
{
    public string InteractionId { get; set; } = "";
    /// <summary>
    /// "user" or "assistant".
    /// </summary>
    public string Role { get; set; } = "";
    public string Text { get; set; } = "";
    public System.DateTimeOffset CreatedAtUtc { get; set; }
}

public sealed class RalroRoAiResearchResultDto
{
    /// <summary>
    /// Sources starts as an empty array, so readers can enumerate it without a null check unless a
    /// caller assigns null.
    /// </summary>
    public IReadOnlyList<RalroRoAiSourceDto> Sources { get; set; } = Array.Empty<RalroRoAiSourceDto>();
}

public sealed class RalroRoAiSourceDto
{
    public string SourceType { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Snippet { get; set; } = string.Empty;
}

/// <summary>
/// One field read from the window the assistant is opened on.
/// </summary>
public sealed class RalroRoAiWindowField
{
    public string FieldId { get; set; } = "";
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public bool Enabled { get; set; }
    public string DisabledReason { get; set; } = "";
    public string ValidationMessage { get; set; } = "";
}
