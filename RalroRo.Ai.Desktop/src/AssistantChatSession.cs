/*
 * Carries the operations a chat front end calls, as delegates, with a reply type for what sending
 * a message returns.
 */
using RalroRo.Mes.Contracts;

namespace RalroRo.Ai.Desktop;

public sealed class AssistantChatSession
{
    public string IdentityKey { get; init; } = "";
    /// <summary>
    /// Defaults make an unbound session report invalid, capture nothing, and throw
    /// InvalidOperationException on Send.
    /// </summary>
    public Func<bool> IsValid { get; init; } = () => false;
    public Func<RalroRo.Mes.Contracts.RalroRoAiWindowSnapshot?> Capture { get; init; } = () => null;

    public Func<string, string, RalroRo.Mes.Contracts.RalroRoAiWindowSnapshot?, CancellationToken, Task<AssistantChatReply>> Send { get; init; } =
        (_, _, _, _) => throw new InvalidOperationException("Asistan bağlantısı tanımlanmadı.");

    /// <summary>
    /// These are null when the session provides no history, guiding, clearing or cleanup, so
    /// callers must check.
    /// </summary>
    public Func<string, CancellationToken, Task<RalroRo.Mes.Contracts.RalroRoAssistantHistoryPage>>? History { get; init; }
    public Func<RalroRo.Mes.Contracts.RalroRoAssistantGuideStep, CancellationToken, Task<string>>? Guide { get; init; }
    public Func<CancellationToken, Task>? ClearHistory { get; init; }
    public Action? Dispose { get; init; }
}

public sealed class AssistantChatReply
{
    /// <summary>
    /// Strings and arrays default to empty, so only ChestnyInspection can be null.
    /// </summary>
    public string Text { get; init; } = "";
    public RalroRo.Mes.Contracts.ChestnyAssistantResult? ChestnyInspection { get; init; }
    public string ConversationId { get; init; } = "";
    public RalroRo.Mes.Contracts.RalroRoAssistantGuideStep[] Steps { get; init; } = [];
    public string[] Suggestions { get; init; } = [];
    public string[] SuggestionTokens { get; init; } = [];
}
