/*
 * Builds read-only Live TV reports as anonymous objects for tool responses: the tuner and guide
 * configuration, a channel list with the current and next program, a guide listing and the
 * recordings. All data comes from the shared EmbyServices: settings from the "livetv"
 * configuration section, channels and programs from library item queries, and timers from LiveTv.
 * Channels() and Programs() are the common query helpers, which Status, ChannelList and Guide
 * combine and page with start/limit and a nextStart cursor. Options and Try turn failures into
 * null, while Recordings throws when Live TV is absent.
 */
using System.Globalization;

namespace eMCPy.Mcp;

public sealed class LiveTvOperations(EmbyServices services)
{
    private readonly EmbyServices s = services;

    /// <summary>
    /// Returns null when ServerConfig is null, when the section is not LiveTvOptions, or when the
    /// lookup throws, so callers fall back to empty tuner and provider lists.
    /// </summary>
    private MediaBrowser.Model.LiveTv.LiveTvOptions? Options()
    {
        try { return s.ServerConfig?.GetConfiguration("livetv") as MediaBrowser.Model.LiveTv.LiveTvOptions; }
        catch { return null; }
    }

    public static string? HostOnly(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (Uri.TryCreate(value, UriKind.Absolute, out var u))
            return u.IsFile ? "local:" + Path.GetFileName(u.LocalPath) : u.Scheme + "://" + u.Host + (u.IsDefaultPort ? "" : ":" + u.Port);
        return "local:" + Path.GetFileName(value);
    }

    /// <summary>
    /// Takes the first scheduled task whose key or name contains "guide", ignoring case, and
    /// returns its key, or its Id when the key is null. Returns null if Tasks is absent or no task
    /// matches.
    /// </summary>
    private static string? RefreshTaskKey(EmbyServices s) =>
        s.Tasks?.ScheduledTasks?.FirstOrDefault(t => (t.ScheduledTask?.Key ?? "").Contains("guide", StringComparison.OrdinalIgnoreCase)
            || (t.Name ?? "").Contains("guide", StringComparison.OrdinalIgnoreCase)) is { } task ? task.ScheduledTask?.Key ?? task.Id : null;

    /// <summary>
    /// Returns every TvChannel item, unpaged and unfiltered, so callers filter and sort in memory.
    /// </summary>
    private List<MediaBrowser.Controller.Entities.BaseItem> Channels() => s.Library.GetItemsResult(new MediaBrowser.Controller.Entities.InternalItemsQuery
    {
        IncludeItemTypes = ["TvChannel"],
        Recursive = true
    }).Items.ToList();

    /// <summary>
    /// Treats a comma as the decimal point, so "5,1" sorts as 5.1. Missing or non-numeric numbers
    /// get double.MaxValue and go to the end, where ChannelList orders them by name.
    /// </summary>
    private static double SortNumber(MediaBrowser.Controller.Entities.BaseItem c)
    {
        var number = (c as MediaBrowser.Controller.LiveTv.LiveTvChannel)?.Number ?? "";
        return double.TryParse(number.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.MaxValue;
    }
    private static string? Number(MediaBrowser.Controller.Entities.BaseItem c) => (c as MediaBrowser.Controller.LiveTv.LiveTvChannel)?.Number;

    /// <summary>
    /// MinEndDate = from and MaxStartDate = to select programs that overlap the window. With from
    /// == to, as in Status, this finds what airs at that moment. A null or empty channelIds means
    /// all channels. Otherwise the channel ids are used as parent ids, matching ProgramRow's
    /// channelId taken from ParentId.
    /// </summary>
    private List<MediaBrowser.Controller.LiveTv.LiveTvProgram> Programs(long[]? channelIds, DateTimeOffset from, DateTimeOffset to, int? startIndex = null, int? limit = null)
    {
        var query = new MediaBrowser.Controller.Entities.InternalItemsQuery { IncludeItemTypes = ["Program"], Recursive = true, MinEndDate = from, MaxStartDate = to, OrderBy = [("StartDate", MediaBrowser.Model.Entities.SortOrder.Ascending), ("SortName", MediaBrowser.Model.Entities.SortOrder.Ascending)] };
        if (channelIds is { Length: > 0 }) query.ParentIds = channelIds;
        if (startIndex != null) query.StartIndex = startIndex;
        if (limit != null) query.Limit = limit;
        return s.Library.GetItemsResult(query).Items.OfType<MediaBrowser.Controller.LiveTv.LiveTvProgram>().ToList();
    }

    /// <summary>
    /// The overview is included only on request and is capped at 400 characters by Truncate.
    /// </summary>
    private static object ProgramRow(MediaBrowser.Controller.LiveTv.LiveTvProgram p, bool overview) => new
    {
        id = p.InternalId.ToString(CultureInfo.InvariantCulture),
        channelId = p.ParentId.ToString(CultureInfo.InvariantCulture),
        title = p.Name,
        seriesName = p.SeriesName,
        start = p.StartDate,
        end = p.EndDate,
        isMovie = p.IsMovie,
        isSeries = p.IsSeries,
        isSports = p.IsSports,
        isNews = p.IsNews,
        isKids = p.IsKids,
        isNew = p.IsNew,
        isRepeat = p.IsRepeat,
        isLive = p.IsLive,
        isPremiere = p.IsPremiere,
        officialRating = p.OfficialRating,
        overview = overview ? Truncate(p.Overview, 400) : null
    };

    /// <summary>
    /// withGuide counts the distinct channels with a program airing now, and
    /// channelsWithoutProgramNow is the rest: 120 channels with 95 covered gives 25. daysAhead is
    /// the time from now to the guide end, rounded to one decimal, and it is negative once the
    /// guide has expired.
    /// </summary>
    public object Status()
    {
        var opt = Options();
        // If GetGuideInfo throws, guideRange becomes null and the rest of the status is still
        // returned.
        var guide = Try(() => s.LiveTv?.GetGuideInfo());
        var channels = Channels();
        var now = DateTimeOffset.UtcNow;
        var withGuide = channels.Count == 0 ? 0 : Programs(null, now, now).Select(p => p.ParentId).Distinct().Count();
        return new
        {
            tuners = (opt?.TunerHosts ?? []).Select(t => new { id = t.Id, type = t.Type, name = t.FriendlyName, source = HostOnly(t.Url), tunerCount = t.TunerCount, importGuideData = t.ImportGuideData, importFavoritesOnly = t.ImportFavoritesOnly, allowHardwareTranscoding = t.AllowHWTranscoding }).ToArray(),
            guideProviders = (opt?.ListingProviders ?? []).Select(p => new { id = p.Id, type = p.Type, name = p.Name, source = HostOnly(p.Path), country = p.Country, enabledTuners = p.EnabledTuners?.Length ?? 0, channelMappings = p.ChannelMappings?.Length ?? 0 }).ToArray(),
            guideDays = opt?.GuideDays,
            guideRange = guide == null ? null : new { start = guide.StartDate, end = guide.EndDate, daysAhead = Math.Round((guide.EndDate - now).TotalDays, 1) },
            channels = channels.Count,
            channelsWithProgramNow = withGuide,
            channelsWithoutProgramNow = channels.Count - withGuide,
            hasActiveRecording = Try(() => s.LiveTv?.HasActiveRecording),
            recordingPath = opt?.RecordingPath,
            refreshGuideTaskKey = RefreshTaskKey(s),
            note = "EPG und Senderliste aktualisieren: emby_run_task mit refreshGuideTaskKey. Zugangsdaten werden nicht ausgegeben."
        };
    }

    /// <summary>
    /// Matches channels by a name substring or an exact number and sorts them by numeric number,
    /// then by name. It pages with start/limit and then loads 24 hours of programs for the page's
    /// channels only, in one query grouped by channel.
    /// </summary>
    public object ChannelList(ToolArgs a)
    {
        var start = a.Int("start", 0);
        var limit = a.Int("limit", 50);
        var query = a.Text("query");
        var onlyWithoutGuide = a.Bool("onlyWithoutGuide");
        var now = DateTimeOffset.UtcNow;
        var channelsAll = Channels().Where(c => query == null || (c.Name ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) || Number(c) == query)
            .OrderBy(SortNumber).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var channels = channelsAll.Skip(start).Take(limit).ToList();
        var programsAll = channels.Count == 0 ? new List<MediaBrowser.Controller.LiveTv.LiveTvProgram>() : Programs(channels.Select(c => c.InternalId).ToArray(), now, now.AddHours(24));
        var byChannel = programsAll.GroupBy(p => p.ParentId).ToDictionary(g => g.Key, g => g.OrderBy(p => p.StartDate).ToList());

        var rows = channels.Select(c =>
        {
            byChannel.TryGetValue(c.InternalId, out var programs);
            programs ??= [];
            // A program with a null end counts as open-ended. guideStatus is
            // "no_programs_next_24h" when the list is empty, "gap_now" when nothing airs now, and
            // otherwise "ok".
            var current = programs.FirstOrDefault(p => p.StartDate <= now && (p.EndDate ?? DateTimeOffset.MaxValue) > now);
            var next = programs.FirstOrDefault(p => p.StartDate > now);
            return new
            {
                id = c.InternalId.ToString(CultureInfo.InvariantCulture),
                number = Number(c),
                name = c.Name,
                mediaType = (c as MediaBrowser.Controller.LiveTv.LiveTvChannel)?.ChannelMediaType,
                isFavorite = (c as MediaBrowser.Controller.LiveTv.LiveTvChannel)?.IsFavorite,
                programsNext24h = programs.Count,
                guideStatus = programs.Count == 0 ? "no_programs_next_24h" : current == null ? "gap_now" : "ok",
                now = current == null ? null : new { title = current.Name, start = current.StartDate, end = current.EndDate },
                next = next == null ? null : new { title = next.Name, start = next.StartDate, end = next.EndDate },
                guideUntil = programs.Count == 0 ? null : programs.Max(p => p.EndDate)
            };
        }).Where(r => !onlyWithoutGuide || r.guideStatus != "ok").ToArray();
        // onlyWithoutGuide filters after paging, so nextStart moves by the channels scanned, not
        // the rows returned. For example, with 200 channels, start 0, limit 50 and 3 channels
        // lacking a guide, 3 rows are returned and nextStart is 50.
        long nextStart = start + channels.Count;
        return new { total = channelsAll.Count, scanned = channels.Count, returned = rows.Length, hasMore = nextStart < channelsAll.Count, nextStart = nextStart < channelsAll.Count ? (int?)nextStart : null, note = onlyWithoutGuide ? "onlyWithoutGuide filtert die gescannte Seite; nextStart folgen." : null, channels = rows };
    }

    public object Guide(ToolArgs a)
    {
        // Merges channelIds with a single channelId, resolves each through ToolSupport.Id and
        // removes duplicates. An empty result means all channels.
        var channelIds = a.Strings("channelIds").Concat(a.Has("channelId") ? [a.Text("channelId")!] : []).Select(id => ToolSupport.Id(s.Library, id)).Distinct().ToArray();
        var from = a.Date("from") ?? DateTimeOffset.UtcNow;
        int hours = a.Int("hours", 6), start = a.Int("start", 0), limit = a.Int("limit", 100);
        string? query = a.Text("query"), category = a.Text("category");
        // The query is matched against the title joined with the series name. An unknown category
        // value keeps every program.
        var programs = Programs(channelIds, from, from.AddHours(hours)).Where(p => query == null || (p.Name + " " + p.SeriesName).Contains(query, StringComparison.OrdinalIgnoreCase))
            .Where(p => category == null || category switch { "movie" => p.IsMovie, "series" => p.IsSeries, "sports" => p.IsSports, "news" => p.IsNews, "kids" => p.IsKids, _ => true }).ToList();
        var rows = programs.Skip(start).Take(limit).Select(p => ProgramRow(p, a.Bool("includeOverview"))).ToArray();
        // Paging happens after filtering, so total counts all matches. With 250 matches, start 200
        // and limit 100, 50 rows are returned, and since 250 is not below 250, nextStart is null.
        long nextStart = start + rows.Length;
        // Channel metadata is returned only when ids were given, and ids that resolve to no item
        // are skipped.
        var channels = channelIds.Length == 0 ? null : channelIds.Select(id => s.Library.GetItemById(id)).Where(c => c != null)
            .Select(c => new { id = c!.InternalId.ToString(CultureInfo.InvariantCulture), number = Number(c), name = c.Name }).ToArray();
        return new { from, to = from.AddHours(hours), channels, total = programs.Count, returned = rows.Length, hasMore = nextStart < programs.Count, nextStart = nextStart < programs.Count ? (int?)nextStart : null, programs = rows };
    }

    /// <summary>
    /// Unlike the other reports, this throws when Live TV is unavailable. One-off timers are sorted
    /// by start, and enum values are returned as strings.
    /// </summary>
    public object Recordings()
    {
        if (s.LiveTv == null) throw new ToolOperationException("Live TV nicht verfügbar.");
        var timers = s.LiveTv.GetTimers(new MediaBrowser.Model.LiveTv.TimerQuery()).Items ?? [];
        var series = s.LiveTv.GetSeriesTimers(new MediaBrowser.Model.LiveTv.SeriesTimerQuery()).Items ?? [];
        return new
        {
            hasActiveRecording = Try(() => (bool?)s.LiveTv.HasActiveRecording),
            timers = timers.OrderBy(t => t.StartDate).Select(t => new { id = t.Id, name = t.Name, channelId = t.ChannelId, channelNumber = t.ChannelNumber, channelName = t.ChannelName, start = t.StartDate, end = t.EndDate, status = t.Status.ToString(), seriesTimerId = t.SeriesTimerId, prePaddingSeconds = t.PrePaddingSeconds, postPaddingSeconds = t.PostPaddingSeconds, keepUntil = t.KeepUntil.ToString() }).ToArray(),
            seriesTimers = series.Select(t => new
            {
                id = t.Id,
                name = t.Name,
                channelName = t.ChannelName,
                recordAnyChannel = t.RecordAnyChannel,
                recordAnyTime = t.RecordAnyTime,
                recordNewOnly = t.RecordNewOnly,
                skipEpisodesInLibrary = t.SkipEpisodesInLibrary,
                keepUpTo = t.KeepUpTo,
                days = t.Days?.Select(d => d.ToString()).ToArray(),
                keepUntil = t.KeepUntil.ToString()
            }).ToArray()
        };
    }

    /// <summary>
    /// Swallows any exception and returns default, which is null for reference and nullable types.
    /// </summary>
    private static T? Try<T>(Func<T?> f) { try { return f(); } catch { return default; } }
    /// <summary>
    /// A 500-character text becomes its first 400 characters plus "…". Null or shorter text is
    /// returned unchanged.
    /// </summary>
    private static string? Truncate(string? text, int max) => text != null && text.Length > max ? text[..max] + "…" : text;
}
