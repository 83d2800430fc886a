using BrilaVan.Windows.Models;

namespace BrilaVan.Windows.Tests;

public class PartyTests
{
    [Fact]
    public void GuestSeeksToWhereThePlayingHostIsNow()
    {
        // The host reported 60 s three seconds ago and plays on: it is at 63 s now.
        long hostNow = PartySync.HostNow(60_000, paused: false, ageMs: 3_000);
        Assert.Equal(63_000, hostNow);
        Assert.Equal(60_000, PartySync.HostNow(60_000, paused: true, ageMs: 3_000));
        Assert.Equal(63_000, PartySync.GuestSeekTarget(55_000, hostNow, hostJumped: false, sinceLastSeekMs: 60_000));
        // A guest within the tolerance stays where it is.
        Assert.Null(PartySync.GuestSeekTarget(61_000, hostNow, hostJumped: false, sinceLastSeekMs: 60_000));
    }

    [Fact]
    public void AGuestsFreshSeekSettlesUnlessTheHostJumps()
    {
        // Two seconds after its own seek the guest is still buffering: drift alone does not move it again.
        Assert.Null(PartySync.GuestSeekTarget(55_000, 63_000, hostJumped: false, sinceLastSeekMs: 2_000));
        Assert.Equal(63_000, PartySync.GuestSeekTarget(55_000, 63_000, hostJumped: true, sinceLastSeekMs: 2_000));
        Assert.Equal(0, PartySync.GuestSeekTarget(9_000, -500, hostJumped: true, sinceLastSeekMs: 0));
    }

    [Fact]
    public void AHostReportIsAJumpOnlyOffItsPredictedPath()
    {
        // Playing from 60 s, four seconds on: 64 s is the same path, 2 minutes is a seek.
        Assert.False(PartySync.HostJumped(60_000, priorPaused: false, priorAgeMs: 4_000, reportedMs: 64_000));
        Assert.True(PartySync.HostJumped(60_000, priorPaused: false, priorAgeMs: 4_000, reportedMs: 120_000));
        Assert.True(PartySync.HostJumped(60_000, priorPaused: false, priorAgeMs: 4_000, reportedMs: 30_000));
        // A paused host does not advance: the same 64 s is a jump from a pause at 60 s.
        Assert.True(PartySync.HostJumped(60_000, priorPaused: true, priorAgeMs: 4_000, reportedMs: 64_000));
        Assert.False(PartySync.HostJumped(60_000, priorPaused: true, priorAgeMs: 4_000, reportedMs: 60_500));
    }
}
