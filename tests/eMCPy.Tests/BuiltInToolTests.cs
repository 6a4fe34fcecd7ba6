/*
 * Tests each built-in tool of the plug-in over HTTP against one running TestServer and compare the
 * JSON answers with values known from the seed. ServerFixture owns the server: xUnit creates it
 * once for the class through IClassFixture and disposes it after the last test. Because every test
 * talks to the same server, they all read the same seeded state.
 */
using System.Text.Json;

namespace eMCPy.Tests;

/// <summary>
/// Holds the single TestServer shared by all tests of a class and disposes it once they have
/// finished.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public readonly TestServer Server = new();
    public void Dispose() => Server.Dispose();
}

/// <summary>The built-in tools over HTTP, each answering from the seed.</summary>
[Collection("server")]
public class BuiltInToolTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    private readonly TestServer server = fixture.Server;

    /// <summary>
    /// Takes the "name" of each entry under "items" in order, so equality checks also fix the order
    /// of the results.
    /// </summary>
    private static string[] Names(JsonElement e) => e.GetProperty("items").Strings("name");

    /// <summary>
    /// The count must match the number of registered tools, so adding or removing a tool changes
    /// this expected value.
    /// </summary>
    [Fact]
    public async Task ServerInfo() => Assert.Equal(49, (await server.Tool("emby_server_info")).GetProperty("tools").GetInt32());

    [Fact]
    public async Task Search_ByTitleAndType()
    {
        // A lower-case query finds capitalised titles, a type filter of Series leaves nothing, and
        // leaving out query yields an error text instead of a result.
        Assert.Equal(["Stille Wasser", "Stille Wasser (Director's Cut)"], Names(await server.Tool("emby_search", new { query = "stille" })));
        Assert.Empty(Names(await server.Tool("emby_search", new { query = "stille", type = "Series" })));
        Assert.Contains("query ist erforderlich", await server.Error("emby_search"));
    }

    /// <summary>
    /// Sessions without a playing item are left out, and the remaining ones are expected in this
    /// order.
    /// </summary>
    [Fact]
    public async Task NowPlaying_OnlyRunningSessions()
        => Assert.Equal(["Sturmflut", "Neue Crew"], (await server.Tool("emby_now_playing")).GetProperty("sessions").Strings("nowPlaying"));

    [Fact]
    public async Task SeriesInventory_ByNameWithSeasonsAndEpisodes()
    {
        // The name lookup is given in lower case and still finds the series. Six episodes in all,
        // with the first season's episodes in this order and the video described as codec followed
        // by width x height.
        var series = await server.Tool("emby_series_inventory", new { name = "küstenwache" });
        Assert.Equal(6, series.GetProperty("episodeCount").GetInt32());
        var first = series.GetProperty("seasons")[0];
        Assert.Equal(["Nebel über der Förde", "Sturm vor Helgoland", "Ebbe"], first.GetProperty("episodes").Strings("name"));
        Assert.Equal("h264 1920x1080", first.GetProperty("episodes")[0].GetProperty("video").GetString());
        Assert.Contains("Serie nicht gefunden: 101", await server.Error("emby_series_inventory", new { id = "101" }));
        Assert.Contains("id oder name ist erforderlich", await server.Error("emby_series_inventory"));
    }

    [Fact]
    public async Task GetItem_ByNumericIdAndGuid()
    {
        // The item is fetched once by numeric id and again by the id string it returns, and both
        // must give the same item; id 0 gives a not-found error.
        var item = await server.Tool("emby_get_item", new { id = "101" });
        Assert.Equal("tt9000101", item.GetProperty("providerIds").GetProperty("Imdb").GetString());
        Assert.Equal("Die Reise zum Mond", (await server.Tool("emby_get_item", new { id = item.GetProperty("id").GetString() })).GetProperty("name").GetString());
        Assert.Contains("Item nicht gefunden: 0", await server.Error("emby_get_item", new { id = "0" }));
    }

    [Fact]
    public async Task MediaInfo_StreamsAndSources()
    {
        var info = await server.Tool("emby_media_info", new { id = "102" });
        Assert.Equal(2, info.GetProperty("mediaSources").GetArrayLength());
        Assert.Equal("aac", info.GetProperty("audioStreams")[0].GetProperty("codec").GetString());
    }

    [Fact]
    public async Task CodecInventory_CountsItemsPerCodec()
    {
        var inventory = await server.Tool("emby_codec_inventory", new { type = "Movie" });
        // Codec entries use capitalised property names (Name, ItemCount), unlike the lower-case
        // names of the other tools.
        Assert.Equal(["h264", "hevc", "av1"], inventory.GetProperty("videoCodecs").Strings("Name"));
        Assert.Equal(2, inventory.GetProperty("videoCodecs")[0].GetProperty("ItemCount").GetInt32());
    }

    [Fact]
    public async Task FindByCodec_VideoAndAudio()
    {
        // "AV1" matches the lower-case codec, so matching ignores case; kind switches the search
        // from video to audio streams.
        Assert.Equal(["Planet der Ozeane"], Names(await server.Tool("emby_find_by_codec", new { codec = "AV1" })));
        Assert.Equal(["Stille Wasser (Director's Cut)"], Names(await server.Tool("emby_find_by_codec", new { codec = "dts", kind = "audio" })));
    }

    [Fact]
    public async Task ItemImages_AndImageUrl()
    {
        Assert.Equal(["Primary", "Backdrop"], (await server.Tool("emby_item_images", new { id = "101" })).GetProperty("images").Strings("type"));
        var url = (await server.Tool("emby_image_url", new { id = "101", imageType = "Backdrop", maxWidth = 300 })).GetProperty("url").GetString();
        // maxHeight=1000 appears in the URL although only maxWidth was passed.
        Assert.EndsWith("/emby/Items/101/Images/Backdrop/0?maxWidth=300&maxHeight=1000", url);
        // Asking for an image type the item lacks gives an error that names the types the item
        // does have.
        Assert.Contains("Verfügbare: Primary", await server.Error("emby_image_url", new { id = "301", imageType = "Logo" }));
    }

    [Fact]
    public async Task LibraryStats_CountsPerType()
    {
        var stats = await server.Tool("emby_library_stats");
        Assert.Equal(18, stats.GetProperty("totalItems").GetInt32());
        Assert.Equal(["Movie", "Series", "Season", "Episode", "MusicAlbum", "MusicArtist", "Audio"], stats.GetProperty("byType").Strings("type"));
    }

    [Fact]
    public async Task LibraryBrowse_PagesAndSorts()
    {
        // total counts all six movies regardless of start and limit; start 1 skips the first movie
        // in the sorted order.
        var page = await server.Tool("emby_library_browse", new { type = "Movie", start = 1, limit = 2, sortBy = "CommunityRating" });
        Assert.Equal(6, page.GetProperty("total").GetInt32());
        Assert.Equal(["Der letzte Sommer", "Stille Wasser"], Names(page));
    }

    [Fact]
    public async Task LibraryFolders()
        => Assert.Equal(["Filme", "Serien", "Dokumentationen", "Musik"], (await server.Tool("emby_library_folders")).GetProperty("folders").Strings("name"));

    /// <summary>
    /// Only the first two names are compared, through the [..2] range.
    /// </summary>
    [Fact]
    public async Task RecentlyAdded_NewestFirst()
        => Assert.Equal(["Der letzte Sommer", "Neue Crew"], Names(await server.Tool("emby_recently_added", new { limit = 2 }))[..2]);

    /// <summary>
    /// Ebbe is the third episode of the first season in the inventory test, so it is the one
    /// expected to follow the episodes the seed marks as played.
    /// </summary>
    [Fact]
    public async Task NextUp_AfterLastPlayedEpisode()
        => Assert.Equal(["Ebbe"], Names(await server.Tool("emby_next_up")));

    [Fact]
    public async Task Random_OfType()
    {
        Assert.Equal("Küstenwache Nord", (await server.Tool("emby_random", new { type = "Series" })).GetProperty("name").GetString());
        Assert.StartsWith("Kein Item vom Typ", (await server.Tool("emby_random", new { type = "Photo" })).GetProperty("message").GetString());
    }

    [Fact]
    public async Task TopRated_HighestFirst()
        => Assert.Equal(["Planet der Ozeane", "Sturmflut"], Names(await server.Tool("emby_top_rated", new { limit = 2 })));

    [Fact]
    public async Task MissingMetadata_ItemsWithoutPrimary()
    {
        Assert.Equal(["Der letzte Sommer"], Names(await server.Tool("emby_missing_metadata", new { type = "Movie" })));
        Assert.Equal(["Bonusmaterial", "Doppelte Flut", "Ebbe", "Neue Crew"], Names(await server.Tool("emby_missing_metadata", new { type = "Episode", limit = 4 })));
    }
}
