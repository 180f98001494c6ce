/*
 * Runs two loops until stopped: one polls the Family server every 30 seconds and updates a shared
 * cached pause, and the other applies that cached pause to the child's sessions every second. The
 * loops hand the cache between them with Volatile reads and writes, and connectionState and the
 * last pause result are exposed for diagnostics.
 */
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;

namespace CytaLix.ChildGuard;

// Cached policy is immediate; every second re-applies the fail-closed state to the child,
// including installations that were offline when a parent paused them.
internal sealed class GuardFamilyPauseWorker
{
    readonly GuardStore store;
    readonly IChildSessionAccess sessions;
    CachedFamilyPause? cached;
    volatile string connectionState = "not-configured";
    ChildPauseResult lastPauseResult;

    public GuardFamilyPauseWorker(GuardStore store, IChildSessionAccess sessions)
    {
        this.store = store;
        this.sessions = sessions;
    }

    // Read-only diagnostics.
    internal string ConnectionState => connectionState;
    internal ChildPauseResult LastPauseResult => Volatile.Read(ref lastPauseResult);

    internal async Task Run(CancellationToken stopping)
    {
        using var connection = new GuardFamilyConnection(store);
        // Without a stored enrollment the worker returns at once and stays not-configured; a
        // mismatched enrollment or cache makes Restore or ReadCached throw instead.
        if (!connection.Restore()) return;
        cached = connection.ReadCached(); connectionState = "connecting";
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        var running = linked.Token;
        var polling = Task.Run(async () =>
        {
            while (!running.IsCancellationRequested)
            {
            // Passing the last accepted cache lets Poll refuse a lower revision; a timeout that
            // isn't a stop, or one of the listed errors, only marks the connection offline and
            // keeps the previous cache in force.
            try { var next = await connection.Poll(Volatile.Read(ref cached), running);
                Volatile.Write(ref cached, next); connectionState = "connected"; }
            catch (OperationCanceledException) when (!running.IsCancellationRequested) { connectionState = "offline"; }
            catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or
                InvalidDataException or JsonException or IOException or System.ComponentModel.Win32Exception)
                { connectionState = "offline"; } // enrolled parent/child blocking remains fail-closed
            await Task.Delay(TimeSpan.FromSeconds(30), running);
            }
        });
        var enforcing = Task.Run(async () =>
        {
            while (!running.IsCancellationRequested)
            {
                var local = Volatile.Read(ref cached);
                // Nothing is applied until a cache exists, either read from disk at start or
                // produced by the first successful poll.
                if (local is not null)
                {
                    // The store state is reread on every pass; a listed failure records
                    // ChildPauseResult(0, 0, true) instead of ending the loop.
                    try { var now = DateTimeOffset.UtcNow;
                        Volatile.Write(ref lastPauseResult, ChildSessionPause.Apply(
                            store.Read(), local.Paused, now, sessions));
                    }
                    catch (Exception exception) when (exception is IOException or InvalidDataException or
                        UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                        { Volatile.Write(ref lastPauseResult, new ChildPauseResult(0, 0, true)); }
                }
                await Task.Delay(TimeSpan.FromSeconds(1), running);
            }
        });
        // If either loop ends, including through an unlisted exception, the other loop is
        // cancelled; WhenAll then rethrows that exception or the cancellation raised by the
        // delays.
        await Task.WhenAny(polling, enforcing); linked.Cancel();
        await Task.WhenAll(polling, enforcing);
    }
}
