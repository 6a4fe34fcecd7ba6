/*
 * Implements the emby_series_inventory tool, whose advertised JSON schema is Definition. Execute
 * resolves one series by id or name and loads its direct Season children. It then loads every
 * episode of the series in season and episode order and returns the episodes grouped by season
 * number. Video details come from a single batched DTO call, and its results are paired with the
 * episodes by position.
 */
using System.Globalization;
using System.Text.Json;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;

namespace eMCPy.Mcp;

/// <summary>Vollständiger Bestand einer Serie: alle Staffeln mit allen Episoden.</summary>
public sealed class SeriesInventory
{
    private readonly ILibraryManager library;
    /// <summary>
    /// Optional: when it is null, every episode's video field is null.
    /// </summary>
    private readonly IDtoService? dto;

    public SeriesInventory(ILibraryManager library, IDtoService? dto)
    {
        this.library = library;
        this.dto = dto;
    }

    public static object Definition => new
    {
        name = "emby_series_inventory",
        description = "Listet den vollständigen Bestand einer Serie: alle Staffeln (Season) mit allen Episoden (Folge) inkl. Staffel-/Episodennummer, Titel, Laufzeit und Video-Codec/Auflösung. Serie per ID oder per Serienname.",
        inputSchema = new
        {
            type = "object",
            properties = new
            {
                id = new { type = "string", description = "Series-ID als GUID oder numerische Emby-ID (String)" },
                name = new { type = "string", description = "Alternativ: Serienname (exakt oder eindeutiger Teil des Titels)" }
            }
        }
    };

    public object Execute(JsonElement args)
    {
        var a = new ToolArgs(args);
        // FindSeries throws ArgumentException when nothing matches or the name is ambiguous, so
        // the rest of the method can rely on exactly one series.
        var series = FindSeries(a.Text("id"), a.Text("name"));
        // Only direct Season children are loaded here. They supply seasonCount and the season
        // names and ids.
        var seasons = library.GetItemsResult(new InternalItemsQuery { ParentIds = [series.InternalId], IncludeItemTypes = ["Season"], Recursive = false }).Items;
        // Episodes are fetched recursively by series id rather than per season. They are ordered
        // by season number, then episode number, then sort name.
        var episodes = library.GetItemsResult(new InternalItemsQuery
        {
            SeriesIds = [series.InternalId],
            IncludeItemTypes = ["Episode"],
            Recursive = true,
            OrderBy = [("ParentIndexNumber", SortOrder.Ascending), ("IndexNumber", SortOrder.Ascending), ("SortName", SortOrder.Ascending)]
        }).Items;
        // Video details come from the DTO service when it is available; without it they stay empty.
        var media = dto is null || episodes.Length == 0 ? null : dto.GetBaseItemDtos(episodes, LibraryOperations.Options(media: true));
        // media[i] assumes GetBaseItemDtos returns one DTO per episode, in the same order. The
        // video text uses the first video stream of the first media source, for example "h264
        // 1920x1080"; a null width or height leaves that part blank. Runtime uses integer
        // division, so 5,399 seconds (about 89.98 minutes) gives 89.
        var rows = episodes.Select((e, i) => new
        {
            id = e.InternalId.ToString(CultureInfo.InvariantCulture),
            seasonNumber = e.ParentIndexNumber,
            episodeNumber = e.IndexNumber,
            episodeNumberEnd = (e as Episode)?.IndexNumberEnd,
            name = e.Name,
            premiereDate = e.PremiereDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            runtimeMinutes = e.RunTimeTicks.HasValue ? (int?)(e.RunTimeTicks.Value / TimeSpan.TicksPerMinute) : null,
            isVirtual = e.IsVirtualItem,
            video = media?[i].MediaSources?.FirstOrDefault()?.VideoStream is { } v ? $"{v.Codec} {v.Width}x{v.Height}" : null
        }).ToArray();
        // Season numbers are the union of the Season folders' numbers and the episodes' season
        // numbers. An episode whose season has no folder therefore still gets a group, with a null
        // name and id. Null numbers sort last through int.MaxValue. Example: folders 1 and 2 plus
        // episodes in seasons 2, 3 and null give groups 1, 2, 3, null.
        var numbers = seasons.Select(s => s.IndexNumber).Concat(rows.Select(r => r.seasonNumber)).Distinct().OrderBy(n => n ?? int.MaxValue);
        // seasonCount counts Season folders only, so it can be smaller than the number of groups.
        // When two folders share a number, the first one names the group.
        return new
        {
            id = series.InternalId.ToString(CultureInfo.InvariantCulture),
            guid = series.Id.ToString("N"),
            name = series.Name,
            year = series.ProductionYear,
            seasonCount = seasons.Length,
            episodeCount = rows.Length,
            seasons = numbers.Select(n => (Number: n, Season: seasons.FirstOrDefault(s => s.IndexNumber == n))).Select(x => new
            {
                seasonNumber = x.Number,
                name = x.Season?.Name,
                id = x.Season?.InternalId.ToString(CultureInfo.InvariantCulture),
                episodeCount = rows.Count(r => r.seasonNumber == x.Number),
                episodes = rows.Where(r => r.seasonNumber == x.Number).ToArray()
            }).ToArray()
        };
    }

    private BaseItem FindSeries(string? id, string? name)
    {
        // The id path accepts only a Series, so an id that resolves to another item type fails as
        // "not found".
        if (!string.IsNullOrWhiteSpace(id))
            return ToolSupport.Item(library, id) as Series ?? throw new ArgumentException("Serie nicht gefunden: " + id);
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("id oder name ist erforderlich");
        // In the name search, an exact case-insensitive title match wins only when it is unique.
        // Otherwise every search hit counts, so two exact matches or several partial hits raise an
        // ambiguity error that lists each name with its internal id.
        var matches = library.GetItemsResult(new InternalItemsQuery { IncludeItemTypes = ["Series"], Recursive = true, SearchTerm = name }).Items;
        var exact = matches.Where(m => string.Equals(m.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        var found = exact.Length == 1 ? exact : matches;
        if (found.Length == 0) throw new ArgumentException("Serie nicht gefunden: " + name);
        if (found.Length > 1)
            throw new ArgumentException("Serienname mehrdeutig, bitte id angeben: " + string.Join(", ", found.Select(m => $"{m.Name} ({m.InternalId})")));
        return found[0];
    }
}
