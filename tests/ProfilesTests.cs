using System.Text.Json.Nodes;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows.Tests;

public class ProfilesTests
{
    private static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static ClientSession Trial(long expiresAtMs) => new()
    { Mode = AccountMode.DirectBrilaVan, IsTrial = true, ExpiresAtMs = expiresAtMs, VodAllowed = true };

    [Fact]
    public void TrialSessionAllowsOnlyTrialFeaturesUntilItExpiresAndNeverPlaysVod()
    {
        var trial = Trial(NowMs + 3_600_000);
        Assert.True(trial.Allows("liveTv"));
        Assert.True(trial.Allows("profiles"));
        Assert.False(trial.Allows("streamingBot"));
        Assert.False(trial.Allows("watchParty"));
        Assert.False(trial.CanPlayVod);

        var expired = Trial(NowMs - 1);
        Assert.False(expired.Allows("liveTv"));
        Assert.False(expired.Allows("profiles"));
        Assert.False(expired.CanPlayVod);
    }

    [Fact]
    public void OperatorSessionFollowsItsFeatureMapWhileDirectAccountHasEveryFeature()
    {
        var operatorSession = new ClientSession
        {
            Mode = AccountMode.ManagedOperator, VodAllowed = false,
            Features = new() { ["liveTv"] = true, ["vod"] = false }
        };
        Assert.True(operatorSession.Allows("liveTv"));
        Assert.False(operatorSession.Allows("vod"));
        Assert.False(operatorSession.Allows("watchParty"));
        Assert.False(operatorSession.CanPlayVod);
        operatorSession.VodAllowed = true;
        Assert.True(operatorSession.CanPlayVod);

        var direct = new ClientSession { Mode = AccountMode.DirectBrilaVan, VodAllowed = true };
        Assert.True(direct.Allows("streamingBot"));
        Assert.True(direct.Allows("remoteAssist"));
        Assert.True(direct.CanPlayVod);
        direct.VodAllowed = false;
        Assert.False(direct.CanPlayVod);
    }

    [Fact]
    public async Task CloudProfilesRefuseTrialAndOperatorSessionsBeforeAnyRequest()
    {
        // Operator and trial sessions keep their profiles on this PC; the master's profile calls are for paid direct licences only.
        using var api = new BrilaVanApi(new LocalState());
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetDirectProfiles(Trial(NowMs + 3_600_000)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.VerifyDirectProfilePin(new ClientSession { Mode = AccountMode.ManagedOperator }, "p1", "1234"));
    }

    [Fact]
    public void CatalogKeyChangesOnlyWhenTheServicesVodPreferencesChangeTheCatalog()
    {
        // A changed key is what makes the periodic validation reload the catalog.
        var json = JsonNode.Parse("""{"regions":["gb"],"includeSeries":true,"minYear":"1990"}""");
        var first = ServiceVodPreferences.Read(json);
        Assert.Equal(first.CatalogKey, ServiceVodPreferences.Read(json).CatalogKey);
        Assert.NotEqual(first.CatalogKey, ServiceVodPreferences.Read(JsonNode.Parse("""{"regions":["gb"],"includeSeries":false,"minYear":"1990"}""")).CatalogKey);
        Assert.NotEqual(first.CatalogKey, ServiceVodPreferences.Read(JsonNode.Parse("""{"regions":["fr"],"includeSeries":true,"minYear":"1990"}""")).CatalogKey);
        Assert.NotEqual(first.CatalogKey, new ServiceVodPreferences().CatalogKey);
    }
}
