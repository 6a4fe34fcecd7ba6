using System.Text.Json;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Drawing;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Drawing;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Tasks;

namespace eMCPy.Mcp;

public sealed partial class LibraryOperations
{
    public static readonly string[] DefaultTypes = ["Movie", "Series", "Season", "Episode", "Video", "MusicVideo"];
    private readonly EmbyServices s;
    public LibraryOperations(EmbyServices services) => s = services;

    internal InternalItemsQuery Scope(ToolArgs a)
    {
        var q = new InternalItemsQuery { Recursive = true, IncludeItemTypes = a.Has("types") ? a.Strings("types") : DefaultTypes, GroupByPresentationUniqueKey = false, EnableTotalRecordCount = false };
        if (a.Has("libraryId")) { var scope = ToolSupport.Item(s.Library, a.Text("libraryId")); if (scope is not Folder) throw new ToolInputException("libraryId muss einen Ordner bezeichnen."); q.AncestorIds = [scope.InternalId]; }
        if (a.Has("genre")) q.Genres = [a.Text("genre")];
        if (a.Has("query")) q.SearchTerm = a.Text("query");
        if (a.Has("userId")) q.User = ToolSupport.User(s, a.Text("userId"));
        if (a.Has("played")) { if (q.User is null) throw new ToolInputException("played benötigt eine explizite userId."); q.IsPlayed = a.Bool("played"); }
        return q;
    }

    internal long[] Ids(InternalItemsQuery query, string sort = "id", bool descending = false)
    {
        query.Limit = 100001;
        var column = sort switch { "title" => "SortName", "dateCreated" => "DateCreated", "runtime" => "Runtime", "rating" => "CommunityRating", _ => (string?)null };
        if (column is not null) query.OrderBy = [(column, descending ? SortOrder.Descending : SortOrder.Ascending), ("Path", SortOrder.Ascending)];
        var ids = s.Library.GetInternalItemIds(query).Distinct().ToArray();
        if (ids.Length > 100000) throw new ToolOperationException("Mehr als 100000 Kandidaten. Bitte Bibliothek/Typ/Genre eingrenzen.");
        return column is null ? (descending ? ids.OrderByDescending(x => x).ToArray() : ids.OrderBy(x => x).ToArray()) : ids;
    }

    internal BaseItem[] Load(long[] ids, DtoOptions? options = null, User? user = null)
    {
        if (ids.Length == 0) return [];
        if (ids.Length > 200) throw new ToolInputException("Interne Seitengröße überschritten.");
        var result = s.Library.GetItemsResult(new InternalItemsQuery { ItemIds = ids, Limit = ids.Length, User = user, GroupByPresentationUniqueKey = false, EnableTotalRecordCount = false, DtoOptions = options! });
        var map = result.Items.ToDictionary(x => x.InternalId);
        if (map.Count != ids.Length || ids.Any(id => !map.ContainsKey(id))) throw new ToolOperationException("Bestand während Abfrage geändert oder Zugriff eingeschränkt. Ab Seite 0 neu beginnen.");
        return ids.Select(id => map[id]).ToArray();
    }

    internal IEnumerable<BaseItem> All(long[] ids)
    {
        for (var offset = 0; offset < ids.Length; offset += 200)
            foreach (var item in Load(ids.Skip(offset).Take(200).ToArray())) yield return item;
    }

    internal static string Revision(long[] ids) => ToolSupport.Hash(string.Join(",", ids));
    internal static void CheckRevision(ToolArgs a, string revision) { if (a.Has("expectedRevision") && a.Text("expectedRevision") != revision) throw new ToolOperationException("Kandidatenbestand/Reihenfolge geändert. Bei start=0 neu beginnen."); }
    internal object Page(ToolArgs a, Func<BaseItem, BaseItemDto?, Dictionary<string, object?>?> inspect, bool media = false, bool images = false)
    {
        var q = Scope(a); var ids = Ids(q, a.Text("sortBy", "id"), a.Bool("descending")); var revision = Revision(ids); CheckRevision(a, revision);
        var start = a.Int("start"); var limit = a.Int("limit", 100);
        var options = Options(media, images);
        var items = Load([.. ids.Skip(start).Take(limit)], options, q.User);
        BaseItemDto[]? dtos = media ? items.Length == 0 ? [] : s.Dto.GetBaseItemDtos(items, options, q.User) : null;
        if (media && (dtos is null || dtos.Length != items.Length)) throw new ToolOperationException("Unvollständige DTO-Antwort.");
        var rows = new List<Dictionary<string, object?>>();
        for (var i = 0; i < items.Length; i++) { var row = inspect(items[i], dtos?[i]); if (row is not null) rows.Add(row); }
        var truncated = start + items.Length < ids.Length;
        return new { totalCandidates = ids.Length, totalMatches = (int?)null, scanned = items.Length, returned = rows.Count, start, limit, hasMore = truncated, nextStart = truncated ? start + items.Length : (int?)null, inventoryRevision = revision, items = rows };
    }

    public object Search(ToolArgs a) => Page(a, (item, dto) =>
    {
        if (a.Has("maxRuntimeMinutes")) { if (!item.RunTimeTicks.HasValue || item.RunTimeTicks.Value > a.Int("maxRuntimeMinutes") * TimeSpan.TicksPerMinute) return null; }
        if (a.Has("audioLanguage") && TrackState(dto, MediaStreamType.Audio, a.Text("audioLanguage")) != "present") return null;
        if (a.Has("subtitleLanguage") && TrackState(dto, MediaStreamType.Subtitle, a.Text("subtitleLanguage")) != "present") return null;
        return ToolSupport.Row(item);
    }, media: a.Has("audioLanguage") || a.Has("subtitleLanguage"));

    public object Batch(ToolArgs a)
    {
        var requested = a.Strings("ids"); var ids = requested.Select(id => ToolSupport.Id(s.Library, id)).Distinct().ToArray();
        var include = a.Has("include") ? a.Strings("include") : ["basic", "media", "images"];
        User? user = null;
        if (include.Contains("userdata")) { if (!a.Has("userId")) throw new ToolInputException("userdata benötigt userId."); user = ToolSupport.User(s, a.Text("userId")); }
        var options = Options(include.Contains("media"), include.Contains("images"), user is not null);
        var items = s.Library.GetItemsResult(new InternalItemsQuery { ItemIds = ids, Limit = ids.Length, GroupByPresentationUniqueKey = false, EnableTotalRecordCount = false, DtoOptions = options, User = user }).Items; // enforce access/uniqueness before DTO
        var dtos = items.Length == 0 ? [] : s.Dto.GetBaseItemDtos(items, options, user);
        if (dtos.Length != items.Length) throw new ToolOperationException("Unvollständige DTO-Antwort.");
        var rows = new List<object>();
        for (var index = 0; index < items.Length; index++)
        {
            var row = include.Contains("basic") ? ToolSupport.Row(items[index]) : new Dictionary<string, object?> { ["id"] = items[index].InternalId.ToString() };
            if (include.Contains("media")) row["mediaSources"] = Media(dtos[index]);
            if (include.Contains("images")) row["images"] = Images(items[index]);
            if (include.Contains("userdata")) row["userData"] = dtos[index].UserData;
            rows.Add(row);
        }
        return new { requested = requested.Length, returned = rows.Count, missingIds = ids.Except(items.Select(x => x.InternalId)).Select(x => x.ToString()).ToArray(), items = rows };
    }

    public static object? Media(BaseItemDto item) => item.MediaSources?.Select(source => new {
        id = source.Id, name = source.Name, path = ToolSupport.SafePath(source.Path), container = source.Container, sizeBytes = source.Size, runtimeTicks = source.RunTimeTicks,
        streams = source.MediaStreams?.Select(stream => new { type = stream.Type.ToString(), codec = stream.Codec, language = stream.Language, width = stream.Width, height = stream.Height,
            videoRange = stream.VideoRange, extendedVideoType = stream.ExtendedVideoType.ToString(), channels = stream.Channels, bitrate = stream.BitRate, isDefault = stream.IsDefault, isForced = stream.IsForced, isExternal = stream.IsExternal, isTextSubtitle = stream.IsTextSubtitleStream }).ToArray()
    }).ToArray();

    public static string Language(string? value)
    {
        var language = value?.Trim().ToLowerInvariant();
        return language switch { "de" or "ger" or "deu" => "deu", "en" or "eng" => "eng", "fr" or "fre" or "fra" => "fra", _ => language };
    }
    public static string TrackState(BaseItemDto? dto, MediaStreamType kind, string language)
    {
        if (dto is null) return "unknown";
        var sourceStreams = dto.MediaSources is { Length: > 0 } ? dto.MediaSources.Select(x => x.MediaStreams).ToArray() : null;
        var streams = sourceStreams is null ? dto.MediaStreams : sourceStreams.Where(x => x is not null).SelectMany(x => x!).ToArray();
        if (streams is null) return "unknown";
        var typeMatches = streams.Where(x => x.Type == kind).ToArray();
        if (typeMatches.Any(x => Language(x.Language) == Language(language))) return "present";
        if (typeMatches.Any(x => string.IsNullOrWhiteSpace(x.Language) || x.Language.Equals("und", StringComparison.OrdinalIgnoreCase)) || sourceStreams is not null && sourceStreams.Any(x => x is null)) return "unknown";
        return "missing";
    }

    public object Tracks(ToolArgs a) => Page(a, (item, dto) =>
    {
        var row = ToolSupport.Row(item);
        row["language"] = Language(a.Text("language", "deu"));
        row["trackStatus"] = TrackState(dto, a.Text("kind", "audio") == "audio" ? MediaStreamType.Audio : MediaStreamType.Subtitle, a.Text("language", "deu"));
        row["burnedInSubtitleStatus"] = "unknown";
        row["mediaSources"] = Media(dto!);
        return row;
    }, media: true);

    private (int? Width, int? Height) Dimensions(BaseItem item, ItemImageInfo? image)
    {
        if (image is null) return (null, null);
        if (image.Width > 0 && image.Height > 0) return (image.Width, image.Height);
        if (image.IsLocalFile && s.Images is not null)
        {
            try
            {
                var size = s.Images.GetImageSize(item, image).Item1;
                // Never truncate out-of-range values. Leave the catalog unknown;
                // a server limit or image-processing problem is not a file-dimension property.
                if (size.Width > 0 && size.Height > 0 && size.Width < int.MaxValue && size.Height < int.MaxValue)
                    return ((int)size.Width, (int)size.Height);
            }
            // Intentional boundary: image catalog lookup must not fail the whole item inspection.
            catch { }
        }
        return (null, null);
    }
    public object Images(BaseItem item) => (item.ImageInfos ?? []).Where(x => x is not null).Select(image =>
    {
        var (width, height) = Dimensions(item, image);
        return new { type = image.Type.ToString(), width, height, path = ToolSupport.SafePath(image.Path), isLocalFile = image.IsLocalFile, origin = "unknown", layout = width.HasValue && height.HasValue ? width > height ? "landscape" : height > width ? "portrait" : "square" : "unknown" };
    }).ToArray();

    public static string[] ImageReasons(BaseItem item, int? width = null, int? height = null)
    {
        var primary = item.ImageInfos?.FirstOrDefault(x => x?.Type == ImageType.Primary);
        if (primary is null) return ["missing_primary"];
        var reasons = new List<string>();
        if ((width ?? primary.Width) <= 0 || (height ?? primary.Height) <= 0) reasons.Add("unknown_dimensions");
        else if ((width ?? primary.Width) > (height ?? primary.Height) && item is not Episode)
            reasons.Add("landscape_primary_needs_visual_review_not_proof_of_screenshot");
        return [.. reasons];
    }

    public object ImageAudit(ToolArgs a) => Page(a, (item, _) => {
        var primary = item.ImageInfos?.FirstOrDefault(x => x?.Type == ImageType.Primary);
        var (width, height) = Dimensions(item, primary);
        var reasons = ImageReasons(item, width, height);
        if (a.Bool("onlyProblems", true) && reasons.Length == 0) return null;
        var row = ToolSupport.Row(item);
        row["images"] = Images(item);
        row["reviewReasons"] = reasons;
        row["hasPrimary"] = item.ImageInfos?.Any(x => x?.Type == ImageType.Primary) == true;
        row["origin"] = "unknown";
        row["screenshotConfirmed"] = null;
        row["nextStep"] = "Mit emby_image_review visuell prüfen. Auch ein Portrait ist kein Herkunftsnachweis.";
        return row;
    }, images: true);

    public object Metadata(ToolArgs a) => Page(a, (item, _) => {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(item.Name)) issues.Add("missing_title");
        if (item.ProviderIds is null || item.ProviderIds.Count == 0) issues.Add("missing_provider_ids");
        if (item.ImageInfos is null || !item.ImageInfos.Any(x => x?.Type == ImageType.Primary)) issues.Add("missing_primary");
        if (item is not Folder) { if (!item.RunTimeTicks.HasValue) issues.Add("unknown_runtime"); }
        if (item is Episode && (!item.ParentIndexNumber.HasValue || !item.IndexNumber.HasValue)) issues.Add("unknown_episode_numbering");
        if (issues.Count == 0) return null;
        var row = ToolSupport.Row(item);
        row["issues"] = issues;
        return row;
    }, images: true);

    public static string RatingStatus(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "missing";
        if (System.Text.RegularExpressions.Regex.IsMatch(value.Trim(), @"^(FSK|DE)[ -]?(0|6|12|16|18)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "german";
        if (System.Text.RegularExpressions.Regex.IsMatch(value.Trim(), @"^(US[-:]|UK[-:]|GB[-:]|AU[-:]|CA[-:]|FR[-:]|PG$|PG-13$|R$|G$|NC-17$|TV-|U$|12A$|R18$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "foreign";
        return "unknown";
    }
    public string[] GermanRatings() => s.Localization.GetParentalRatings("DE").Select(x => x.Name).Distinct().Where(x => RatingStatus(x) == "german").ToArray();
    public object Ratings(ToolArgs a)
    {
        var accepted = GermanRatings();
        var page = Page(a, (item, _) => {
            var official = RatingStatus(item.OfficialRating); var custom = string.IsNullOrWhiteSpace(item.CustomRating) ? null : item.CustomRating;
            var problem = official != "german" || !accepted.Contains(item.OfficialRating, StringComparer.Ordinal) || (custom is not null && (!string.Equals(custom, item.OfficialRating, StringComparison.Ordinal) || RatingStatus(custom) != "german"));
            if (a.Bool("onlyProblems", true) && !problem) return null;
            var row = ToolSupport.Row(item);
            row["ratingStatus"] = official;
            row["officialRatingRecognized"] = accepted.Contains(item.OfficialRating, StringComparer.Ordinal);
            row["customRatingStatus"] = RatingStatus(custom);
            row["effectiveRating"] = custom ?? item.OfficialRating;
            row["effectiveRatingStatus"] = RatingStatus(custom ?? item.OfficialRating);
            row["customOverride"] = custom is not null;
            row["inheritedRatingEvaluated"] = false;
            row["researchHint"] = "Titel/Jahr/Provider-ID UND konkrete Fassung/Medium prüfen. Keine automatische Umrechnung.";
            return row;
        });
        return new { acceptedGermanRatings = accepted, page };
    }

    public object Changes(ToolArgs a)
    {
        var since = a.Date("since")!.Value;
        var page = Page(a, (item, _) => {
            if (item.DateCreated < since && item.DateLastSaved < since && item.DateModified < since) return null;
            var row = ToolSupport.Row(item);
            row["changeKind"] = item.DateCreated >= since ? "added" : "modified_or_saved";
            return row;
        });
        return new { since, deletionsKnown = false, items = page };
    }

    public object Duplicates(ToolArgs a)
    {
        var q = Scope(a); var ids = Ids(q); var revision = Revision(ids); CheckRevision(a, revision);
        var groups = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.OrdinalIgnoreCase);
        for (var offset = 0; offset < ids.Length; offset += 200)
        {
            var options = Options(true);
            var items = Load(ids.Skip(offset).Take(200).ToArray(), options);
            var dtos = s.Dto.GetBaseItemDtos(items, options);
            if (dtos is null || dtos.Length != items.Length) throw new ToolOperationException("Unvollständige Versionsdaten.");
            for (var index = 0; index < items.Length; index++)
            {
                var item = items[index];
                foreach (var provider in item.ProviderIds ?? new ProviderIdDictionary()) if (!string.IsNullOrWhiteSpace(provider.Value)) {
                    var key = item.GetType().Name + ":" + provider.Key + ":" + provider.Value;
                    if (item is Episode) { if (!item.ParentIndexNumber.HasValue || !item.IndexNumber.HasValue) continue; key += ":" + item.SeriesId + ":" + item.ParentIndexNumber + ":" + item.IndexNumber; }
                    if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<Dictionary<string, object?>>();
                    list.Add(ToolSupport.Row(item));
                }
                if (dtos[index]?.MediaSources?.Length > 1) { var versions = new List<Dictionary<string, object?>>(); foreach (var source in dtos[index]!.MediaSources!) { var row = ToolSupport.Row(item); row["mediaSource"] = new { id = source.Id, name = source.Name, path = ToolSupport.SafePath(source.Path), container = source.Container, sizeBytes = source.Size, runtimeTicks = source.RunTimeTicks }; versions.Add(row); } groups["media_versions:" + item.InternalId] = versions; }
            }
        }
        var ordered = groups.Where(g => g.Value.Count > 1).OrderBy(g => g.Key, StringComparer.Ordinal).ToArray();
        var start = a.Int("start"); var limit = a.Int("limit", 100);
        var page = ordered.Skip(start).Take(limit).Select(g => new { evidence = g.Key, confidence = g.Key.StartsWith("media_versions:", StringComparison.Ordinal) ? "multiple_media_sources_not_file_equality" : "same_provider_identity_not_file_equality", memberTotal = g.Value.Count, memberStart = a.Int("memberStart"), memberReturned = g.Value.Skip(a.Int("memberStart")).Take(a.Int("memberLimit", 50)).Count(), memberHasMore = (long)a.Int("memberStart") + a.Int("memberLimit", 50) < g.Value.Count, items = g.Value.Skip(a.Int("memberStart")).Take(a.Int("memberLimit", 50)).ToArray() }).ToArray();
        return new { scanned = ids.Length, total = ordered.Length, returned = page.Length, hasMore = start + page.Length < ordered.Length, nextStart = start + page.Length < ordered.Length ? start + page.Length : (int?)null, inventoryRevision = revision, note = "Eine Item-Gruppe kann unter mehreren Provider-IDs auftauchen. Schnittfassungen nicht automatisch zusammenführen; mediaSources per batch_details vergleichen.", groups = page };
    }

    public object MissingEpisodes(ToolArgs a)
    {
        var series = ToolSupport.Item(s.Library, a.Text("seriesId")) as Series ?? throw new ToolInputException("seriesId ist keine Series.");
        using var search = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        var references = s.Providers.GetAllEpisodes(series, s.Library.GetLibraryOptions(series), search.Token).GetAwaiter().GetResult();
        if (references is null || references.Length == 0) return new { status = "unknown", reason = "Konfigurierte Provider lieferten keine Referenzepisoden; daraus folgt keine Vollständigkeit." };
        if (references.Length > 100000) throw new ToolOperationException("Provider-Referenzliste zu groß.");
        var ids = Ids(new InternalItemsQuery { SeriesIds = [series.InternalId], IncludeItemTypes = ["Episode"], Recursive = true, IsVirtualItem = false, GroupByPresentationUniqueKey = false });
        var local = All(ids).OfType<Episode>().ToArray();
        int? season = a.Has("season") ? a.Int("season") : null;
        var candidates = references.Where(r => !season.HasValue || r.ParentIndexNumber == season).ToArray();
        var missing = new List<object>(); int matching = 0, byNumber = 0, future = 0, ambiguous = 0, byProvider = 0;
        foreach (var r in candidates)
        {
            var idMatch = local.Any(l => r.ProviderIds is not null && l.ProviderIds is not null && r.ProviderIds.Any(p => l.ProviderIds.TryGetValue(p.Key, out var value) && value == p.Value && !string.IsNullOrWhiteSpace(value)));
            var numberMatch = r.ParentIndexNumber.HasValue && r.IndexNumber.HasValue && local.Any(l => l.ParentIndexNumber == r.ParentIndexNumber && l.IndexNumber.HasValue && l.IndexNumber <= r.IndexNumber && (l.IndexNumberEnd ?? l.IndexNumber) >= r.IndexNumber);
            if (idMatch || numberMatch) { matching++; if (idMatch) byProvider++; else byNumber++; }
            else if (r.PremiereDate > DateTimeOffset.UtcNow) future++;
            else if (!r.ParentIndexNumber.HasValue || !r.IndexNumber.HasValue) ambiguous++;
            else missing.Add(new { title = r.Name, seasonNumber = r.ParentIndexNumber, episodeNumber = r.IndexNumber, providerIds = r.ProviderIds, premiereDate = r.PremiereDate, provider = r.SearchProviderName, status = "missing_candidate", airDateKnown = r.PremiereDate.HasValue });
        }
        var start = a.Int("start"); var limit = a.Int("limit", 100);
        var page = missing.Skip(start).Take(limit).ToArray();
        return new { seriesId = series.InternalId.ToString(), referenceCount = candidates.Length, localCount = local.Length, presentCandidates = matching, matchedByProvider = byProvider, matchedByNumber = byNumber, upcoming = future, unmatchableReference = ambiguous, localWithUnknownNumbers = local.Count(x => !x.ParentIndexNumber.HasValue || !x.IndexNumber.HasValue), total = missing.Count, returned = page.Length, hasMore = start + page.Length < missing.Count, nextStart = start + page.Length < missing.Count ? start + page.Length : (int?)null, status = "provider_comparison_candidates", warning = "Providerlisten können unvollständig sein; Reihenfolge/Fassung und unbekannte lokale Nummerierung prüfen. Nicht indexierte Dateien wurden nicht gesucht.", items = page };
    }

    public object ImageReview(ToolArgs a)
    {
        if (a.Has("id") == a.Has("ids")) throw new ToolInputException("Genau eines von id oder ids angeben.");
        var ids = (a.Has("id") ? new[] { a.Text("id") } : a.Strings("ids")).Select(id => ToolSupport.Id(s.Library, id)).Distinct().ToArray();
        var items = Load(ids, Options(images: true));
        var kind = Enum.Parse<ImageType>(a.Text("imageType", "Primary"));
        var results = new List<object>();
        long imageBudget = 0;
        foreach (var item in items)
        {
            var image = item.ImageInfos?.Where(x => x?.Type == kind).Skip(a.Int("index")).FirstOrDefault();
            byte[]? bytes = null;
            string? safeNote = null;
            if (image is null || !image.IsLocalFile || string.IsNullOrWhiteSpace(image.Path)) safeNote = image is null ? "requested_image_missing" : "image_not_local_no_download_attempted";
            else
            {
                try
                {
                    using var preview = new LimitedImageStream();
                    if (s.Images is not null)
                    {
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                        s.Images.ProcessImage(new ImageProcessingOptions { Item = item, ItemId = item.InternalId, Image = image, ImageIndex = a.Int("index"), MaxWidth = 768, MaxHeight = 768, Quality = 75, RequiresAutoOrientation = true, SupportedOutputFormats = [ImageFormat.Jpg] }, preview, timeout.Token).GetAwaiter().GetResult();
                    }
                    else
                    {
                        using var file = new FileStream(image.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        file.CopyTo(preview);
                    }
                    bytes = preview.ToArray();
                    if (imageBudget + bytes.Length > 8 * 1024 * 1024) { safeNote = "batch_image_budget_exceeded_retry_smaller_batch"; bytes = null; }
                }
                // Intentional boundary: an unreadable/unsupported file must not conceal successful
                // metadata evidence for all other requested items in the batch.
                catch { safeNote = "image_unreadable_or_preview_limit_exceeded"; }
            }
            var mimeType = bytes is null ? null : bytes.Length >= 3 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff ? "image/jpeg" : bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4e && bytes[3] == 0x47 ? "image/png" : bytes.Length >= 12 && System.Text.Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && System.Text.Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP" ? "image/webp" : null;
            if (bytes is not null && mimeType is null) safeNote = "unsupported_image_format";
            results.Add(new { type = "text", text = JsonSerializer.Serialize(new { id = item.InternalId.ToString(), title = item.Name, imageType = kind.ToString(), origin = "unknown", error = safeNote, note = "Visuelle Einordnung ist keine verifizierte Herkunft." }) });
            if (bytes is not null && mimeType is not null) { imageBudget += bytes.Length; results.Add(new { type = "image", mimeType, data = Convert.ToBase64String(bytes) }); }
        }
        return new McpContentResult { Content = results.ToArray() };
    }

    private sealed class LimitedImageStream : MemoryStream
    {
        private void Check(int count) { if (Position + count > 1024 * 1024) throw new IOException("Preview budget exceeded"); }
        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
#if NET6_0_OR_GREATER
        public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) { Check(count); return base.WriteAsync(buffer, offset, count, token); }
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default) { Check(buffer.Length); return base.WriteAsync(buffer, token); }
#endif
    }
}
