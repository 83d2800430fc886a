namespace BrilaVan.Windows.Models;

/// <summary>How a Watch Party guest follows the host's position.</summary>
public static class PartySync
{
    /// <summary>The drift that a guest lets pass without seeking.</summary>
    public const long ToleranceMs = 2500;

    /// <summary>The time a seek is given to settle (buffering) before drift is measured again.</summary>
    public const long SettleMs = 8000;

    /// <summary>The host's position now: its last report, advanced by the report's age while the host plays.</summary>
    public static long HostNow(long reportedMs, bool paused, long ageMs) => paused ? reportedMs : reportedMs + Math.Max(0, ageMs);

    /// <summary>True when a new report is not where the previous one led: the host sought.</summary>
    public static bool HostJumped(long priorMs, bool priorPaused, long priorAgeMs, long reportedMs) =>
        Math.Abs(reportedMs - HostNow(priorMs, priorPaused, priorAgeMs)) > ToleranceMs;

    /// <summary>The position the guest seeks to, or null when it stays: a host's jump is followed at once,
    /// a drift beyond the tolerance once the guest's last seek has settled.</summary>
    public static long? GuestSeekTarget(long guestMs, long hostNowMs, bool hostJumped, long sinceLastSeekMs) =>
        Math.Abs(guestMs - hostNowMs) > ToleranceMs && (hostJumped || sinceLastSeekMs >= SettleMs) ? Math.Max(0, hostNowMs) : null;
}
