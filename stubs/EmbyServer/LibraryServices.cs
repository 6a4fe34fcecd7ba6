// Stand-in for Emby's library services (library, users, user data, DTOs, metadata providers,
// image processor, localization), working on the items loaded from the seed file.
using MediaBrowser.Controller.Drawing;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Drawing;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Querying;

namespace EmbyServer;

public sealed class LibraryManager(List<BaseItem> items, List<SeedLibrary> libraries, string dataDir, UserDataManager userData) : ILibraryManager
{
    private readonly object gate = new();
    private readonly Dictionary<long, BaseItem> byId = items.ToDictionary(i => i.InternalId);

    public BaseItem? GetItemById(Guid id) { lock (gate) return byId.Values.FirstOrDefault(i => i.Id == id); }
    public BaseItem? GetItemById(long id) { lock (gate) return byId.GetValueOrDefault(id); }

    public List<VirtualFolderInfo> GetVirtualFolders() => libraries.Select(l => new VirtualFolderInfo
    {
        Name = l.Name,
        CollectionType = l.CollectionType,
        ItemId = l.Id.ToString(),
        Guid = Seed.GuidFor("item", l.Id).ToString("N"),
        Locations = l.Locations.Select(x => Path.GetFullPath(Path.Combine(dataDir, x))).ToArray()
    }).ToList();

    /// <summary>
    /// Every item gets fresh default options here, whereas Emby returns the options saved for the
    /// item's library.
    /// </summary>
    public LibraryOptions GetLibraryOptions(BaseItem item) => new();

    public void UpdateItem(BaseItem item, BaseItem? parent, ItemUpdateType updateReason)
    {
        lock (gate)
        {
            if (!byId.ContainsKey(item.InternalId)) throw new ArgumentException("Item ist nicht in der Bibliothek: " + item.InternalId);
            item.DateLastSaved = DateTimeOffset.UtcNow;
            byId[item.InternalId] = item;
        }
    }

    public QueryResult<BaseItem> GetItemsResult(InternalItemsQuery query)
    {
        var all = Query(query);
        return new QueryResult<BaseItem> { Items = Page(all, query).ToArray(), TotalRecordCount = query.EnableTotalRecordCount ? all.Count : 0 };
    }

    public long[] GetInternalItemIds(InternalItemsQuery query) => Page(Query(query), query).Select(i => i.InternalId).ToArray();

    public QueryResult<CodecCount> GetVideoCodecs(InternalItemsQuery query, CancellationToken cancellationToken) => Codecs(query, MediaStreamType.Video);
    public QueryResult<CodecCount> GetAudioCodecs(InternalItemsQuery query, CancellationToken cancellationToken) => Codecs(query, MediaStreamType.Audio);

    private QueryResult<CodecCount> Codecs(InternalItemsQuery query, MediaStreamType type)
    {
        var counts = Page(Query(query), query)
            .SelectMany(i => Streams(i, type).Select(s => s.Codec!.ToLowerInvariant()).Distinct())
            .GroupBy(c => c).Select(g => new CodecCount { Name = g.Key, ItemCount = g.Count() })
            .OrderByDescending(c => c.ItemCount).ThenBy(c => c.Name).ToArray();
        return new QueryResult<CodecCount> { Items = counts, TotalRecordCount = counts.Length };
    }

    private static IEnumerable<MediaStream> Streams(BaseItem item, MediaStreamType type)
        => item.MediaSources.SelectMany(s => s.MediaStreams ?? []).Where(s => s.Type == type && !string.IsNullOrEmpty(s.Codec));

    private static IEnumerable<BaseItem> Page(List<BaseItem> all, InternalItemsQuery query)
    {
        IEnumerable<BaseItem> page = all.Skip(query.StartIndex ?? 0);
        return query.Limit.HasValue ? page.Take(Math.Max(0, query.Limit.Value)) : page;
    }

    private bool Below(BaseItem item, long ancestor, bool directOnly)
    {
        for (var p = byId.GetValueOrDefault(item.ParentId); p is not null; p = directOnly ? null : byId.GetValueOrDefault(p.ParentId))
            if (p.InternalId == ancestor) return true;
        return false;
    }

    /// <summary>Every query field that the plug-in sets, then order and random seed.</summary>
    private List<BaseItem> Query(InternalItemsQuery q)
    {
        lock (gate)
        {
            // Here User only drives the played filter and the next-up list; unlike Emby, results
            // are not limited to the libraries that user may access, and query fields not tested
            // below are ignored.
            IEnumerable<BaseItem> r = q.IsNextUpQuery ? NextUp(q.User) : byId.Values;
            r = q.IncludeItemTypes.Length > 0
                ? r.Where(i => q.IncludeItemTypes.Contains(Seed.TypeName(i), StringComparer.OrdinalIgnoreCase))
                : r.Where(i => i is not (CollectionFolder or LiveTvChannel or LiveTvProgram));
            if (q.ItemIds.Length > 0) r = r.Where(i => q.ItemIds.Contains(i.InternalId));
            if (q.AncestorIds.Length > 0) r = r.Where(i => q.AncestorIds.Any(a => Below(i, a, false)));
            if (q.ParentIds.Length > 0) r = r.Where(i => q.ParentIds.Any(p => Below(i, p, !q.Recursive)));
            if (q.SeriesIds.Length > 0) r = r.Where(i => q.SeriesIds.Contains(i.SeriesId));
            if (!string.IsNullOrWhiteSpace(q.SearchTerm)) r = r.Where(i => (i.Name ?? string.Empty).Contains(q.SearchTerm.Trim(), StringComparison.OrdinalIgnoreCase));
            if (q.Genres.Length > 0) r = r.Where(i => i.Genres.Any(g => q.Genres.Contains(g, StringComparer.OrdinalIgnoreCase)));
            if (q.User is not null && q.IsPlayed.HasValue) r = r.Where(i => userData.GetUserData(q.User, i).Played == q.IsPlayed.Value);
            if (q.IsVirtualItem.HasValue) r = r.Where(i => i.IsVirtualItem == q.IsVirtualItem.Value);
            if (q.VideoCodecs.Length > 0) r = r.Where(i => Streams(i, MediaStreamType.Video).Any(s => q.VideoCodecs.Contains(s.Codec, StringComparer.OrdinalIgnoreCase)));
            if (q.AudioCodecs.Length > 0) r = r.Where(i => Streams(i, MediaStreamType.Audio).Any(s => q.AudioCodecs.Contains(s.Codec, StringComparer.OrdinalIgnoreCase)));
            if (q.MinEndDate.HasValue) r = r.Where(i => i is LiveTvProgram p && (p.EndDate ?? DateTimeOffset.MaxValue) > q.MinEndDate.Value);
            if (q.MaxStartDate.HasValue) r = r.Where(i => i is LiveTvProgram p && p.StartDate <= q.MaxStartDate.Value);

            var list = r.ToList();
            if (q.IsNextUpQuery && q.OrderBy.Length == 0) return list;
            IOrderedEnumerable<BaseItem> ordered = list.OrderBy(i => 0);
            foreach (var (column, order) in q.OrderBy.Length > 0 ? q.OrderBy : [("SortName", SortOrder.Ascending)])
                ordered = order == SortOrder.Descending
                    ? ordered.ThenByDescending(i => SortKey(i, column), Comparer<object?>.Default)
                    : ordered.ThenBy(i => SortKey(i, column), Comparer<object?>.Default);
            list = ordered.ThenBy(i => i.InternalId).ToList();
            if (q.RandomSeed.HasValue)
            {
                var random = new Random(q.RandomSeed.Value);
                list = list.OrderBy(_ => random.Next()).ToList();
            }
            return list;
        }
    }

    private static object? SortKey(BaseItem i, string column) => column switch
    {
        "SortName" or "Name" => (i.Name ?? string.Empty).ToLowerInvariant(),
        "DateCreated" => i.DateCreated,
        "DateModified" => i.DateModified,
        "PremiereDate" => i.PremiereDate,
        "CommunityRating" => i.CommunityRating,
        "Runtime" => i.RunTimeTicks,
        "Path" => i.Path,
        "StartDate" => (i as LiveTvProgram)?.StartDate,
        "ParentIndexNumber" => i.ParentIndexNumber,
        "IndexNumber" => i.IndexNumber,
        _ => throw new ArgumentException("Unbekannte Sortierung: " + column)
    };

    /// <summary>Per series that the user has started: the first unplayed episode after the last played one.</summary>
    private IEnumerable<BaseItem> NextUp(User? user)
    {
        if (user is null) yield break;
        foreach (var series in byId.Values.OfType<Series>().OrderBy(s => s.Name))
        {
            var episodes = byId.Values.OfType<Episode>().Where(e => e.SeriesId == series.InternalId && !e.IsVirtualItem)
                .OrderBy(e => e.ParentIndexNumber ?? int.MaxValue).ThenBy(e => e.IndexNumber ?? int.MaxValue).ToList();
            var last = episodes.FindLastIndex(e => userData.GetUserData(user, e).Played);
            if (last < 0) continue;
            var next = episodes.Skip(last + 1).FirstOrDefault(e => !userData.GetUserData(user, e).Played);
            if (next is not null) yield return next;
        }
    }
}

public sealed class UserManager(List<User> users) : IUserManager
{
    /// <summary>
    /// The query is ignored, so every user is returned and counted, whereas Emby applies its
    /// filters.
    /// </summary>
    public User[] GetUserList(UserQuery query) => users.ToArray();
    public int GetUserCount(UserQuery query) => users.Count;
    public User? GetUserById(Guid id) => users.FirstOrDefault(u => u.Id == id);
}

public sealed class UserDataManager : IUserDataManager
{
    /// <summary>
    /// Only the played flag is kept; Emby's user data also stores playback position, play count and
    /// favourite state, which read back as defaults here.
    /// </summary>
    private readonly Dictionary<(Guid, long), UserItemData> data = new();

    /// <summary>A copy of the stored state; changes count once SaveUserData stores them.</summary>
    public UserItemData GetUserData(User user, BaseItem item)
    {
        lock (data)
        {
            return new UserItemData { Played = data.GetValueOrDefault((user.Id, item.InternalId))?.Played == true };
        }
    }

    public void SaveUserData(User user, BaseItem item, UserItemData userData, UserDataSaveReason reason, CancellationToken cancellationToken)
    {
        lock (data) data[(user.Id, item.InternalId)] = new UserItemData { Played = userData.Played };
    }
}

public sealed class DtoService(UserDataManager userData) : IDtoService
{
    /// <summary>
    /// Only these few fields are filled and EnableImages is ignored, whereas Emby's DTOs carry many
    /// more fields.
    /// </summary>
    public BaseItemDto[] GetBaseItemDtos(BaseItem[] items, DtoOptions options, User? user = null) => items.Select(i =>
    {
        var d = user is not null && options.EnableUserData ? userData.GetUserData(user, i) : null;
        return new BaseItemDto
        {
            Id = i.InternalId.ToString(),
            Name = i.Name,
            Type = Seed.TypeName(i),
            MediaSources = options.Fields.Contains(ItemFields.MediaSources) && i is not Folder ? i.GetMediaSources(false, false, null).ToArray() : null,
            MediaStreams = options.Fields.Contains(ItemFields.MediaStreams) && i is not Folder ? i.GetMediaStreams().ToArray() : null,
            UserData = d is null ? null : new UserItemDataDto { Played = d.Played }
        };
    }).ToArray();
}

/// <summary>Metadata providers: the refresh queue, and reference episode lists from the seed in place of internet providers.</summary>
public sealed class ProviderManager(List<SeedReference> references) : IProviderManager
{
    private readonly List<Tuple<long, MetadataRefreshOptions>> queue = new();

    /// <summary>
    /// Episodes come from the seed references for the series, not from metadata providers as in
    /// Emby; libraryOptions and the token are ignored.
    /// </summary>
    public Task<RemoteSearchResult[]> GetAllEpisodes(Series series, LibraryOptions libraryOptions, CancellationToken cancellationToken)
        => Task.FromResult(references.Where(r => r.Series == series.InternalId).Select(r => new RemoteSearchResult
        {
            Name = r.Name, ParentIndexNumber = r.ParentIndex, IndexNumber = r.Index, PremiereDate = r.Premiere, SearchProviderName = r.Provider, ProviderIds = r.ProviderIds ?? new()
        }).ToArray());

    /// <summary>
    /// Entries are only recorded, High priority first, and are never run or removed, unlike Emby,
    /// which refreshes queued items.
    /// </summary>
    public void QueueRefresh(long itemId, MetadataRefreshOptions options, RefreshPriority priority)
    {
        lock (queue)
        {
            if (priority == RefreshPriority.High) queue.Insert(0, Tuple.Create(itemId, options));
            else queue.Add(Tuple.Create(itemId, options));
        }
    }

    public Tuple<long, MetadataRefreshOptions>[] GetRefreshQueue() { lock (queue) return queue.ToArray(); }

    /// <summary>Queued refreshes have not started yet.</summary>
    public double? GetRefreshProgress(long itemId) => null;
}

/// <summary>Plain stand-in for Emby's image renderer: size from the file header, the preview is the file itself.</summary>
public sealed class ImageProcessor : IImageProcessor
{
    public (ImageSize Size, bool FromHeader) GetImageSize(BaseItem item, ItemImageInfo image)
    {
        var b = File.ReadAllBytes(image.Path!);
        // Only PNG is recognised, with width and height read from bytes 16 and 20; other formats
        // throw here, whereas Emby reads the common image formats.
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return (new ImageSize { Width = BigEndian(b, 16), Height = BigEndian(b, 20) }, true);
        throw new InvalidDataException("Bildformat nicht erkannt: " + image.Path);
    }

    private static int BigEndian(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

    /// <summary>
    /// The file is copied unchanged, so sizing or format options have no effect, unlike Emby, which
    /// renders the requested image.
    /// </summary>
    public async Task ProcessImage(ImageProcessingOptions options, Stream toStream, CancellationToken cancellationToken)
    {
        await using var file = File.OpenRead(options.Image!.Path!);
        await file.CopyToAsync(toStream, cancellationToken);
    }
}

public sealed class LocalizationManager(Dictionary<string, List<ParentalRating>> ratings) : ILocalizationManager
{
    public ParentalRating[] GetParentalRatings(string countryCode) => ratings.GetValueOrDefault(countryCode)?.ToArray() ?? [];
}

public sealed class FileSystem : IFileSystem { }
