using System.Text.Json.Nodes;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows.Tests;

public class VodTests
{
    private static VodItem Title(string mediaType, string tmdbId, string playbackUrl = "") =>
        new(7, "Title", "", "https://img.test/p.jpg", playbackUrl, mediaType, "2020", tmdbId);

    [Fact]
    public void DetailMetadataReadsASeriesFromTmdb()
    {
        var tmdb = JsonNode.Parse("""
            {
              "name": "The Show", "original_name": "La Serie", "first_air_date": "2019-04-01", "tagline": "Once more",
              "episode_run_time": [0, 42, 50], "backdrop_path": "/back.jpg", "number_of_seasons": 3, "number_of_episodes": 24,
              "vote_average": 12.5, "vote_count": 900, "genres": [{"name": "Drama"}, {"name": ""}, {"name": "Crime"}],
              "created_by": [{"name": "Ann"}], "origin_country": ["GB", "IE"],
              "credits": {
                "cast": [{"id": 1, "name": "Lead", "character": "Hero", "profile_path": "/lead.jpg"},
                         {"id": 2, "name": "", "character": "Nobody"},
                         {"id": 3, "name": "Side", "character": "Friend", "profile_path": "../escape.jpg"}],
                "crew": [{"id": 4, "name": "Dee", "job": "Director"}, {"id": 4, "name": "Dee", "job": "Director"},
                         {"id": 5, "name": "Grip", "job": "Key Grip"}, {"id": 6, "name": "Wri", "job": "Writer"}]
              },
              "videos": {"results": [
                {"site": "YouTube", "key": "teaser00001", "type": "Teaser", "name": "Teaser", "official": true},
                {"site": "YouTube", "key": "trailer0001", "type": "Trailer", "name": "Official Trailer", "official": true},
                {"site": "Vimeo", "key": "vimeo000001", "type": "Trailer", "name": "Trailer"},
                {"site": "YouTube", "key": "bad key", "type": "Trailer", "name": "Trailer"}]},
              "recommendations": {"results": [{"id": 10}, {"id": 10}, {"id": 0}, {"id": 11}]}
            }
            """)!;

        var metadata = VodDetailMetadata.FromTmdb(tmdb, series: true);

        Assert.Equal("The Show", metadata.Title);
        Assert.Equal("La Serie", metadata.OriginalTitle);
        Assert.Equal("2019-04-01", metadata.ReleaseDate);
        Assert.Equal(42, metadata.RuntimeMinutes);
        Assert.Equal("Drama  •  Crime", metadata.Genres);
        Assert.Equal("GB, IE", metadata.Country);
        Assert.Equal("https://image.tmdb.org/t/p/w1280/back.jpg", metadata.BackdropUrl);
        Assert.Equal(10, metadata.Rating);
        Assert.Equal((3, 24), (metadata.SeasonCount, metadata.EpisodeCount));
        Assert.Equal(["Lead", "Side"], metadata.Cast.Select(c => c.Name));
        Assert.Equal("https://image.tmdb.org/t/p/w185/lead.jpg", metadata.Cast[0].PortraitUrl);
        Assert.Equal("", metadata.Cast[1].PortraitUrl);
        Assert.Equal(1, metadata.Cast[0].PersonId);
        Assert.Equal(["Director", "Writer"], metadata.Crew.Select(c => c.Role));
        Assert.Equal(["https://www.youtube.com/watch?v=trailer0001", "https://www.youtube.com/watch?v=teaser00001"], metadata.TrailerUrls);
        Assert.Equal(metadata.TrailerUrls[0], metadata.TrailerUrl);
        Assert.Equal([10L, 11L], metadata.RecommendedIds);
    }

    [Fact]
    public void DetailMetadataOfAMovieRejectsAnImpossibleRuntimeAndHasNoTrailerWithoutVideos()
    {
        var metadata = VodDetailMetadata.FromTmdb(JsonNode.Parse("""{"title": "Film", "runtime": 5000, "backdrop_path": "back.jpg"}""")!, series: false);
        Assert.Equal("Film", metadata.Title);
        Assert.Equal(0, metadata.RuntimeMinutes);
        Assert.Equal("", metadata.BackdropUrl);
        Assert.Equal("", metadata.TrailerUrl);
        Assert.Empty(VodDetailMetadata.SelectPreviewUrls(JsonNode.Parse("""{"results": []}""")));
    }

    [Fact]
    public void PreferencesReadTheServiceJsonAndBuildTheCatalogQuery()
    {
        var preferences = ServiceVodPreferences.Read(JsonNode.Parse("""
            {"regions": ["de", "AT", "x1", "DEU"], "excludeCountries": ["us"], "includeSeries": false,
             "includeGenres": [18, "35", 0], "minYear": "1990", "minRating": "6.5", "language": "de", "sortBy": ""}
            """));

        Assert.Equal(["DE", "AT"], preferences.Regions);
        Assert.Contains("US", preferences.ExcludeCountries);
        Assert.True(preferences.IncludeMovie);
        Assert.False(preferences.IncludeSeries);
        Assert.Equal([18, 35], preferences.IncludeGenres.Order());
        Assert.Equal("popularity.desc", preferences.SortBy);
        Assert.Equal("de-DE", preferences.MetadataLanguage);
        Assert.True(preferences.HasRestrictions);
        var route = preferences.DiscoverRoute("movie");
        Assert.StartsWith("discover/movie?sort_by=popularity.desc&include_adult=false&with_origin_country=DE%7CAT&without_origin_country=US", route);
        Assert.Contains("primary_release_date.gte=1990-01-01", route);
        Assert.Contains("vote_average.gte=6.5", route);
        Assert.Contains("first_air_date.gte=1990-01-01", preferences.DiscoverRoute("series"));

        var none = ServiceVodPreferences.Read(null);
        Assert.False(none.HasRestrictions);
        Assert.Equal("en-US", none.MetadataLanguage);
        Assert.Equal("en-ZZ", ServiceVodPreferences.Read(JsonNode.Parse("""{"regions": ["zz"]}""")).MetadataLanguage);
        Assert.NotEqual(none.CatalogKey, preferences.CatalogKey);
    }

    [Fact]
    public void PreferencesFilterFeedRowsAndCatalogTitles()
    {
        var preferences = ServiceVodPreferences.Read(JsonNode.Parse("""
            {"regions": ["FR"], "excludeGenres": [27], "includeSeries": false, "maxYear": 2010, "minRating": 7}
            """));
        JsonNode Row(string json) => JsonNode.Parse(json)!;

        Assert.True(preferences.Allows(Row("""{"origin_country": ["FR"], "release_date": "2001-05-01", "vote_average": 7.5}"""), "movie"));
        Assert.False(preferences.Allows(Row("""{"origin_country": ["FR"], "release_date": "2001-05-01"}"""), "tv"));
        Assert.False(preferences.Allows(Row("""{"origin_country": ["IT"], "release_date": "2001-05-01"}"""), "movie"));
        Assert.False(preferences.Allows(Row("""{"origin_country": ["FR"], "genre_ids": [27]}"""), "movie"));
        Assert.False(preferences.Allows(Row("""{"origin_country": ["FR"], "release_date": "2015-01-01"}"""), "movie"));
        Assert.False(preferences.Allows(Row("""{"origin_country": ["FR"], "vote_average": 6.9}"""), "movie"));
        Assert.False(preferences.Allows(Row("""{"adult": true}"""), "movie"));

        Assert.True(preferences.Allows(Title("movie", "1") with { Year = "2009", GenreIds = "18,35" }));
        Assert.False(preferences.Allows(Title("movie", "1") with { Year = "2011" }));
        Assert.False(preferences.Allows(Title("movie", "1") with { GenreIds = "35,27" }));
        Assert.False(preferences.Allows(Title("series", "1")));
    }

    [Fact]
    public void ProviderTemplatesResolveAMovieOrAnEpisodeToAnHttpsPage()
    {
        var servers = new[]
        {
            new BrilaVanApi.VodServer("Plain", "movie", "http://plain.test/{id}"),
            new BrilaVanApi.VodServer("Series only", "series", "https://series.test/tv/{tmdb}/{season}/{episode}"),
            new BrilaVanApi.VodServer("All", "all", "https://all.test/{type}/{tmdb_id}"),
        };

        Assert.Equal("https://all.test/movie/603", BrilaVanApi.ResolveVodStream(Title("movie", "603"), servers));
        Assert.Equal("https://all.test/tv/1399", BrilaVanApi.ResolveVodStream(Title("tv", "1399"), servers));
        Assert.Equal("https://own.test/play", BrilaVanApi.ResolveVodStream(Title("movie", "tt0133093", "https://own.test/play"), servers));
        Assert.Equal("", BrilaVanApi.ResolveVodStream(Title("movie", "603", "http://own.test/play"), [servers[0]]));

        Assert.Equal("https://series.test/tv/1399/2/5", BrilaVanApi.ResolveVodEpisodeStream(Title("series", "1399"), servers, 2, 5));
        Assert.Equal("", BrilaVanApi.ResolveVodEpisodeStream(Title("movie", "603"), servers, 1, 1));
        Assert.Equal("", BrilaVanApi.ResolveVodEpisodeStream(Title("series", "1399"), servers, 1, 0));
        Assert.Equal("", BrilaVanApi.ResolveVodEpisodeStream(Title("series", "1399"),
            [new BrilaVanApi.VodServer("Unknown", "tv", "https://x.test/{id}/{season}/{episode}/{lang}")], 1, 1));
    }

    [Fact]
    public void ProviderPageMediaRulesKeepWholeVideosAndManifestsAndRefuseAdverts()
    {
        Assert.True(MainWindow.LooksLikeVodMedia(new Uri("https://cdn.site.test/v/master.m3u8?token=1"), ""));
        Assert.True(MainWindow.LooksLikeVodMedia(new Uri("https://cdn.site.test/play"), "video/mp4; codecs=avc1"));
        Assert.False(MainWindow.LooksLikeVodMedia(new Uri("https://cdn.site.test/v/seg-001.m4s"), "video/mp4"));
        Assert.False(MainWindow.LooksLikeVodMedia(new Uri("https://cdn.site.test/page.html"), "text/html"));
        Assert.False(MainWindow.LooksLikeVodMedia(new Uri("https://ads.doubleclick.net/clip.mp4"), "video/mp4"));

        Assert.True(MainWindow.IsVodAdvertisingDestination(new Uri("https://static.exoclick.com/x")));
        Assert.False(MainWindow.IsVodAdvertisingDestination(new Uri("https://notdoubleclick.net/x")));

        Assert.True(MainWindow.IsSameVodSite("www.site.test", "cdn.site.test"));
        Assert.True(MainWindow.IsSameVodSite("a.bbc.co.uk", "www.bbc.co.uk"));
        Assert.False(MainWindow.IsSameVodSite("other.co.uk", "bbc.co.uk"));
        Assert.False(MainWindow.IsSameVodSite("site.test", "evil-site.test"));
    }
}
