/*
 * Carries the settings a desktop host gives the AI client: target surface, API address, workspace,
 * client identity, an optional operator profile session and host callbacks.
 * ValidateAndResolveEndpoint checks these settings and then resolves the API base URI.
 * ToClientOptions runs that check before it builds any options, and ToProfileSessionInfo turns the
 * profile fields into a session description.
 */
using RalroRo.Ai.Client;
using RalroRo.Mes.Contracts;

namespace RalroRo.Ai.Desktop;

public sealed class RalroRoAiDesktopContext
{
    public RalroRoAiSurface Surface { get; init; }
    public string ApiBaseUrl { get; init; } = string.Empty;
    public string Workspace { get; init; } = "RALRORO";
    public string TrackId { get; init; } = string.Empty;
    public string WindowTitle { get; init; } = "RalroRo AI";
    public string ClientName { get; init; } = "RalroRo AI Desktop";
    public string AppVersion { get; init; } = "1.0.0";
    public string SystemName { get; init; } = Environment.MachineName;
    public string ProfileSessionToken { get; init; } = string.Empty;
    public long ProfileUserId { get; init; }
    public string ProfileUserName { get; init; } = string.Empty;
    public string ProfileDisplayName { get; init; } = string.Empty;
    public IReadOnlyList<string> ProfileRoles { get; init; } = [];
    public DateTimeOffset ProfileSessionExpiresAt { get; init; }
    public Func<bool>? IsProfileCurrent { get; init; }
    /// <summary>
    /// A token made only of whitespace counts as no session.
    /// </summary>
    public bool HasProfileSession => !string.IsNullOrWhiteSpace(ProfileSessionToken);
    public Func<RalroRoAiWindowSnapshot>? CaptureWindow { get; init; }
    public Func<int, ChestnyAssistantSelection>? SelectChestnySource { get; init; }
    public Func<RalroRoAssistantGuideStep, CancellationToken, Task<string>>? Guide { get; init; }

    public Uri ValidateAndResolveEndpoint()
    {
        if (Surface == RalroRoAiSurface.None)
            throw new InvalidOperationException("RalroRo AI yüzeyi belirtilmemiş.");
        if (string.IsNullOrWhiteSpace(Workspace))
            throw new InvalidOperationException("RalroRo AI çalışma alanı belirtilmemiş.");
        // Only the QcProfile and ParkurUi surfaces require a live profile session, so other
        // surfaces pass with an empty or expired token.
        if (Surface is RalroRoAiSurface.QcProfile or RalroRoAiSurface.ParkurUi)
        {
            if (!HasProfileSession)
                throw new InvalidOperationException("Parkur AI için aktif operatör/profil oturumu zorunludur.");
            // An expiry equal to the current UTC time already fails, and so does an expiry that
            // was never set, because the default value is the minimum date.
            if (ProfileSessionExpiresAt <= DateTimeOffset.UtcNow)
                throw new InvalidOperationException("Parkur AI profil oturumunun süresi dolmuş. Parkur profilinden yeniden giriş yapın.");
        }
        return RalroRoAiEndpointResolver.ResolveApiBaseUri(ApiBaseUrl);
    }

    /// <summary>
    /// Builds a session that is neither a service nor a root session. A blank display name falls
    /// back to the user name, and a null role list becomes empty.
    /// </summary>
    internal RalroRoAiSessionInfo ToProfileSessionInfo()
    {
        if (!HasProfileSession)
            throw new InvalidOperationException("Parkur AI profil oturumu bulunamadı.");
        return new()
        {
            UserId = ProfileUserId, UserName = ProfileUserName,
            DisplayName = string.IsNullOrWhiteSpace(ProfileDisplayName) ? ProfileUserName : ProfileDisplayName,
            Roles = ProfileRoles?.ToArray() ?? [], ExpiresAt = ProfileSessionExpiresAt,
            IsServiceSession = false, IsRootSession = false
        };
    }

    internal RalroRoAiClientOptions ToClientOptions()
    {
        // Invalid settings throw here, before any options object is built.
        var endpoint = ValidateAndResolveEndpoint();
        return new()
        {
            ApiBaseUrl = endpoint.ToString(),
            ClientType = "Desktop", ClientName = string.IsNullOrWhiteSpace(ClientName) ? "RalroRo AI Desktop" : ClientName.Trim(),
            DeviceId = Environment.MachineName, AppVersion = string.IsNullOrWhiteSpace(AppVersion) ? "1.0.0" : AppVersion.Trim(),
            SystemName = string.IsNullOrWhiteSpace(SystemName) ? Environment.MachineName : SystemName.Trim(), ClientPlatform = "Windows",
        };
    }
}
