/*
 * Maps a TMDB detail response for a movie or a series into a VodDetailMetadata whose properties
 * are init-only, with strings defaulting to empty and lists to empty arrays. FromTmdb does the
 * mapping: it reads fields through JsonRead, builds image links with Image, ranks video links with
 * SelectPreviewUrls, and clamps counts and ratings into fixed ranges. The two records at the end
 * hold a person's profile and that person's film credits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrilaVan.Windows.Models
{
    public sealed class VodDetailMetadata
    {
        public string Title { get; init; } = "";
        public string Tagline { get; init; } = "";
        public string OriginalTitle { get; init; } = "";
        public string ReleaseDate { get; init; } = "";
        public string Genres { get; init; } = "";
        public string Language { get; init; } = "";
        public string Status { get; init; } = "";
        public string Networks { get; init; } = "";
        public string Creators { get; init; } = "";
        public string Country { get; init; } = "";
        public int RuntimeMinutes { get; init; }
        public string BackdropUrl { get; init; } = "";
        public string Description { get; init; } = "";
        public string TrailerUrl { get; init; } = "";
        public IReadOnlyList<string> TrailerUrls { get; init; } = Array.Empty<string>();
        public int SeasonCount { get; init; }
        public int EpisodeCount { get; init; }
        public double Rating { get; init; }
        public long Votes { get; init; }
        public IReadOnlyList<VodCredit> Cast { get; init; } = Array.Empty<VodCredit>();
        public IReadOnlyList<VodCredit> Crew { get; init; } = Array.Empty<VodCredit>();
        public IReadOnlyList<long> RecommendedIds { get; init; } = Array.Empty<long>();

        private static string Image(JsonNode? source, string size)
        {
            var path = source?.ToString();
            return path is { Length: > 1 } && path.StartsWith('/') && !path.Contains("..", StringComparison.Ordinal)
                ? "https://image.tmdb.org/t/p/" + size + path
                : "";
        }

        /// <summary>
        /// Returns at most two distinct YouTube watch links, best first, or an empty array when the
        /// input is not a JSON array. Keys must be exactly 11 characters from letters, digits, '_'
        /// and '-'. The score adds a type bonus (Trailer 100, Teaser 70, Clip 20), 30 when
        /// official, and 25 for a name containing "official trailer" or else 12 for "trailer". An
        /// official Trailer named "Official Trailer" scores 155, and an unofficial Teaser named
        /// "Teaser" scores 70. OrderByDescending is stable, so tied entries keep their input order.
        /// </summary>
        public static IReadOnlyList<string> SelectPreviewUrls(JsonNode? videos)
        {
            if (videos is not JsonArray array) return Array.Empty<string>();
            return array
                .Where(v => v is not null && string.Equals(JsonRead.Str(v, "site"), "YouTube", StringComparison.OrdinalIgnoreCase))
                .Select(v => (Key: JsonRead.Str(v, "key"), Type: JsonRead.Str(v, "type"), Name: JsonRead.Str(v, "name"), Official: JsonRead.Bool(v, "official")))
                .Where(v => Regex.IsMatch(v.Key, "^[A-Za-z0-9_-]{11}$"))
                .OrderByDescending(v =>
                    (v.Type.Equals("Trailer", StringComparison.OrdinalIgnoreCase) ? 100 : v.Type.Equals("Teaser", StringComparison.OrdinalIgnoreCase) ? 70 : v.Type.Equals("Clip", StringComparison.OrdinalIgnoreCase) ? 20 : 0) +
                    (v.Official ? 30 : 0) +
                    (v.Name.Contains("official trailer", StringComparison.OrdinalIgnoreCase) ? 25 : v.Name.Contains("trailer", StringComparison.OrdinalIgnoreCase) ? 12 : 0))
                .Select(v => "https://www.youtube.com/watch?v=" + v.Key)
                .Distinct()
                .Take(2)
                .ToArray();
        }

        /// <summary>
        /// The series flag picks the TV key names (name, original_name, first_air_date,
        /// episode_run_time) over the movie ones (title, original_title, release_date, runtime).
        /// </summary>
        public static VodDetailMetadata FromTmdb(JsonNode data, bool series)
        {
            var originalTitle = JsonRead.Str(data, series ? "original_name" : "original_title");
            // Entries that don't parse as integers become 0, so the series branch below skips
            // them.
            var runtimeList = JsonRead.Items(data, "episode_run_time").Select(x => int.TryParse(x.ToString(), out var n) ? n : 0);
            // A series uses the first positive episode run time, or 0 when there is none.
            var runtime = series ? runtimeList.FirstOrDefault(n => n > 0) : (int)JsonRead.Long(data, "runtime");
            if (runtime is < 0 or > 1000) runtime = 0;
            // Take(18) runs before blank names are dropped, so the cast can hold fewer than 18
            // entries even when more are listed.
            var cast = JsonRead.Items(data["credits"], "cast")
                .Take(18)
                .Select(x => new VodCredit(JsonRead.Str(x, "name"), JsonRead.Str(x, "character"), Image(x["profile_path"], "w185")) { PersonId = JsonRead.Long(x, "id") })
                .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                .ToList();
            // De-duplication is by name and job together, so one person credited as both Director
            // and Writer appears twice.
            var crew = JsonRead.Items(data["credits"], "crew")
                .Where(x => JsonRead.Str(x, "job") is "Director" or "Writer" or "Screenplay" or "Producer" or "Executive Producer" or "Creator")
                .DistinctBy(x => JsonRead.Str(x, "name") + ":" + JsonRead.Str(x, "job"))
                .Take(12)
                .Select(x => new VodCredit(JsonRead.Str(x, "name"), JsonRead.Str(x, "job"), Image(x["profile_path"], "w185")) { PersonId = JsonRead.Long(x, "id") })
                .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                .ToList();
            var trailers = SelectPreviewUrls(data["videos"]?["results"]);
            // The first ranked link becomes the single trailer, and "" when none qualified.
            var trailer = trailers.FirstOrDefault() ?? "";
            return new VodDetailMetadata
            {
                Title = JsonRead.Str(data, series ? "name" : "title"),
                Tagline = JsonRead.Str(data, "tagline"),
                OriginalTitle = originalTitle,
                ReleaseDate = JsonRead.Str(data, series ? "first_air_date" : "release_date"),
                Genres = string.Join("  •  ", JsonRead.Items(data, "genres").Select(x => JsonRead.Str(x, "name")).Where(x => x.Length > 0)),
                Language = JsonRead.Str(data, "original_language"),
                Status = JsonRead.Str(data, "status"),
                Networks = string.Join(", ", JsonRead.Items(data, "networks").Select(x => JsonRead.Str(x, "name")).Where(x => x.Length > 0).Take(5)),
                Creators = string.Join(", ", JsonRead.Items(data, "created_by").Select(x => JsonRead.Str(x, "name")).Where(x => x.Length > 0).Take(5)),
                Country = string.Join(", ", JsonRead.Items(data, "origin_country").Select(x => x.ToString()).Where(x => x.Length > 0).Take(4)),
                BackdropUrl = Image(data["backdrop_path"], "w1280"),
                Description = JsonRead.Str(data, "overview"),
                TrailerUrl = trailer,
                TrailerUrls = trailers,
                RuntimeMinutes = runtime,
                SeasonCount = (int)Math.Clamp(JsonRead.Long(data, "number_of_seasons"), 0, 300),
                EpisodeCount = (int)Math.Clamp(JsonRead.Long(data, "number_of_episodes"), 0, 10000),
                Rating = double.TryParse(JsonRead.Str(data, "vote_average"), NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? Math.Clamp(r, 0, 10) : 0,
                Votes = Math.Clamp(JsonRead.Long(data, "vote_count"), 0, long.MaxValue),
                Cast = cast,
                Crew = crew,
                RecommendedIds = JsonRead.Items(data["recommendations"], "results")
                    .Select(x => JsonRead.Long(x, "id"))
                    .Where(id => id > 0)
                    .Distinct()
                    .Take(30)
                    .ToList()
            };
        }
    }

    public sealed record VodPersonFilmCredit(long Id, string MediaType, string Title, string ReleaseDate, string PosterUrl)
    {
        /// <summary>
        /// Takes the first four characters of the date, so "2014-05-01" gives "2014", and anything
        /// shorter than four characters gives "".
        /// </summary>
        public string Year => ReleaseDate.Length < 4 ? "" : ReleaseDate[..4];
    }

    public sealed record VodPersonProfile(string Name, string Department, string Birthday, string PlaceOfBirth, string Biography,
        string PortraitUrl, IReadOnlyList<VodPersonFilmCredit> Acting, IReadOnlyList<VodPersonFilmCredit> Crew);
}
