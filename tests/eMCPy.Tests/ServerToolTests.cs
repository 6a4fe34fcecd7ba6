/*
 * Each test starts its own TestServer, because task runs, writes, ratings and snapshots change
 * server and file state. Tools are called over HTTP, with Tool for results and Error for refusal
 * text. Tests also reach into server.Host to set up states, such as a running task, and to confirm
 * effects in the library, user data, sessions and configuration. LogRuleTests calls
 * AdminOperations directly.
 */
using System.Text.Json;
using eMCPy.Mcp;

namespace eMCPy.Tests;

/// <summary>Server, write and Live TV tools over HTTP; each test has its own server, as most change its state.</summary>
[Collection("server")]
public class ServerToolTests
{
    [Fact]
    public async Task Users_And_Diagnostics()
    {
        using var server = new TestServer();
        // Diagnostics report that startup is complete and writes are possible. The plug-in's own
        // update-check task is among the scheduled tasks.
        Assert.Equal(["anna", "ben"], (await server.Tool("emby_users")).GetProperty("users").Strings("name"));
        var diagnostics = await server.Tool("emby_server_diagnostics");
        Assert.True(diagnostics.GetProperty("startupComplete").GetBoolean());
        Assert.True(diagnostics.GetProperty("authenticatedWritesAvailable").GetBoolean());
        Assert.Contains("EmcpyUpdateCheck", diagnostics.GetProperty("scheduledTasks").Strings("key"));
    }

    [Fact]
    public async Task PlaybackDiagnostics_TranscodeReasons()
    {
        using var server = new TestServer();
        var sessions = (await server.Tool("emby_playback_diagnostics")).GetProperty("sessions");
        Assert.Equal(["sess-wohnzimmer", "sess-tablet"], sessions.Strings("sessionId"));
        // Filtering by sessionId returns that session alone. Its transcode reasons come through as
        // Emby reports them, marked by reasonStatus.
        var tablet = (await server.Tool("emby_playback_diagnostics", new { sessionId = "sess-tablet" })).GetProperty("sessions").EnumerateArray().Single();
        Assert.Equal(["VideoCodecNotSupported", "ContainerBitrateExceedsLimit"], tablet.GetProperty("transcoding").GetProperty("reasons").EnumerateArray().Select(x => x.GetString()!).ToArray());
        Assert.Equal("reported_by_emby", tablet.GetProperty("reasonStatus").GetString());
    }

    [Fact]
    public async Task Tasks_PolicyAndFilters()
    {
        using var server = new TestServer();
        // Without an allow list, backup and update tasks are blocked and the rest allowed. Once
        // AllowedTaskKeys is set, only listed keys are allowed, matched case-insensitively and
        // split on semicolons.
        var tasks = (await server.Tool("emby_tasks")).GetProperty("tasks").EnumerateArray().ToDictionary(t => t.GetProperty("key").GetString()!, t => t.GetProperty("policy").GetString());
        Assert.Equal("blocked_by_default_restart_update_backup_delete", tasks["ServerBackup"]);
        Assert.Equal("blocked_by_default_restart_update_backup_delete", tasks["EmcpyUpdateCheck"]);
        Assert.Equal("default_allowed", tasks["RefreshGuide"]);
        Assert.Equal(["RefreshGuide"], (await server.Tool("emby_tasks", new { category = "live tv" })).GetProperty("tasks").Strings("key"));
        // query matches more than the key: "medien" finds RefreshLibrary.
        Assert.Equal(["RefreshLibrary"], (await server.Tool("emby_tasks", new { query = "medien" })).GetProperty("tasks").Strings("key"));

        using var listed = new TestServer("<AllowedTaskKeys>serverbackup; RefreshGuide</AllowedTaskKeys>");
        tasks = (await listed.Tool("emby_tasks")).GetProperty("tasks").EnumerateArray().ToDictionary(t => t.GetProperty("key").GetString()!, t => t.GetProperty("policy").GetString());
        Assert.Equal("in_allowed_task_keys", tasks["ServerBackup"]);
        Assert.Equal("not_in_allowed_task_keys", tasks["DownloadSubtitles"]);
    }

    [Fact]
    public async Task RunTask_RunsInBackground_LastResultShows_BlockedRefused()
    {
        using var server = new TestServer();
        // Without dryRun false and confirm true this is only a preview, so the worker never runs
        // and has no last result.
        Assert.Equal("preview", (await server.Tool("emby_run_task", new { key = "RefreshGuide" })).GetProperty("status").GetString());
        Assert.Null(server.Host.Tasks.Worker("RefreshGuide").LastExecutionResult);
        Assert.Equal("queued", (await server.Tool("emby_run_task", new { key = "DownloadSubtitles", dryRun = false, confirm = true })).GetProperty("status").GetString());
        // The tool answers queued before the task ends. Awaiting Completion makes the lastResult
        // read that follows deterministic.
        await server.Host.Tasks.Worker("DownloadSubtitles").Completion;
        var row = (await server.Tool("emby_tasks", new { query = "DownloadSubtitles" })).GetProperty("tasks")[0].GetProperty("lastResult");
        Assert.Equal("Failed", row.GetProperty("status").GetString());
        Assert.Equal("Kein Untertitel-Anbieter konfiguriert.", row.GetProperty("error").GetString());
        Assert.Contains("Aufgabe ist gesperrt", await server.Error("emby_run_task", new { key = "ServerBackup", dryRun = false, confirm = true }));
        Assert.Contains("Aufgabe nicht gefunden", await server.Error("emby_run_task", new { key = "Nichts" }));
    }

    [Fact]
    public async Task CancelTask_StopsRunningTask_BlockedRefused()
    {
        using var server = new TestServer();
        Assert.Contains("Aufgabe läuft nicht (Idle)", await server.Error("emby_cancel_task", new { key = "RefreshLibrary" }));
        await server.Tool("emby_run_task", new { key = "RefreshLibrary", dryRun = false, confirm = true });
        // While the task runs, a second run request is refused, even as a preview.
        Assert.Contains("läuft bereits", await server.Error("emby_run_task", new { key = "RefreshLibrary" }));
        Assert.Equal("cancel_requested", (await server.Tool("emby_cancel_task", new { key = "RefreshLibrary", dryRun = false, confirm = true })).GetProperty("status").GetString());
        await server.Host.Tasks.Worker("RefreshLibrary").Completion;
        Assert.Equal("Cancelled", (await server.Tool("emby_tasks", new { query = "RefreshLibrary" })).GetProperty("tasks")[0].GetProperty("lastResult").GetProperty("status").GetString());
        // ServerBackup is started on the worker directly, bypassing the run tool that would refuse
        // it. The cancel refusal that follows therefore comes from the block policy, not from the
        // task being idle.
        server.Host.Tasks.Worker("ServerBackup").Start();
        Assert.Contains("Aufgabe ist gesperrt", await server.Error("emby_cancel_task", new { key = "ServerBackup", dryRun = false, confirm = true }));
    }

    [Fact]
    public async Task WriteTools_RefusedWithoutSwitchKeyOrConfirm()
    {
        // An empty configuration fragment leaves write tools disabled, while the default
        // TestServer enables them.
        using (var off = new TestServer(""))
            Assert.Contains("Schreibwerkzeuge sind im Plugin deaktiviert", await off.Error("emby_refresh_item", new { id = "101", dryRun = false, confirm = true }));
        using var server = new TestServer();
        // dryRun false without confirm is refused, and omitting both gives a preview. Clearing
        // ApiKey in the live configuration makes real writes refuse.
        Assert.Contains("confirm=true", await server.Error("emby_refresh_item", new { id = "101", dryRun = false }));
        Assert.Equal("preview", (await server.Tool("emby_refresh_item", new { id = "101" })).GetProperty("status").GetString());
        server.Host.Plugin.Configuration.ApiKey = "";
        Assert.Contains("konfigurierten MCP-API-Key", await server.Error("emby_refresh_item", new { id = "101", dryRun = false, confirm = true }));
    }

    [Fact]
    public async Task SetRating_PreviewThenSaveWithJournal()
    {
        using var server = new TestServer();
        // The expected* values are what the caller last saw. The write only goes through while the
        // item still holds them.
        var args = new Dictionary<string, object?> { ["id"] = "102", ["rating"] = "FSK-12", ["expectedOfficialRating"] = "PG-13", ["expectedCustomRating"] = null, ["sourceUrl"] = "https://fsk.example/pruefung?titel=stille", ["evidence"] = "Stille Wasser 2015, Kinofassung" };
        Assert.True((await server.Tool("emby_set_rating", args)).GetProperty("dryRun").GetBoolean());
        Assert.Equal("PG-13", server.Host.Library.GetItemById(102)!.OfficialRating);
        args["dryRun"] = false; args["confirm"] = true; args["lockField"] = true;
        // The confirmed write stores the rating and, with lockField, locks the field. It also adds
        // two lines to actions.jsonl in the state directory, requested then saved.
        Assert.True((await server.Tool("emby_set_rating", args)).GetProperty("journalComplete").GetBoolean());
        var item = server.Host.Library.GetItemById(102)!;
        Assert.Equal("FSK-12", item.OfficialRating);
        Assert.Contains(MediaBrowser.Model.Entities.MetadataFields.OfficialRating, item.LockedFields);
        var journal = File.ReadAllLines(Path.Combine(server.Host.Plugin.StateDirectory, "actions.jsonl"));
        Assert.Equal(["requested", "saved"], journal.Select(l => JsonDocument.Parse(l).RootElement.GetProperty("status").GetString()!).ToArray());
        // Repeating the call fails because the stored rating no longer matches. After correcting
        // the expectation, FSK-14 is refused, and so is a source URL with a credential in its
        // query.
        Assert.Contains("Freigabewert inzwischen geändert", await server.Error("emby_set_rating", args));
        args["expectedOfficialRating"] = "FSK-12"; args["rating"] = "FSK-14";
        Assert.Contains("kein vom Server unterstützter deutscher Wert", await server.Error("emby_set_rating", args));
        args["rating"] = "FSK-16"; args["sourceUrl"] = "https://fsk.example/?api_key=x";
        Assert.Contains("HTTPS-URL ohne Zugangsdaten", await server.Error("emby_set_rating", args));
    }

    [Fact]
    public async Task SetPlayed_ChangesUsersPlayedState()
    {
        using var server = new TestServer();
        // expectedPlayed works as a guard: the identical second call fails because the item is now
        // played. Marking a series is refused as recursive.
        var args = new { id = "223", userId = TestServer.Anna, played = true, expectedPlayed = false, dryRun = false, confirm = true };
        Assert.True((await server.Tool("emby_set_played", args)).GetProperty("played").GetBoolean());
        var anna = server.Host.Plugin.UserManager!.GetUserById(Guid.Parse(TestServer.Anna))!;
        Assert.True(server.Host.UserData.GetUserData(anna, server.Host.Library.GetItemById(223)!).Played);
        Assert.Contains("Gesehen-Status inzwischen geändert", await server.Error("emby_set_played", args));
        Assert.Contains("Kein rekursives Markieren", await server.Error("emby_set_played", new { id = "201", userId = TestServer.Anna, played = true, expectedPlayed = false }));
    }

    [Fact]
    public async Task PauseSession_PausesCheckedSession()
    {
        using var server = new TestServer();
        Assert.Contains("anderes oder kein Item", await server.Error("emby_pause_session", new { sessionId = "sess-tablet", expectedItemId = "105", dryRun = false, confirm = true }));
        Assert.Equal("pause_command_sent_not_yet_confirmed", (await server.Tool("emby_pause_session", new { sessionId = "sess-tablet", expectedItemId = "224", dryRun = false, confirm = true })).GetProperty("status").GetString());
        Assert.True(server.Host.Sessions.Sessions.Single(s => s.Id == "sess-tablet").PlayState!.IsPaused);
        Assert.Contains("Sitzung nicht gefunden", await server.Error("emby_pause_session", new { sessionId = "weg", expectedItemId = "224" }));
    }

    [Fact]
    public async Task RefreshItemAndScanLibrary_ShowInRefreshQueue()
    {
        using var server = new TestServer();
        // Both requests land in the refresh queue, which diagnostics return in request order. An
        // item refresh is not recursive; a library scan is.
        await server.Tool("emby_refresh_item", new { id = "201", dryRun = false, confirm = true });
        await server.Tool("emby_scan_library", new { libraryId = "2", dryRun = false, confirm = true });
        var queue = (await server.Tool("emby_server_diagnostics")).GetProperty("refreshQueue");
        Assert.Equal(["201", "2"], queue.Strings("id"));
        Assert.Equal(["False", "True"], queue.Strings("recursive"));
        Assert.Contains("registrierte Bibliothek", await server.Error("emby_scan_library", new { libraryId = "201" }));
        Assert.Contains("scan_library verwenden", await server.Error("emby_refresh_item", new { id = "402" }));
    }

    [Fact]
    public async Task ActivityLog_FiltersAndPages()
    {
        using var server = new TestServer();
        // minSeverity keeps Warn and above, and hasUserId keeps entries tied to a user, newest
        // first. A page of 2 at start 2 gives nextStart 4.
        Assert.Equal(["4", "2"], (await server.Tool("emby_activity_log", new { minSeverity = "Warn" })).GetProperty("entries").Strings("id"));
        Assert.Equal(["3", "1"], (await server.Tool("emby_activity_log", new { hasUserId = true })).GetProperty("entries").Strings("id"));
        var page = await server.Tool("emby_activity_log", new { limit = 2, start = 2 });
        Assert.Equal(4, page.GetProperty("nextStart").GetInt32());
        Assert.Equal(2, (await server.Tool("emby_activity_log", new { since = DateTimeOffset.UtcNow.AddHours(-3).ToString("O") })).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task ServerLog_ReadsOwnLogRedacted()
    {
        using var server = new TestServer();
        server.Host.Logs.GetLogger("Test").ErrorException("Abruf fehlgeschlagen: http://nutzer:pw@tuner.lan/a?api_key=geheim123", new InvalidOperationException("kaputt"));
        var log = await server.Tool("emby_server_log", new { level = "Error", query = "Abruf" });
        var text = log.GetProperty("entries")[0].GetProperty("text").GetString()!;
        Assert.Contains("Error Test: Abruf fehlgeschlagen: http://***@tuner.lan/a?api_key=***", text);
        Assert.Contains("System.InvalidOperationException: kaputt", text);
        Assert.DoesNotContain("geheim123", log.GetRawText());
        Assert.Contains("Unbekannte Logdatei", await server.Error("emby_server_log", new { file = "../x.txt" }));
    }

    [Fact]
    public async Task Plugins_CheckUpdatesAgainstCatalogue()
    {
        using var server = new TestServer();
        // Only checkUpdates consults the catalogue; without it, updateStatus is not_checked.
        var plugins = await server.Tool("emby_plugins", new { checkUpdates = true });
        Assert.Equal(["Beispiel-Plugin", "eMCPy", "Untertitel-Helfer"], plugins.GetProperty("plugins").Strings("name"));
        Assert.Equal("checked", plugins.GetProperty("updateStatus").GetString());
        Assert.Equal(["2.1.0"], plugins.GetProperty("updates").Strings("version"));
        Assert.Equal("not_checked", (await server.Tool("emby_plugins")).GetProperty("updateStatus").GetString());
    }

    [Fact]
    public async Task Devices_ActiveWindowAndPaging()
    {
        using var server = new TestServer();
        Assert.Equal(["Bens Tablet", "Wohnzimmer-TV"], (await server.Tool("emby_devices", new { activeWithinDays = 30 })).GetProperty("devices").Strings("name"));
        var page = await server.Tool("emby_devices", new { limit = 2 });
        Assert.True(page.GetProperty("hasMore").GetBoolean());
        Assert.Equal(2, page.GetProperty("nextStart").GetInt32());
    }

    [Fact]
    public async Task Storage_PathsAndDirectorySizes()
    {
        using var server = new TestServer();
        // Rows are keyed by their first role. The logs folder must have a non-zero size, while the
        // library folder's size is null.
        var rows = (await server.Tool("emby_storage", new { includeDirectorySizes = true })).GetProperty("locations").EnumerateArray().ToDictionary(r => r.GetProperty("roles")[0].GetString()!);
        Assert.True(rows["logs"].GetProperty("directorySize").GetProperty("bytes").GetInt64() > 0);
        Assert.Equal(JsonValueKind.Null, rows["library:Filme"].GetProperty("directorySize").ValueKind);
        Assert.Equal("ok", rows["transcoding"].GetProperty("status").GetString());
    }

    [Fact]
    public async Task LiveTv_StatusChannelsGuideRecordings()
    {
        using var server = new TestServer();
        var status = await server.Tool("emby_livetv_status");
        Assert.Equal(2, status.GetProperty("channelsWithProgramNow").GetInt32());
        Assert.Equal("http://iptv.example:8080", status.GetProperty("tuners")[0].GetProperty("source").GetString());
        Assert.Equal("RefreshGuide", status.GetProperty("refreshGuideTaskKey").GetString());

        var channels = (await server.Tool("emby_livetv_channels")).GetProperty("channels");
        // Channel numbers stay strings, as "5,1" shows. onlyWithoutGuide returns the two channels
        // whose status is not ok.
        Assert.Equal(["1", "2", "5,1", "99"], channels.Strings("number"));
        Assert.Equal(["ok", "ok", "gap_now", "no_programs_next_24h"], channels.Strings("guideStatus"));
        Assert.Equal(["Sport Eins", "Lokal TV"], (await server.Tool("emby_livetv_channels", new { onlyWithoutGuide = true })).GetProperty("channels").Strings("name"));

        Assert.Equal(["Tagesschau", "Die Reise zum Mond"], (await server.Tool("emby_livetv_guide", new { channelId = "501" })).GetProperty("programs").Strings("title"));
        Assert.Equal(["Fußball: Nord gegen Süd"], (await server.Tool("emby_livetv_guide", new { category = "sports" })).GetProperty("programs").Strings("title"));
        // A query of "tatort" finds a program whose title lacks that word. A window starting four
        // hours ahead is empty in the seed.
        Assert.Equal(["Der Kommissar und die See"], (await server.Tool("emby_livetv_guide", new { query = "tatort", hours = 1 })).GetProperty("programs").Strings("title"));
        Assert.Empty((await server.Tool("emby_livetv_guide", new { from = DateTimeOffset.UtcNow.AddHours(4).ToString("O"), hours = 1 })).GetProperty("programs").EnumerateArray());

        var recordings = await server.Tool("emby_livetv_recordings");
        Assert.True(recordings.GetProperty("hasActiveRecording").GetBoolean());
        Assert.Equal(["InProgress", "New"], recordings.GetProperty("timers").Strings("status"));
        Assert.Equal(["Tatort Küste"], recordings.GetProperty("seriesTimers").Strings("name"));
    }

    [Fact]
    public async Task InventorySnapshot_CaptureThenCompareAfterChange()
    {
        using var own = new TestServer();
        // capture stores a baseline of five items and refuses to overwrite it. After a rename,
        // compare reports the item as changed with its new title. compare without a baseline is
        // refused.
        Assert.Equal(5, (await own.Tool("emby_inventory_snapshot", new { libraryId = "1", operation = "capture" })).GetProperty("count").GetInt32());
        Assert.Contains("Baseline existiert", await own.Error("emby_inventory_snapshot", new { libraryId = "1", operation = "capture" }));
        var item = own.Host.Library.GetItemById(101)!;
        item.Name = "Die Reise zum Mars";
        own.Host.Library.UpdateItem(item, null, MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit);
        var compare = await own.Tool("emby_inventory_snapshot", new { libraryId = "1", operation = "compare" });
        Assert.Equal("changed", compare.GetProperty("changes")[0].GetProperty("change").GetString());
        Assert.Equal("Die Reise zum Mars", compare.GetProperty("changes")[0].GetProperty("title").GetString());
        Assert.Contains("Keine Baseline", await own.Error("emby_inventory_snapshot", new { libraryId = "2", operation = "compare" }));
    }
}

/// <summary>Log parsing and redaction that emby_server_log rests on.</summary>
public class LogRuleTests
{
    [Theory]
    [InlineData("token=abc&x=1", "token=***&x=1")]
    [InlineData("{\"password\":\"s3cret\"}", "{\"password\":\"***\"}")]
    [InlineData("Authorization: Bearer abc.def", "Authorization: ***")]
    [InlineData("sent bearer abc.def now", "sent bearer *** now")]
    [InlineData("X-Emby-Token: 123abc", "X-Emby-Token: ***")]
    [InlineData("http://user:pw@host/x", "http://***@host/x")]
    [InlineData("nichts geheim", "nichts geheim")]
    public void Redact(string text, string expected) => Assert.Equal(expected, AdminOperations.Redact(text));

    [Fact]
    public void ParseLog_JoinsContinuationLinesAndCapsThem()
    {
        // Text before the first timestamped line is dropped, and untimestamped lines continue the
        // previous entry. An entry keeps its header plus 40 continuation lines: 1 + 40 = 41,
        // ending at Zeile40. The last header uses T and a comma fraction, so both shapes parse.
        var trace = string.Join("\n", Enumerable.Range(1, 50).Select(i => "   at Zeile" + i));
        var entries = AdminOperations.ParseLog("vorher\n2026-12-01 10:00:00.123 Info A: eins\n2026-12-01 10:00:01.000 Error B: zwei\n" + trace + "\n\n2026-12-01T10:00:02,5 Warn C: drei");
        Assert.Equal(["Info", "Error", "Warn"], entries.Select(e => e.level).ToArray());
        Assert.Equal(41, entries[1].text.Split('\n').Length);
        Assert.EndsWith("Zeile40", entries[1].text);
    }
}
