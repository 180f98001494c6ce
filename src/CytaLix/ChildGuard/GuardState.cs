/*
 * Immutable record of persisted guard settings, PIN attempt counters and block, unlock and
 * last-observed times.
 */
namespace CytaLix.ChildGuard;

internal sealed record GuardState(
    int Schema,
    string ChildSid,
    string ParentSid,
    string ChildProfileId,
    string PinHash,
    int FailedPins,
    DateTimeOffset BlockedUntil,
    DateTimeOffset UnlockUntil,
    DateTimeOffset LastObservedUtc);
