using System.Collections.Concurrent;
using System.Windows.Forms;

namespace RalroRo.Tests;

/// <summary>
/// Brings awaits back to the test's UI thread. Mono's WindowsFormsSynchronizationContext posts to the
/// first thread that ever used it, so a test thread drains its own queue instead.
/// </summary>
internal sealed class PumpContext : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Call, object? State)> _queue = new();
    public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));
    public void Drain() { while (_queue.TryDequeue(out var item)) item.Call(item.State); }
}

/// <summary>The WinForms tests' STA thread (xvfb-run) and the pump of its awaits.</summary>
internal static class StaThread
{
    public static readonly ThreadLocal<PumpContext> Pump = new(() => new PumpContext());

    public static void RunOnSta(Action action)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { action(); }
            catch (Exception ex) { failure = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    public static void PumpUntil(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Pump.Value!.Drain();
            Thread.Sleep(5);
        }

        Assert.True(done(), "Beklenen durum 30 saniyede oluşmadı.");
    }
}
