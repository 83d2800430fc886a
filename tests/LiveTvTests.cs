using System.Text;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows.Tests;

public class LiveTvTests
{
    private static string XmlTvTime(DateTimeOffset t) => t.ToUniversalTime().ToString("yyyyMMddHHmmss") + " +0000";

    [Fact]
    public void PlaylistAndGuideLoadAChannelWithItsProgrammes()
    {
        var playlist = "#EXTM3U url-tvg=\"https://guide.test/a.xml, https://guide.test/b.xml.gz\"\n" +
                       "#EXTINF:-1 tvg-id=\"news.uk\" tvg-logo=\"https://img.test/n.png\" group-title=\"News\",UK: News HD\n" +
                       "https://stream.test/news.m3u8\n" +
                       "#EXTINF:-1,Movies One\n#EXTGRP:Films\nhttps://stream.test/movies.ts\n";
        Assert.Equal(["https://guide.test/a.xml", "https://guide.test/b.xml.gz"], PlaylistAndGuide.ExtractXmlTvUrls(playlist));
        var channels = PlaylistAndGuide.ParseM3u(playlist);
        Assert.Equal(2, channels.Count);
        Assert.Equal(new Channel("UK: News HD", "https://stream.test/news.m3u8", "News", "https://img.test/n.png", "news.uk"), channels[0]);
        Assert.Equal("Films", channels[1].Group);

        var now = DateTimeOffset.UtcNow;
        var guide = $"""
            <tv>
              <channel id="NEWS1"><display-name>News</display-name></channel>
              <channel id="MOV"><display-name>MOVIES ONE</display-name></channel>
              <programme channel="news.uk" start="{XmlTvTime(now.AddMinutes(-30))}" stop="{XmlTvTime(now.AddMinutes(30))}"><title>Evening News</title><desc>Headlines</desc></programme>
              <programme channel="MOV" start="{XmlTvTime(now)}" stop="{XmlTvTime(now.AddHours(2))}"><title>Feature</title></programme>
              <programme channel="OTHER" start="{XmlTvTime(now)}" stop="{XmlTvTime(now.AddHours(1))}"><title>Unlisted</title></programme>
            </tv>
            """;
        var entries = PlaylistAndGuide.ParseXmlTv(Encoding.UTF8.GetBytes(guide), channels);
        Assert.Equal(2, entries.Count);
        Assert.Contains(entries, e => e.ChannelId == "news.uk" && e.Title == "Evening News" && e.Description == "Headlines");
        Assert.Contains(entries, e => e.ChannelId == EpgNameMatcher.Key(channels[1]) && e.Title == "Feature");

        var index = new EpgNameMatcher.ChannelIndex(channels);
        Assert.Same(channels[0], index.Find("news.uk"));
        Assert.Same(channels[1], index.Find("movies one hd"));
        Assert.Null(index.Find("Sports"));
    }
}
