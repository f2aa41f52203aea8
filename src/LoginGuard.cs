using System;
using System.Collections.Generic;

/// <summary>
/// Slows down guessing: counts failed sign-ins (and invite-code guesses) per address, and refuses
/// an address for <see cref="Lockout"/> once it has failed <see cref="MaxFailures"/> times in a row.
/// </summary>
public class LoginGuard
{
    /// <summary>Failures in a row, each within <see cref="Lockout"/> of the last, that lock an address out.</summary>
    public const int MaxFailures = 5;

    /// <summary>How long a locked-out address is refused.</summary>
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(5);

    private class Entry { public int Failures; public DateTime LastFailure, LockedUntil; }
    private readonly Dictionary<string, Entry> _byAddress = new Dictionary<string, Entry>();

    /// <summary>True while the address is serving a lockout.</summary>
    public bool IsLockedOut(string addressKey)
        => _byAddress.TryGetValue(addressKey ?? "", out var entry) && entry.LockedUntil > DateTime.UtcNow;

    /// <summary>Counts one failure; true when the address is now locked out.</summary>
    public bool RecordFailure(string addressKey)
    {
        var now = DateTime.UtcNow;
        if (!_byAddress.TryGetValue(addressKey ?? "", out var entry))
            _byAddress[addressKey ?? ""] = entry = new Entry();
        if (entry.LockedUntil > now) return true;

        // A failure long after the previous one starts the count again.
        if (now - entry.LastFailure > Lockout) entry.Failures = 0;
        entry.LastFailure = now;
        if (++entry.Failures < MaxFailures) return false;

        entry.Failures = 0;
        entry.LockedUntil = now + Lockout;
        return true;
    }

    /// <summary>Forgets the address's failures, after it has signed in.</summary>
    public void Clear(string addressKey) => _byAddress.Remove(addressKey ?? "");

    /// <summary>What a locked-out player is shown.</summary>
    public static string LockedMessage(TimeSpan lockout)
        => $"Too many failed attempts from your address. Try again in {Math.Ceiling(lockout.TotalMinutes)} minutes.";
}
