/*
 * Runs the library tools over HTTP against one seeded server shared through ServerFixture, so
 * these tests only read and never change library state. Tool returns a result read with
 * GetProperty, and Error returns the refusal text. Ids are compared in the order returned, so sort
 * order is checked too. LibraryRuleTests calls LibraryOperations' rating, language and track rules
 * directly.
 */
using System.Text.Json;
using eMCPy.Mcp;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;

namespace eMCPy.Tests;

/// <summary>The library tools over HTTP, answering from the seed.</summary>
[Collection("server")]
public class LibraryToolTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    private readonly TestServer server = fixture.Server;

    /// <summary>
    /// Collects the id of each element in a result's items array, in order, through the Strings
    /// helper.
    /// </summary>
    private static string[] Ids(JsonElement page) => page.GetProperty("items").Strings("id");

    [Fact]
    public async Task SearchAdvanced_PlayedForUserAndLanguages()
    {
        // played=false together with a userId keeps the episodes that user has not played. Audio
        // "de" and subtitle "ger" both match, because codes are normalised first.
        Assert.Equal(["223", "224", "225", "226"], Ids(await server.Tool("emby_search_advanced", new { userId = TestServer.Anna, played = false, types = new[] { "Episode" } })));
        Assert.Equal(["101", "105"], Ids(await server.Tool("emby_search_advanced", new { types = new[] { "Movie" }, audioLanguage = "de" })));
        Assert.Equal(["101"], Ids(await server.Tool("emby_search_advanced", new { types = new[] { "Movie" }, subtitleLanguage = "ger" })));
        // maxRuntimeMinutes is inclusive. The thriller passes at 104 but not at 103, so its
        // runtime is above 103 and at most 104 minutes.
        Assert.Equal(["105"], Ids(await server.Tool("emby_search_advanced", new { libraryId = "1", genre = "Thriller", query = "sturm", maxRuntimeMinutes = 104 })));
        Assert.Empty(Ids(await server.Tool("emby_search_advanced", new { libraryId = "1", genre = "Thriller", maxRuntimeMinutes = 103 })));
        // played without a userId is refused instead of defaulting to some user. userId must be a
        // user id, not a name.
        Assert.Contains("played benötigt eine explizite userId.", await server.Error("emby_search_advanced", new { played = true }));
        Assert.Contains("Benutzer nicht gefunden", await server.Error("emby_search_advanced", new { userId = "anna" }));
    }

    [Fact]
    public async Task SearchAdvanced_PagesByCandidatesAndChecksRevision()
    {
        // The seed has six movies. Sorted by title with limit 4, the first page holds four and
        // sets hasMore. Start 4 returns the remaining two, with nextStart null.
        var first = await server.Tool("emby_search_advanced", new { types = new[] { "Movie" }, limit = 4, sortBy = "title" });
        Assert.Equal(["104", "101", "301", "102"], Ids(first));
        Assert.True(first.GetProperty("hasMore").GetBoolean());
        var revision = first.GetProperty("inventoryRevision").GetString();
        var second = await server.Tool("emby_search_advanced", new { types = new[] { "Movie" }, limit = 4, sortBy = "title", start = 4, expectedRevision = revision });
        Assert.Equal(["103", "105"], Ids(second));
        Assert.Equal(JsonValueKind.Null, second.GetProperty("nextStart").ValueKind);
        // The same revision combined with a different request (no sortBy, no limit) is refused,
        // because it no longer describes this candidate set and order.
        Assert.Contains("Kandidatenbestand/Reihenfolge geändert", await server.Error("emby_search_advanced", new { types = new[] { "Movie" }, start = 4, expectedRevision = revision }));
    }

    [Fact]
    public async Task BatchDetails_MediaUserDataAndMissingIds()
    {
        // Unknown ids go to missingIds instead of failing the whole batch. The userdata include
        // requires userId.
        var batch = await server.Tool("emby_batch_details", new { ids = new[] { "101", "999" }, include = new[] { "basic", "media", "userdata" }, userId = TestServer.Anna });
        Assert.Equal(["999"], batch.GetProperty("missingIds").EnumerateArray().Select(x => x.GetString()).ToArray());
        var item = batch.GetProperty("items")[0];
        Assert.True(item.GetProperty("userData").GetProperty("Played").GetBoolean());
        Assert.Equal("HDR", item.GetProperty("mediaSources")[0].GetProperty("streams")[0].GetProperty("videoRange").GetString());
        Assert.Contains("userdata benötigt userId.", await server.Error("emby_batch_details", new { ids = new[] { "101" }, include = new[] { "userdata" } }));
    }

    [Fact]
    public async Task ImageAudit_MissingAndLandscapePrimary()
    {
        var audit = await server.Tool("emby_image_audit", new { libraryId = "1" });
        // Only items with a missing or landscape primary image are listed. A landscape primary is
        // flagged for visual review, and each image row reports its width.
        Assert.Equal(["102", "104"], Ids(audit));
        Assert.Equal(["landscape_primary_needs_visual_review_not_proof_of_screenshot"], audit.GetProperty("items")[0].GetProperty("reviewReasons").EnumerateArray().Select(x => x.GetString()).ToArray());
        Assert.Equal(128, audit.GetProperty("items")[0].GetProperty("images")[0].GetProperty("width").GetInt32());
        Assert.Contains("libraryId muss einen Ordner bezeichnen.", await server.Error("emby_image_audit", new { libraryId = "101" }));
    }

    [Fact]
    public async Task ImageReview_ReturnsImageContent()
    {
        // Call returns the raw content array and isError. That is needed because this tool answers
        // with text, image, text blocks. The base64 image must equal the seed PNG byte for byte,
        // and the id without an image is reported in the last text block.
        var (isError, content) = await server.Call("emby_image_review", new { ids = new[] { "101", "104" } });
        Assert.False(isError);
        Assert.Equal(["text", "image", "text"], content.Select(c => c.GetProperty("type").GetString()).ToArray());
        Assert.Equal("image/png", content[1].GetProperty("mimeType").GetString());
        Assert.Equal(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(TestServer.SeedFile)!, "images", "poster-reise.png")), Convert.FromBase64String(content[1].GetProperty("data").GetString()!));
        Assert.Contains("requested_image_missing", content[2].GetProperty("text").GetString());
        Assert.Contains("Genau eines von id oder ids angeben.", await server.Error("emby_image_review", new { id = "101", ids = new[] { "102" } }));
    }

    [Fact]
    public async Task MetadataAudit_ListsIssues()
    {
        var audit = await server.Tool("emby_metadata_audit", new { libraryId = "1" });
        var row = audit.GetProperty("items").EnumerateArray().Single(r => r.GetProperty("id").GetString() == "104");
        // Issues are listed in a fixed order. Episodes without numbering get their own code.
        Assert.Equal(["missing_provider_ids", "missing_primary", "unknown_runtime"], row.GetProperty("issues").EnumerateArray().Select(x => x.GetString()).ToArray());
        Assert.Contains("unknown_episode_numbering", (await server.Tool("emby_metadata_audit", new { types = new[] { "Episode" } })).GetRawText());
    }

    [Fact]
    public async Task TrackAudit_PresentMissingUnknown()
    {
        var audit = await server.Tool("emby_track_audit", new { types = new[] { "Movie" }, kind = "subtitle" });
        // There is one trackStatus per movie, in result order. Unknown means the stream languages
        // cannot decide the question (see TrackState below).
        Assert.Equal(["present", "missing", "missing", "unknown", "missing", "missing"], audit.GetProperty("items").Strings("trackStatus"));
    }

    [Fact]
    public async Task RatingAudit_ForeignMissingAndOverride()
    {
        var audit = await server.Tool("emby_rating_audit", new { types = new[] { "Movie" } });
        // The accepted German ratings leave out FSK-14, which RatingStatus treats as unknown.
        Assert.Equal(["FSK-0", "FSK-6", "FSK-12", "FSK-16", "FSK-18"], audit.GetProperty("acceptedGermanRatings").EnumerateArray().Select(x => x.GetString()).ToArray());
        var rows = audit.GetProperty("page").GetProperty("items");
        Assert.Equal(["102", "104", "105"], Ids(audit.GetProperty("page")));
        Assert.Equal(["foreign", "missing", "german"], rows.Strings("ratingStatus"));
        Assert.True(rows[2].GetProperty("customOverride").GetBoolean());
    }

    [Fact]
    public async Task DuplicateCandidates_ProviderIdsAndMediaVersions()
    {
        // Evidence comes from shared provider ids and from one item holding several media
        // versions. memberLimit 1 caps each group's items and sets memberHasMore when any were
        // cut.
        var result = await server.Tool("emby_duplicate_candidates", new { types = new[] { "Movie" }, memberLimit = 1 });
        var groups = result.GetProperty("groups");
        Assert.Equal(["Movie:Imdb:tt9000102", "media_versions:102"], groups.Strings("evidence"));
        Assert.Equal(["102"], Ids(groups[0]));
        Assert.True(groups[0].GetProperty("memberHasMore").GetBoolean());
        Assert.Equal("720p", groups[1].GetProperty("items")[0].GetProperty("mediaSource").GetProperty("name").GetString() == "1080p" ? "720p" : "");
    }

    [Fact]
    public async Task MissingEpisodes_AgainstProviderReferences()
    {
        // Missing episodes are reported as titles, with upcoming and unmatchableReference counted
        // beside the list. season 2 narrows the list to that season.
        var result = await server.Tool("emby_missing_episodes", new { seriesId = "201" });
        Assert.Equal(["Flut", "Leuchtfeuer"], result.GetProperty("items").Strings("title"));
        Assert.Equal(1, result.GetProperty("upcoming").GetInt32());
        Assert.Equal(1, result.GetProperty("unmatchableReference").GetInt32());
        Assert.Equal(["Leuchtfeuer"], (await server.Tool("emby_missing_episodes", new { seriesId = "201", season = 2 })).GetProperty("items").Strings("title"));
        Assert.Contains("seriesId ist keine Series.", await server.Error("emby_missing_episodes", new { seriesId = "101" }));
    }

    [Fact]
    public async Task LibraryChanges_SinceTimestamp()
    {
        // since must be a timestamp with a time zone; a bare date is refused.
        var changes = await server.Tool("emby_library_changes", new { since = "2026-11-21T00:00:00Z", types = new[] { "Movie" } });
        Assert.Equal(["103", "104"], Ids(changes.GetProperty("items")));
        Assert.Contains("mit Zeitzone", await server.Error("emby_library_changes", new { since = "2026-11-21" }));
    }
}

/// <summary>Rating, language and track rules that the audits rest on.</summary>
public class LibraryRuleTests
{
    /// <summary>
    /// German ratings are recognised with an FSK or DE prefix, in any case, joined by a space or
    /// hyphen. FSK-14 is not an FSK age step, so it is unknown. Other systems give foreign, and
    /// blank gives missing.
    /// </summary>
    [Theory]
    [InlineData("FSK-12", "german")]
    [InlineData("fsk 16", "german")]
    [InlineData("DE-18", "german")]
    [InlineData("FSK-14", "unknown")]
    [InlineData("PG-13", "foreign")]
    [InlineData("US-R", "foreign")]
    [InlineData(" ", "missing")]
    public void RatingStatus(string value, string expected) => Assert.Equal(expected, LibraryOperations.RatingStatus(value));

    [Theory]
    [InlineData("ger", "deu")]
    [InlineData(" DE ", "deu")]
    [InlineData("en", "eng")]
    [InlineData("fre", "fra")]
    [InlineData("ita", "ita")]
    public void Language(string value, string expected) => Assert.Equal(expected, LibraryOperations.Language(value));

    /// <summary>
    /// Wraps the streams in one media source. Passing null yields a null stream list.
    /// </summary>
    private static BaseItemDto Dto(params MediaStream[]? streams) => new() { MediaSources = [new MediaSourceInfo { MediaStreams = streams?.ToList() }] };

    [Fact]
    public void TrackState_PresentMissingUnknown()
    {
        var deu = new MediaStream { Type = MediaStreamType.Audio, Language = "ger" };
        var eng = new MediaStream { Type = MediaStreamType.Audio, Language = "eng" };
        var und = new MediaStream { Type = MediaStreamType.Audio, Language = "und" };
        // A stream in the wanted language means present. Only other known languages means missing.
        // An undetermined stream, a null stream list or a null item gives unknown. An audio match
        // does not count for subtitles.
        Assert.Equal("present", LibraryOperations.TrackState(Dto(eng, deu), MediaStreamType.Audio, "de"));
        Assert.Equal("missing", LibraryOperations.TrackState(Dto(eng), MediaStreamType.Audio, "deu"));
        Assert.Equal("unknown", LibraryOperations.TrackState(Dto(eng, und), MediaStreamType.Audio, "deu"));
        Assert.Equal("unknown", LibraryOperations.TrackState(Dto(null), MediaStreamType.Audio, "deu"));
        Assert.Equal("missing", LibraryOperations.TrackState(Dto(deu), MediaStreamType.Subtitle, "deu"));
        Assert.Equal("unknown", LibraryOperations.TrackState(null, MediaStreamType.Audio, "deu"));
    }
}
