using System.IO;
using System.Security.Principal;

namespace CytaLix.ChildGuard;

internal sealed record ChildSession(uint Id, string? Sid, bool Active);

internal sealed record ChildPauseResult(int MatchingActiveSessions, int DisconnectRequests, bool IdentityUncertain);

// Pauses only the paired child by disconnecting its active sessions. It never
// touches another account's sessions. A session whose user cannot be named is
// reported as uncertain instead of being disconnected.
internal static class ChildSessionPause
{
    /// <summary>
    /// Returns zeros without looking at sessions when not paused, or when an unlock is still
    /// running and the clock has not gone back before the last observation.
    /// </summary>
    internal static ChildPauseResult Apply(GuardState binding, bool paused, DateTimeOffset now, IChildSessionAccess sessions)
    {
        GuardStore.Validate(binding);
        // Requiring now >= LastObservedUtc stops a clock set backwards from reopening an unlock
        // window.
        if (!paused || (now >= binding.LastObservedUtc && binding.UnlockUntil > now))
        {
            return new(0, 0, false);
        }
        var observed = sessions.Read();
        var identities = new HashSet<uint>();
        // Duplicate session ids make the inventory ambiguous, so nothing is disconnected.
        if (observed.Any(session => !identities.Add(session.Id)))
        {
            throw new InvalidDataException("Ambiguous Windows session inventory");
        }
        int matches = 0, deliveredDisconnects = 0;
        bool uncertain = false;
        foreach (var session in observed)
        {
            // Session 0 and inactive sessions are never touched.
            if (!session.Active || session.Id == 0)
            {
                continue;
            }
            // A null Sid means Windows could not name the session's user; such a
            // session is neither a match nor a disconnect target.
            if (session.Sid is null)
            {
                uncertain = true;
            }
            else if (session.Sid == binding.ChildSid)
            {
                matches++;
                if (sessions.RequestDisconnect(session.Id, binding.ChildSid)) deliveredDisconnects++;
            }
        }
        // A disconnect that was not delivered also marks the result uncertain, e.g. 2 matches with
        // 1 delivery.
        return new(matches, deliveredDisconnects, uncertain || deliveredDisconnects != matches);
    }
}
