/*
 * Runs one verified update download per product role on the thread pool and publishes its progress
 * as an immutable snapshot for polling. Start stores a "Connecting" snapshot and launches
 * RunAsync. Each progress report and the final outcome then replace the snapshot under the shared
 * lock with a `with` copy that keeps the Id. BackgroundUpdateDownloads holds one session per role
 * and looks up snapshots by operation id.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace RalroRo.UpdateClient;
public sealed record UpdateTransferProgress(string State, long Received, long? Total);
public sealed record UpdateDownloadSnapshot(string Id, string ProductRole, string TargetVersion, string State, long Received = 0, long? Total = null, string Message = "", VerifiedUpdateStageResult? Result = null)
{
    /// <summary>
    /// Any other state, such as "Failed" or a state taken from the result, counts as finished.
    /// </summary>
    public bool Busy => State is "Connecting" or "Downloading" or "Verifying";
}
public sealed class UpdateDownloadSession
{
    UpdateDownloadSnapshot? _snapshot;
    readonly object _gate = new();
    readonly Func<VerifiedUpdateRequest, IProgress<UpdateTransferProgress>?, Task<VerifiedUpdateStageResult>> _stage;
    Task _completion = Task.CompletedTask;
    public UpdateDownloadSession() : this((request, progress) => VerifiedUpdateStager.StageAsync(request, transferProgress: progress)) { }
    /// <summary>
    /// The public constructor passes the default stager, and this one lets another staging function
    /// be injected.
    /// </summary>
    internal UpdateDownloadSession(Func<VerifiedUpdateRequest, IProgress<UpdateTransferProgress>?, Task<VerifiedUpdateStageResult>> stage) => _stage = stage;
    public UpdateDownloadSnapshot? Snapshot { get { lock (_gate) return _snapshot; } }
    /// <summary>
    /// A snapshot from a running download is kept, and only a finished or absent one is cleared.
    /// </summary>
    public void ClearCompleted() { lock (_gate) if (_snapshot?.Busy != true) _snapshot = null; }
    public Task Completion { get { lock (_gate) return _completion; } }
    public UpdateDownloadSnapshot Start(VerifiedUpdateRequest request)
    {
        VerifiedUpdateRequest copy;
        lock (_gate)
        {
            // A second Start during a download ignores the new request and returns the running
            // snapshot.
            if (_snapshot?.Busy == true) return _snapshot;
            // The JSON round trip gives the background run a separate request object from the
            // caller's.
            copy = JsonSerializer.Deserialize<VerifiedUpdateRequest>(JsonSerializer.Serialize(request))!;
            _snapshot = new(Guid.NewGuid().ToString("N"), copy.ProductRole, copy.LatestVersion, "Connecting", Message: "İndirme başlıyor…");
            // Completion lets callers await the run, and RunAsync itself never throws because it
            // catches every exception.
            _completion = Task.Run(() => RunAsync(copy));
            return _snapshot;
        }
    }
    async Task RunAsync(VerifiedUpdateRequest request)
    {
        try
        {
            // Reports run synchronously on the staging thread. Only state, byte counts and message
            // change, and the message depends on whether the state is "Verifying".
            var result = await _stage(request, new InlineTransferProgress(value => { lock (_gate) _snapshot = _snapshot! with { State = value.State, Received = value.Received, Total = value.Total, Message = value.State == "Verifying" ? "İndirme doğrulanıyor…" : "İndiriliyor…" }; })).ConfigureAwait(false);
            lock (_gate) _snapshot = _snapshot! with { Result = result, State = result.Success ? result.State : "Failed", Message = result.Success ? "İndirme hazır. Ne zaman yüklemek istersiniz?" : "İndirme tamamlanamadı. Yeniden deneyin." };
        }
        catch (Exception)
        {
            // Result stays null here, so Find can match this snapshot only by its Id.
            lock (_gate) _snapshot = _snapshot! with { State = "Failed", Message = "İndirme tamamlanamadı. Bağlantınızı kontrol edip yeniden deneyin." };
        }
    }
    private sealed class InlineTransferProgress(Action<UpdateTransferProgress> report) : IProgress<UpdateTransferProgress>
    {
        public void Report(UpdateTransferProgress value) => report(value);
    }
}

public static class BackgroundUpdateDownloads
{
    /// <summary>
    /// Role names that differ only in case share one session.
    /// </summary>
    static readonly ConcurrentDictionary<string, UpdateDownloadSession> Sessions = new(StringComparer.OrdinalIgnoreCase);
    public static UpdateDownloadSession ForProduct(string productRole) => Sessions.GetOrAdd(productRole, _ => new());
    /// <summary>
    /// Checks every session and returns the first snapshot whose own Id or result OperationId
    /// matches, or null if none does.
    /// </summary>
    public static UpdateDownloadSnapshot? Find(string operationId) => Sessions.Values.Select(x => x.Snapshot).FirstOrDefault(x => x is not null && (x.Id == operationId || x.Result?.OperationId == operationId));
}
