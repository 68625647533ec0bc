/*
 * Builds the assistant chat session for a desktop product window, tied to the user's active
 * profile session, and hands it to the shared chat window. One client is created per session and
 * shared by the Send, History, ClearHistory and Dispose delegates. Send forwards each message with
 * the latest window snapshot. For product queries it checks afterwards that the job, track and
 * product source have not changed. History stores the server's revision, which later chat and
 * clear requests send back.
 */
using RalroRo.Ai.Client;
using RalroRo.Chestny.Verification;
using RalroRo.Mes.Contracts;

namespace RalroRo.Ai.Desktop;

public sealed class RalroRoAiWpfWindow : AssistantChatWindow
{
    /// <summary>
    /// Builds the session before the base window exists, so a missing context or missing profile
    /// session makes construction throw.
    /// </summary>
    public RalroRoAiWpfWindow(RalroRoAiDesktopContext context)
        : base(CreateSession(context))
    {
    }

    /// <summary>Creates the common assistant panel session without opening a window.</summary>
    public static AssistantChatSession CreateSession(RalroRoAiDesktopContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The client is created before the profile check, so the failure path must dispose it
        // itself.
        var client = new RalroRoAiClient(context.ToClientOptions(), null);
        if (!context.HasProfileSession)
        {
            client.Dispose();
            throw new InvalidOperationException("Asistanı aktif ürün oturumunuzdan açın.");
        }

        client.AttachSession(context.ProfileSessionToken, context.ToProfileSessionInfo());
        // Shared by the closures below: it stays empty until a history page is loaded, and each
        // load replaces it.
        var historyRevision = "";
        return new AssistantChatSession
        {
            IdentityKey = context.ApiBaseUrl.TrimEnd('/') + "/" + context.ProfileUserId.ToString(),
            IsValid = () => context.ProfileSessionExpiresAt > DateTimeOffset.UtcNow &&
                (context.IsProfileCurrent?.Invoke() ?? true),
            // No host means nothing captured — never a phantom route.
            Capture = context.CaptureWindow ?? (() => null),
            Send = async (message, conversation, snapshot, cancellation) =>
            {
                var query = ChestnyAssistantQuery.Parse(message);
                // A selection is looked up only when the message parses as a query with a product
                // id; otherwise it is null.
                var selection = query?.ProductId is { } targetId
                    ? context.SelectChestnySource?.Invoke(targetId)
                    : null;
                var response = await client.ChatAsync(
                    new RalroRo.Mes.Contracts.RalroRoAiChatRequest
                    {
                        ChestnySelection = selection,
                        Message = message,
                        ConversationId = conversation,
                        HistoryRevision = historyRevision,
                        Surface = context.Surface,
                        Workspace = context.Workspace,
                        TrackId = context.TrackId,
                        Language = "tr",
                        WindowSnapshot = snapshot,
                        CurrentPage = snapshot?.Route ?? "",
                        CurrentPageTitle = snapshot?.Title ?? "",
                        UiContextObservedAtUtc = snapshot?.ObservedAtUtc,
                        ResearchDepth = RalroRoAiResearchDepth.Deep
                    },
                    cancellation);
                // After the reply arrives, the snapshot taken before sending is compared with a
                // fresh capture. For example, job 5 before and job 6 now throws and drops the
                // answer. When neither capture exists, both sides are null and the check passes.
                if (query is not null)
                {
                    var live = context.CaptureWindow?.Invoke();
                    if (snapshot?.SelectedJobId != live?.SelectedJobId ||
                        snapshot?.SelectedTrackId != live?.SelectedTrackId)
                    {
                        throw new InvalidOperationException("Sorgu sırasında iş veya Parkur değişti.");
                    }
                    if (selection is not null)
                    {
                        // Looks up the same product again; a changed hash or work-order item
                        // throws. So does a null result while the earlier selection had values.
                        var current = context.SelectChestnySource?.Invoke(selection.ProductId);
                        if (current?.SourceHash != selection.SourceHash ||
                            current?.WorkOrderItemId != selection.WorkOrderItemId)
                        {
                            throw new InvalidOperationException("Ürün kaynağı değişti.");
                        }
                    }
                }
                // Any reply that reports a physical command as executed is rejected rather than
                // shown.
                if (response.PhysicalCommandExecuted)
                {
                    throw new InvalidOperationException("Beklenmeyen asistan işlem bildirimi.");
                }
                // Missing suggestion lists become empty arrays, so the window never receives null
                // for them.
                return new AssistantChatReply
                {
                    Text = response.Answer,
                    ConversationId = response.ConversationId,
                    Steps = response.GuideSteps,
                    Suggestions = response.Suggestions ?? Array.Empty<string>(),
                    SuggestionTokens = response.SuggestionTokens ?? Array.Empty<string>(),
                    ChestnyInspection = response.ChestnyInspection
                };
            },
            History = async (cursor, cancellation) =>
            {
                var page = await client.GetHistoryAsync(context.Surface, cursor, cancellation);
                historyRevision = page.HistoryRevision;
                return page;
            },
            ClearHistory = cancellation =>
                client.ClearHistoryAsync(context.Surface, historyRevision, cancellation),
            Guide = context.Guide,
            Dispose = () =>
            {
                // The session is detached before the client is disposed.
                client.DetachSession();
                client.Dispose();
            }
        };
    }
}
