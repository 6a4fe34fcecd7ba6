/*
 * Exposes server tools that read users, diagnostics and active playback, and that change ratings,
 * played state, playback, metadata refreshes and library baselines. Every changing tool defaults
 * to a dry-run preview and calls ToolSupport.RequireWrite only when dryRun is false. Rating,
 * played and snapshot work run under one static MutationLock, so concurrent calls cannot
 * interleave between checking and writing. Rating changes are journaled to actions.jsonl in the
 * state directory, and baselines are stored as per-library JSON files there. Callers pass the
 * values they expect to be current, and a call fails if the item has changed since.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MediaBrowser.Common.Updates;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
namespace eMCPy.Mcp;
public sealed class ManagementOperations
{
    private readonly EmbyServices s; private readonly LibraryOperations library;

    /// <summary>
    /// The LibraryOperations helper is built from the same services; it supplies the allowed German
    /// ratings and the scope and id queries for snapshots.
    /// </summary>
    public ManagementOperations(EmbyServices services) { s = services; library = new(s); }
    public object Users() => new
    {
        users = s.Users.GetUserList(new UserQuery()).Select(u => new { id = u.Id.ToString(), name = u.Name }).ToArray()
    };
    /// <summary>
    /// Host, Providers and Tasks are read with null-conditional access, so a missing service yields
    /// null fields instead of an exception. authenticatedWritesAvailable needs both the write flag
    /// and a non-blank ApiKey. The plugin version is cut to three parts, for example 1.2.3.
    /// </summary>
    public object Diagnostics() => new
    {
        serverVersion = s.Host?.ApplicationVersion?.ToString(), pluginVersion = typeof(ManagementOperations).Assembly.GetName().Version?.ToString(3), startupComplete = s.Host?.IsStartupComplete, pendingRestart = s.Host?.HasPendingRestart,
        writesEnabled = s.Configuration().EnableWriteTools, authenticatedWritesAvailable = s.Configuration().EnableWriteTools && !string.IsNullOrWhiteSpace(s.Configuration().ApiKey),
        services = new { library = s.Library != null, dto = s.Dto != null, providers = s.Providers != null, sessions = s.Sessions != null, tasks = s.Tasks != null, ratings = s.Localization != null },
        refreshQueue = s.Providers?.GetRefreshQueue().Select(x => new { id = x.Item1.ToString(), recursive = x.Item2.Recursive, progress = s.Providers.GetRefreshProgress(x.Item1) }).ToArray(),
        scheduledTasks = s.Tasks?.ScheduledTasks?.Select(t => new { id = t.Id, name = t.Name, key = t.ScheduledTask?.Key, state = t.State.ToString(), progress = t.CurrentProgress, lastStatus = t.LastExecutionResult?.Status.ToString() }).ToArray()
    };
    /// <summary>
    /// The sessionId filter applies only when that argument is present, and sessions with nothing
    /// playing are always dropped. reasonStatus is "reported_by_emby" only when the reasons array
    /// has at least one entry; a null TranscodingInfo or an empty array gives "unknown".
    /// </summary>
    public object Playback(ToolArgs a) => new
    {
        sessions = s.Sessions.Sessions.Where(x => !a.Has("sessionId") || x.Id == a.Text("sessionId")).Where(x => x.NowPlayingItem != null).Select(x => new
        {
            sessionId = x.Id, device = x.DeviceName, client = x.Client, userId = x.UserId, itemId = x.NowPlayingItem?.Id, title = x.NowPlayingItem?.Name,
            paused = x.PlayState?.IsPaused, positionTicks = x.PlayState?.PositionTicks, playMethod = x.PlayState?.PlayMethod?.ToString(), source = x.PlayState?.MediaSource == null ? null : new { id = x.PlayState.MediaSource.Id, container = x.PlayState.MediaSource.Container, bitrate = x.PlayState.MediaSource.Bitrate }, transcoding = x.TranscodingInfo == null ? null : new { reasons = x.TranscodingInfo.TranscodeReasons?.Select(r => r.ToString()).ToArray(), isVideoDirect = x.TranscodingInfo.IsVideoDirect, isAudioDirect = x.TranscodingInfo.IsAudioDirect, videoCodec = x.TranscodingInfo.VideoCodec, audioCodec = x.TranscodingInfo.AudioCodec, bitrate = x.TranscodingInfo.Bitrate, hardwareEncoder = x.TranscodingInfo.VideoEncoderIsHardware, encoder = x.TranscodingInfo.VideoEncoder, hardwareDecoder = x.TranscodingInfo.VideoDecoderIsHardware, decoder = x.TranscodingInfo.VideoDecoder }, reasonStatus = x.TranscodingInfo?.TranscodeReasons?.Length > 0 ? "reported_by_emby" : "unknown"
        }).ToArray()
    };
    private void Journal(object entry) => Journal(s, entry);
    /// <summary>
    /// Writes one JSON object per line. The size check runs before the append, so the file can grow
    /// a little past 1 MiB before it rotates. Rotation overwrites any earlier .previous file, so at
    /// most two journals are kept. IO errors reach the caller.
    /// </summary>
    internal static void Journal(EmbyServices s, object entry)
    {
        Directory.CreateDirectory(s.StateDirectory);
        var path = Path.Combine(s.StateDirectory, "actions.jsonl");
        if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024) File.Move(path, path + ".previous", true);
        File.AppendAllText(path, JsonSerializer.Serialize(entry) + Environment.NewLine);
    }
    /// <summary>
    /// Drops a leading ? or #, splits on &amp;, URL-decodes only the key before any '=', and
    /// matches the whole key without regard to case. For example, "?API_KEY=x&amp;lang=de" is
    /// rejected through API_KEY, while "?ref=token" passes because values are never checked.
    /// </summary>
    private static bool HasCredentialParameter(string value) => value.TrimStart('?', '#').Split('&').Any(part => Regex.IsMatch(Uri.UnescapeDataString(part.Split('=')[0]), @"^(api[-_]?key|access[-_]?token|token|password|secret|auth|authorization|signature|sig)$", RegexOptions.IgnoreCase));
    public object SetRating(ToolArgs a)
    {
        // dryRun defaults to true, so a real write needs an explicit false.
        bool dry = a.Bool("dryRun", true);
        if (!dry) ToolSupport.RequireWrite(s, a);
        var rating = a.Text("rating");
        // The rating must exactly equal one of the server's German values (ordinal,
        // case-sensitive) before any item is loaded.
        if (!library.GermanRatings().Contains(rating, StringComparer.Ordinal)) throw new ToolInputException("rating ist kein vom Server unterstützter deutscher Wert.");
        // The source must be absolute HTTPS with no user-info part, and neither its query nor its
        // fragment may carry a credential-like key.
        if (!Uri.TryCreate(a.Text("sourceUrl"), UriKind.Absolute, out var source) || source.Scheme != "https" || !string.IsNullOrEmpty(source.UserInfo) || HasCredentialParameter(source.Query) || HasCredentialParameter(source.Fragment)) throw new ToolInputException("Quellenbeleg muss eine HTTPS-URL ohne Zugangsdaten oder Token-Parameter sein.");
        // The item is loaded, compared with expectations and saved inside the lock, so two callers
        // cannot both pass the expected-value check on the same state.
        lock (MutationLock)
        {
            var item = ToolSupport.Item(s.Library, a.Text("id"));
            if (item is not Movie and not Series and not Season and not Episode and not Video) throw new ToolInputException("FSK-Änderung nur für Movie/Series/Season/Episode/Video.");
            // Both the official and the custom rating must match the caller's expectations; a
            // mismatch means someone changed the item after the caller read it.
            if (item.OfficialRating != a.Text("expectedOfficialRating") || item.CustomRating != a.Text("expectedCustomRating")) throw new ToolOperationException("Freigabewert inzwischen geändert; erneut auslesen.");
            var old = item.OfficialRating; var oldCustom = item.CustomRating; var oldLocks = item.LockedFields;
            // effectiveItemRating shows the custom rating when it is kept, because it takes
            // precedence; the warning appears only in that case. clearCustomRating=true sets the
            // custom rating to null.
            var finalCustom = a.Bool("clearCustomRating") ? null : oldCustom; var preview = new { itemId = item.InternalId.ToString(), title = item.Name, year = item.ProductionYear, previousOfficialRating = old, newOfficialRating = rating, previousCustomRating = oldCustom, newCustomRating = finalCustom, lockField = a.Bool("lockField"), sourceUrl = source.AbsoluteUri, evidence = a.Text("evidence"), evidenceStatus = "provided_by_caller_not_independently_verified", effectiveItemRating = finalCustom ?? rating, warning = finalCustom is null ? null : "CustomRating bleibt erhalten und kann OfficialRating übersteuern." };
            if (dry) return new { dryRun = true, change = preview };
            // The "requested" entry is written before any field changes, so a journal failure here
            // aborts with the item untouched.
            var operation = Guid.NewGuid().ToString(); Journal(new { operationId = operation, time = DateTimeOffset.UtcNow, action = "set_rating", status = "requested", change = preview });
            // lockField adds OfficialRating to the existing locked fields, and Distinct prevents a
            // duplicate if it was already locked. If anything in this block throws, the catch
            // restores all three in-memory fields, journals the failure and throws a new error
            // asking for a recheck.
            try { item.OfficialRating = rating; item.CustomRating = finalCustom; if (a.Bool("lockField")) item.LockedFields = (oldLocks ?? []).Concat([MetadataFields.OfficialRating]).Distinct().ToArray(); s.Library.UpdateItem(item, null, ItemUpdateType.MetadataEdit); }
            catch { item.OfficialRating = old; item.CustomRating = oldCustom; item.LockedFields = oldLocks; Journal(new { operationId = operation, time = DateTimeOffset.UtcNow, action = "set_rating", status = "save_failed_recheck_item" }); throw new ToolOperationException("Speichern fehlgeschlagen. Aktuellen Emby-Wert vor erneutem Versuch prüfen."); }
            // The item is already saved at this point, so a failing "saved" entry is not rethrown;
            // it is reported as journalComplete=false instead.
            var auditSaved = true;
            try { Journal(new { operationId = operation, time = DateTimeOffset.UtcNow, action = "set_rating", status = "saved" }); }
            catch { auditSaved = false; }
            return new { dryRun = false, saved = true, operationId = operation, journalComplete = auditSaved, change = preview };
        }
    }
    public object Played(ToolArgs a)
    {
        bool dry = a.Bool("dryRun", true);
        if (!dry) ToolSupport.RequireWrite(s, a);
        lock (MutationLock)
        {
            // Folders, including series, are rejected so that no recursive marking happens.
            // expectedPlayed must equal the user's current flag before anything changes.
            var item = ToolSupport.Item(s.Library, a.Text("id")); if (item is Folder) throw new ToolInputException("Kein rekursives Markieren von Ordnern/Serien erlaubt."); var userRef = a.Text("userId"); var user = ToolSupport.User(s, userRef); var data = s.UserData.GetUserData(user, item); if (data.Played != a.Bool("expectedPlayed")) throw new ToolOperationException("Gesehen-Status inzwischen geändert."); var requested = a.Bool("played");
            if (!dry)
            {
                var oldPlayed = data.Played;
                data.Played = requested;
                // If the save fails, the in-memory flag is restored and the original exception is
                // passed on.
                try { s.UserData.SaveUserData(user, item, data, UserDataSaveReason.TogglePlayed, CancellationToken.None); }
                catch { data.Played = oldPlayed; throw; }
            }
            // previousPlayed echoes expectedPlayed, which the earlier check proved equal to the
            // stored value.
            return new { dryRun = dry, id = item.InternalId.ToString(), userId = user.Id.ToString(), previousPlayed = a.Bool("expectedPlayed"), played = requested, note = "Ändert nur Played, keine erfundenen Wiedergabezeiten/PlayCounts." };
        }
    }
    public object Pause(ToolArgs a)
    {
        bool dry = a.Bool("dryRun", true); if (!dry) ToolSupport.RequireWrite(s, a);
        // Both ids are normalized through ToolSupport.Id before comparison, so different text
        // forms of the same item still match. This runs outside MutationLock.
        var session = s.Sessions.Sessions.FirstOrDefault(x => x.Id == a.Text("sessionId")) ?? throw new ToolInputException("Sitzung nicht gefunden."); if (session.NowPlayingItem == null || ToolSupport.Id(s.Library, session.NowPlayingItem.Id) != ToolSupport.Id(s.Library, a.Text("expectedItemId"))) throw new ToolOperationException("Sitzung spielt inzwischen ein anderes oder kein Item."); if (!session.SupportsRemoteControl) throw new ToolOperationException("Sitzung unterstützt keine Fernsteuerung.");
        // The command is awaited synchronously with a 15-second cancellation. Success only means
        // it was sent, which is why the status says it is not yet confirmed.
        if (!dry) { using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(15)); s.Sessions.SendPlaystateCommand(null, session.Id, new() { Command = MediaBrowser.Model.Session.PlaystateCommand.Pause }, ct.Token).GetAwaiter().GetResult(); }
        return new { dryRun = dry, sessionId = session.Id, itemId = session.NowPlayingItem.Id, status = dry ? "preview" : "pause_command_sent_not_yet_confirmed" };
    }
    public object Refresh(ToolArgs a, bool scan)
    {
        bool dry = a.Bool("dryRun", true); if (!dry) ToolSupport.RequireWrite(s, a);
        var item = ToolSupport.Item(s.Library, a.Text(scan ? "libraryId" : "id"));
        // A scan needs an item whose id matches a registered virtual folder. A single refresh
        // rejects other folders but allows Series and Season.
        if (scan) { if (!s.Library.GetVirtualFolders().Any(f => ToolSupport.Id(s.Library, f.ItemId) == item.InternalId)) throw new ToolInputException("libraryId muss eine registrierte Bibliothek sein."); }
        else if (item is Folder && item is not Series and not Season) throw new ToolInputException("Für Bibliotheksordner scan_library verwenden.");
        // A scan is recursive and only validates metadata; a single refresh is non-recursive in
        // default mode. Neither replaces existing metadata or images, downloads subtitles or
        // extracts thumbnails.
        if (!dry) { var options = new MetadataRefreshOptions(s.FileSystem) { Recursive = scan, MetadataRefreshMode = scan ? MetadataRefreshMode.ValidationOnly : MetadataRefreshMode.Default, ImageRefreshMode = MetadataRefreshMode.Default, ReplaceAllMetadata = false, ReplaceAllImages = false, ReplaceThumbnailImages = false, EnableSubtitleDownloading = false, EnableThumbnailImageExtraction = false }; s.Providers.QueueRefresh(item.InternalId, options, RefreshPriority.Normal); }
        // complete is always false, because the refresh is only queued.
        return new { dryRun = dry, id = item.InternalId.ToString(), recursive = scan, status = dry ? "preview" : "queued", complete = false };
    }
    public object Snapshot(ToolArgs a)
    {
        lock (MutationLock)
        {
        // The item types extend the library defaults with music and photo types, so those are
        // tracked too.
        var query = library.Scope(a); query.IncludeItemTypes = [.. LibraryOperations.DefaultTypes, "Audio", "MusicAlbum", "MusicArtist", "Photo"];
        var currentIds = library.Ids(query, "id", false);
        var libraryId = ToolSupport.Id(s.Library, a.Text("libraryId"));
        // One baseline file is kept per normalized library id.
        var path = Path.Combine(s.StateDirectory, "snapshot-" + libraryId + ".json");
        var current = library.All(currentIds).Select(x => new SnapshotRow { Id = x.InternalId, Title = x.Name, Modified = x.DateLastSaved }).ToArray();
        if (a.Text("operation") == "capture")
        {
            if (File.Exists(path) && !a.Bool("replace")) throw new ToolOperationException("Baseline existiert. Ersetzen benötigt replace=true.");
            Directory.CreateDirectory(s.StateDirectory);
            // A new baseline is refused once 20 snapshot files exist, but an existing one can
            // still be replaced when replace=true.
            if (!File.Exists(path) && Directory.GetFiles(s.StateDirectory, "snapshot-*.json").Length >= 20) throw new ToolOperationException("Maximal 20 Bibliotheks-Baselines.");
            // The JSON is written to a .tmp file and then moved over the target, so a failed write
            // does not leave a half-written baseline.
            var at = DateTimeOffset.UtcNow; File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new SnapshotData { CapturedAt = at, Rows = current })); File.Move(path + ".tmp", path, true);
            return new { capturedAt = at, count = current.Length, libraryId = libraryId.ToString(), stored = true, note = "Baseline ersetzt nur auf expliziten Aufruf, keine Mediendatei-Sicherung." };
        }
        if (!File.Exists(path)) throw new ToolOperationException("Keine Baseline. Zuerst capture aufrufen.");
        // Files over 64 MiB are rejected before being read into memory.
        if (new FileInfo(path).Length > 64L * 1024 * 1024) throw new ToolOperationException("Baseline zu groß.");
        var old = JsonSerializer.Deserialize<SnapshotData>(File.ReadAllText(path)) ?? throw new ToolOperationException("Ungültige Baseline.");
        if (old.Rows is null) throw new ToolOperationException("Ungültige Baseline.");
        // ToDictionary throws on duplicate ids, whether in the stored baseline or in the current
        // results.
        var oldById = old.Rows.ToDictionary(x => x.Id); var newById = current.ToDictionary(x => x.Id); var changes = new List<object>();
        // An item counts as changed when its title or its DateLastSaved differs from the baseline.
        foreach (var x in current) if (!oldById.TryGetValue(x.Id, out var o)) changes.Add(new { id = x.Id.ToString(), title = x.Title, change = "added" }); else if (o.Modified != x.Modified || o.Title != x.Title) changes.Add(new { id = x.Id.ToString(), title = x.Title, change = "changed" });
        foreach (var x in old.Rows.Where(x => !newById.ContainsKey(x.Id))) changes.Add(new { id = x.Id.ToString(), title = x.Title, change = "removed_from_emby_index" });
        // Changes are listed in order: added and changed items first, then removed ones. With 250
        // changes, start 0 and limit 100, 100 are returned and nextStart is 100; with start 200,
        // 50 are returned, hasMore is false and nextStart is null.
        int start = a.Int("start", 0), limit = a.Int("limit", 100); var page = changes.Skip(start).Take(limit).ToArray();
        // The compare path never writes the file, so the baseline stays as captured.
        return new { CapturedAt = old.CapturedAt, comparedAt = DateTimeOffset.UtcNow, total = changes.Count, returned = page.Length, hasMore = start + page.Length < changes.Count, nextStart = start + page.Length < changes.Count ? start + page.Length : (int?)null, baselineUnchanged = true, changes = page };
        }
    }
    /// <summary>
    /// Static, so the lock is shared by every instance, not just by one object.
    /// </summary>
    private static readonly object MutationLock = new();
    /// <summary>
    /// These rows are the serialized shape of a baseline file; Modified holds the item's
    /// DateLastSaved.
    /// </summary>
    public sealed class SnapshotRow { public long Id { get; set; } public string? Title { get; set; } public DateTimeOffset Modified { get; set; } }
    public sealed class SnapshotData { public DateTimeOffset CapturedAt { get; set; } public SnapshotRow[]? Rows { get; set; } }
}
