/*
 * Exposes administrative tool handlers built on the media server services held in the injected
 * EmbyServices; each public handler reads its parameters from ToolArgs and returns an anonymous
 * object describing the result. Running and cancelling scheduled tasks go through FindAllowedTask,
 * which applies TaskPolicy, and both default to a dry-run preview. Only a real run demands write
 * permission, takes the shared static lock, writes a journal entry and then queues or cancels the
 * task. Activity and device listings fetch one server page, filter only that page and return
 * nextStart so the caller can continue. ServerLog reads the tail of a listed log file, groups its
 * lines into entries with ParseLog, filters them and passes each returned text through Truncate
 * and Redact, while Plugins and Storage report unavailable parts as status values instead of
 * failing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using eMCPy.Update;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Devices;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Tasks;
using MediaBrowser.Model.Updates;

namespace eMCPy.Mcp;

/// <summary>
/// Administrative Serverfunktionen: geplante Aufgaben (begrenzt), Aktivitätsprotokoll,
/// Servicelog (redigiert), Plugins/Updateprüfung, Geräte, Speicher. Alle Schreiboperationen laufen durch
/// die gemeinsamen Sicherheitsprüfungen; Preview ist der Standard.
/// </summary>
public sealed class AdminOperations
{
    /// <summary>
    /// Static, so the state check and the queue or cancel call in RunTask and CancelTask are
    /// serialized across every instance of this class in the process, not just within one instance.
    /// </summary>
    private static readonly object TaskLock = new();

    // Standard-Sperre der riskanten Aufgaben.
    private static readonly Regex DeniedTask = new(
        "restart|shutdown|backup|restore|delete|remove|uninstall|update",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Service bundle that every handler reads from; several of its members (Tasks, Activity,
    /// Devices, Installation, Host, Library) are checked for null before use.
    /// </summary>
    private readonly EmbyServices s;

    public AdminOperations(EmbyServices services)
    {
        s = services;
    }

    private static string Key(IScheduledTaskWorker t)
    {
        // A worker without a ScheduledTask or without a key falls back to its Id, so every worker
        // has a lookup key that listing, policy and FindTask all use alike.
        var key = t.ScheduledTask?.Key;
        return key ?? t.Id;
    }

    private HashSet<string> ExplicitAllowList()
    {
        // Rebuilt from configuration on every call, so edits to the allowed keys apply at once.
        // Entries are split on commas, semicolons and whitespace, empty pieces are dropped and
        // comparison ignores case; for example "TaskA, taskb;TaskC" yields three keys, and "TaskA"
        // also matches "taska".
        return new HashSet<string>(
            (s.Configuration().AllowedTaskKeys ?? string.Empty).Split([',', ';', ' ', '\n', '\r', '\t'],
                StringSplitOptions.RemoveEmptyEntries),
            StringComparer.OrdinalIgnoreCase);
    }

    public (bool allowed, string reason) TaskPolicy(IScheduledTaskWorker t)
    {
        var allow = ExplicitAllowList();
        // A non-empty allow list replaces the default rule entirely: only listed tasks are
        // allowed, and a listed task is allowed even if its name matches the deny pattern.
        if (allow.Count > 0)
        {
            // Both the derived key and the raw Id are checked, because Key returns the Id only
            // when no key exists.
            return allow.Contains(Key(t)) || allow.Contains(t.Id)
                ? (true, "in_allowed_task_keys")
                : (false, "not_in_allowed_task_keys");
        }

        // Without an allow list, the deny pattern runs over the key and display name joined by a
        // space, so a match in either one blocks the task; a task named "Backup database" is
        // reported as blocked, while "Scan media library" gets default_allowed.
        var name = Key(t) + " " + t.Name;
        return DeniedTask.IsMatch(name)
            ? (false, "blocked_by_default_restart_update_backup_delete")
            : (true, "default_allowed");
    }

    private IScheduledTaskWorker[] Workers()
    {
        // A missing task manager becomes an operation error rather than an empty list.
        return s.Tasks?.ScheduledTasks ?? throw new ToolOperationException("Aufgabenverwaltung nicht verfügbar.");
    }

    private IScheduledTaskWorker FindTask(string key)
    {
        // Matches the given text against the derived key and then the Id, ignoring case; the first
        // hit in server order wins, and no hit raises an input error that points to the task
        // listing.
        return Workers().FirstOrDefault(t =>
                   string.Equals(Key(t), key, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(t.Id, key, StringComparison.OrdinalIgnoreCase)) ??
               throw new ToolInputException("Aufgabe nicht gefunden. Schlüssel aus emby_tasks verwenden.");
    }

    /// <summary>Run and cancel both refuse a task that the task policy blocks.</summary>
    private IScheduledTaskWorker FindAllowedTask(string key)
    {
        // Looking up the task and checking the policy here means a blocked task can be neither run
        // nor cancelled, whatever its state.
        var task = FindTask(key);
        var policy = TaskPolicy(task);
        if (!policy.allowed)
        {
            throw new ToolOperationException($"Aufgabe ist gesperrt ({policy.reason}). Freigabe nur über 'Erlaubte Aufgaben' im Plugin.");
        }

        return task;
    }

    private object TaskRow(IScheduledTaskWorker t)
    {
        // The policy is evaluated per row, so the listing shows whether each task could be run and
        // why, without filtering blocked tasks out.
        var policy = TaskPolicy(t);
        var result = t.LastExecutionResult;
        // lastResult stays null for a task that has never run; triggers reports only how many
        // triggers exist, and zero when the array is null.
        return new
        {
            key = Key(t),
            id = t.Id,
            name = t.Name,
            category = t.Category,
            description = t.Description,
            state = t.State.ToString(),
            progress = t.CurrentProgress,
            triggers = t.Triggers?.Length ?? 0,
            lastResult = result == null
                ? null
                : new { status = result.Status.ToString(), startUtc = result.StartTimeUtc, endUtc = result.EndTimeUtc, error = result.ErrorMessage },
            runAllowed = policy.allowed,
            policy = policy.reason
        };
    }

    /// <summary>Listet geplante Aufgaben gefiltert und paginiert.</summary>
    public object Tasks(ToolArgs a)
    {
        // Both filters are optional and a null value lets every task through; the category must
        // match exactly ignoring case, while the query is a case-insensitive substring test on
        // name or key.
        var category = a.Text("category");
        var query = a.Text("query");
        var rows = Workers()
            .Where(t => category == null || string.Equals(t.Category, category, StringComparison.OrdinalIgnoreCase))
            .Where(t => query == null || (t.Name ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        Key(t).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(t => t.Category).ThenBy(t => t.Name)
            .Select(TaskRow)
            .ToArray();
        // categories is built from all workers rather than from the filtered rows, so the caller
        // sees every category it could filter by.
        return new
        {
            total = rows.Length,
            categories = Workers().Select(t => t.Category).Where(c => c != null).Distinct().OrderBy(c => c).ToArray(),
            allowListActive = ExplicitAllowList().Count > 0,
            tasks = rows
        };
    }

    /// <summary>Startet eine erlaubte geplante Aufgabe als Hintergrundvorgang.</summary>
    public object RunTask(ToolArgs a)
    {
        // dryRun defaults to true, so a call without the flag only previews; write permission is
        // demanded only when the caller explicitly asks for a real run.
        var dryRun = a.Bool("dryRun", true);
        if (!dryRun)
        {
            ToolSupport.RequireWrite(s, a);
        }

        lock (TaskLock)
        {
            // Lookup, policy check and state check all happen inside the lock, so two concurrent
            // run requests for the same idle task cannot both pass the Idle check and queue it
            // twice through this class.
            var task = FindAllowedTask(a.Text("key"));
            // Only Idle tasks are accepted; Running or Cancelling produce an error even in dry-run
            // mode, so the preview reflects whether a real run would go ahead.
            if (task.State != TaskState.Idle)
            {
                throw new ToolOperationException($"Aufgabe läuft bereits oder wird abgebrochen ({task.State}).");
            }

            var summary = new { key = Key(task), name = task.Name, category = task.Category, state = task.State.ToString(), lastResult = task.LastExecutionResult?.Status.ToString() };
            if (dryRun)
            {
                return new { dryRun = true, task = summary, status = "preview" };
            }

            var operationId = Guid.NewGuid().ToString();
            // The journal entry is written before the task is queued, and the operationId returned
            // to the caller links the response to that entry.
            ManagementOperations.Journal(s, new { operationId, time = DateTimeOffset.UtcNow, action = "run_task", key = Key(task), name = task.Name });
            // Queuing returns at once, which is why the response reports queued with complete
            // false and directs the caller to poll the task list for progress.
            s.Tasks.QueueScheduledTask(task.ScheduledTask, new TaskOptions());
            return new { dryRun = false, operationId, task = summary, status = "queued", complete = false,
                note = "Fortschritt mit emby_tasks prüfen." };
        }
    }

    /// <summary>Bricht eine erlaubte laufende geplante Aufgabe ab.</summary>
    public object CancelTask(ToolArgs a)
    {
        var dryRun = a.Bool("dryRun", true);
        if (!dryRun)
        {
            ToolSupport.RequireWrite(s, a);
        }

        lock (TaskLock)
        {
            var task = FindAllowedTask(a.Text("key"));
            // Mirror of the check in RunTask: only Running tasks qualify, so an idle task or one
            // already cancelling is rejected before any preview or journal entry.
            if (task.State != TaskState.Running)
            {
                throw new ToolOperationException($"Aufgabe läuft nicht ({task.State}).");
            }

            var summary = new { key = Key(task), name = task.Name, state = task.State.ToString(), progress = task.CurrentProgress };
            if (dryRun)
            {
                return new { dryRun = true, task = summary, status = "preview" };
            }

            var operationId = Guid.NewGuid().ToString();
            ManagementOperations.Journal(s, new { operationId, time = DateTimeOffset.UtcNow, action = "cancel_task", key = Key(task), name = task.Name });
            // This only requests cancellation and the task may keep running for a while, hence the
            // status cancel_requested with complete false.
            s.Tasks.Cancel(task);
            return new { dryRun = false, operationId, task = summary, status = "cancel_requested", complete = false };
        }
    }

    /// <summary>Liest das Aktivitätsprotokoll mit Filtern und Paginierung.</summary>
    public object Activity(ToolArgs a)
    {
        if (s.Activity == null)
        {
            throw new ToolOperationException("Aktivitätsprotokoll nicht verfügbar.");
        }

        var start = a.Int("start");
        // limit defaults to 50; start and limit go straight into the server query, which does the
        // paging.
        var limit = a.Int("limit", 50);
        var since = a.Date("since");
        var query = a.Text("query");
        var minSeverity = a.Text("minSeverity");
        // hasUserId is tri-state: when the argument is absent no user filter is sent, otherwise
        // its boolean value is passed on to the server query.
        bool? hasUserId = a.Has("hasUserId") ? a.Bool("hasUserId") : null;
        // The server returns one page, and the severity and query filters below run only on that
        // page, so returned can be smaller than scanned while more matching entries still lie
        // further on.
        var page = s.Activity.GetActivityLogEntries(since, hasUserId, start, limit, true, CancellationToken.None);
        var entries = page.Items ?? [];
        // An absent or unknown minSeverity ranks 0, so every entry passes the severity filter.
        var minRank = SeverityRank(minSeverity);
        // The query is a case-insensitive substring test over name, short overview, overview and
        // type joined by spaces; the overview in the result is capped at 1000 characters.
        var rows = entries.Where(e => SeverityRank(e.Severity.ToString()) >= minRank)
            .Where(e => query == null || (e.Name + " " + e.ShortOverview + " " + e.Overview + " " + e.Type)
                .IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(e => new
            {
                id = e.Id,
                date = e.Date,
                type = e.Type,
                severity = e.Severity.ToString(),
                name = e.Name,
                shortOverview = e.ShortOverview,
                overview = Truncate(e.Overview, 1000),
                userId = e.UserId,
                itemId = e.ItemId
            })
            .ToArray();
        // next counts entries scanned, not returned, so paging moves past the page even when
        // filters removed rows, and the long cast keeps start plus count from overflowing int.
        // Example: start 100 with 50 scanned and a total of 180 gives next 150 and hasMore true;
        // with a total of 150, hasMore is false and nextStart is null.
        var next = (long)start + entries.Length;
        return new
        {
            total = page.TotalRecordCount,
            scanned = entries.Length,
            returned = rows.Length,
            hasMore = next < page.TotalRecordCount,
            nextStart = next < page.TotalRecordCount ? (int?)next : null,
            note = "Filter (minSeverity/query) wirken auf die gescannte Seite; nextStart folgen.",
            entries = rows
        };
    }

    private static int SeverityRank(string? severity)
    {
        // Maps level names to ordered ranks ignoring case, so "Warn" and "warning" both give 2.
        // Null, empty and unrecognised names rank 0, like debug, so an entry with an unrecognised
        // level is dropped by any minimum above debug.
        return (severity ?? string.Empty).ToLowerInvariant() switch
        {
            "debug" => 0,
            "info" => 1,
            "warn" or "warning" => 2,
            "error" => 3,
            "fatal" => 4,
            _ => 0
        };
    }

    /// <summary>
    /// Used by Redact in array order: the first pattern keeps the key name and its separator, the
    /// second keeps the authorization prefix, the third keeps the word bearer, and the fourth masks
    /// user and password in a URL authority.
    /// </summary>
    private static readonly Regex[] Secrets =
    {
        new(@"(?i)(api_?key|x-emby-token|x-mediabrowser-token|x-api-key|access_?token|token|password|passwd|pw|secret)(\s*[=:]\s*|""\s*:\s*"")[^\s&""',;}]+"),
        new(@"(?i)(authorization\s*[=:]\s*)(bearer|basic|mediabrowser|emby)?\s*[^\r\n]+"),
        new(@"(?i)(bearer\s+)[A-Za-z0-9._~+/=-]+"),
        new(@"(?i)(://)[^/\s:@]+:[^/\s@]+@")
    };

    /// <summary>
    /// Redigiert Tokens, API-Schlüssel, Passwörter, Authorization-Werte und URL-Zugangsdaten.
    /// </summary>
    public static string Redact(string text)
    {
        // Null and empty input come back unchanged.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Each pass works on the output of the previous one. Example: "password=abc&x=1" becomes
        // "password=***&x=1", because the matched value stops at the ampersand.
        text = Secrets[0].Replace(text, m => m.Groups[1].Value + m.Groups[2].Value + "***");
        // Everything after an authorization key up to the end of the line is replaced, including a
        // scheme word, so "Authorization: Bearer abc" becomes "Authorization: ***".
        text = Secrets[1].Replace(text, m => m.Groups[1].Value + "***");
        // Catches bearer tokens that appear without an authorization key, keeping the word bearer
        // and masking the token characters after it.
        text = Secrets[2].Replace(text, m => m.Groups[1].Value + "***");
        text = Secrets[3].Replace(text, "://***@");
        return text;
    }

    private string LogDirectory()
    {
        // Missing server configuration or paths raise an operation error instead of yielding an
        // empty file list.
        return s.ServerConfig?.ApplicationPaths?.LogDirectoryPath ?? throw new ToolOperationException("Log-Verzeichnis nicht verfügbar.");
    }

    private FileInfo[] LogFiles()
    {
        // A configured but absent directory yields an empty list, which ServerLog reports as no
        // file with empty entries.
        var dir = new DirectoryInfo(LogDirectory());
        if (!dir.Exists)
        {
            return [];
        }

        // Only .txt and .log files are kept, newest first by last write time and capped at 30;
        // ServerLog opens no file outside this list.
        return dir.GetFiles().Where(f => f.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
                                         f.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.LastWriteTimeUtc).Take(30).ToArray();
    }

    /// <summary>
    /// Liest den Serverlog begrenzt, multiline-sicher und bereits redigiert. Standard ist die aktuelle
    /// embyserver*-Datei; alle Logdateien stehen gelistet bereit.
    /// </summary>
    public object ServerLog(ToolArgs a)
    {
        var files = LogFiles();
        var requested = a.Text("file");
        FileInfo? file;
        if (requested != null)
        {
            // The requested name must equal a listed name exactly and case-sensitively, so any
            // path or name not in the list is rejected as unknown rather than opened.
            file = files.FirstOrDefault(f => f.Name == requested) ??
                   throw new ToolInputException("Unbekannte Logdatei; Namen aus 'files' verwenden.");
        }
        else
        {
            // Without a request, the newest file whose name starts with embyserver is chosen,
            // falling back to the newest listed file of any name.
            file = files.FirstOrDefault(f => f.Name.StartsWith("embyserver", StringComparison.OrdinalIgnoreCase)) ??
                   files.FirstOrDefault();
        }

        // The file list goes into every response, the no-file case included, so callers learn the
        // valid values for the file parameter.
        var overview = files.Select(f => new { name = f.Name, size = f.Length, modifiedUtc = f.LastWriteTimeUtc }).ToArray();
        if (file == null)
        {
            return new { file = (string?)null, files = overview, entries = Array.Empty<object>() };
        }

        var lines = a.Int("lines", 100);
        var minRank = SeverityRank(a.Text("level"));
        var query = a.Text("query");
        // Only the last 4 MiB are read; truncated tells whether older content was skipped and is
        // reported as olderContentNotScanned.
        var tail = ReadTail(file.FullName, 4 * 1024 * 1024, out var truncated);
        // Level and query filters run on whole entries, so a query hit in a continuation line such
        // as a stack frame keeps the entire entry.
        var entries = ParseLog(tail)
            .Where(e => SeverityRank(e.level) >= minRank)
            .Where(e => query == null || e.text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            .ToList();
        var window = entries.Skip(Math.Max(0, entries.Count - lines))
            .Select(e => new { level = e.level, text = Redact(Truncate(e.text, 4000)) }).ToArray();
        return new
        {
            file = file.Name,
            fileSize = file.Length,
            scannedBytesFromEnd = Math.Min(file.Length, 4 * 1024 * 1024),
            olderContentNotScanned = truncated,
            matchedInScan = entries.Count,
            returned = window.Length,
            redaction = "Tokens, API-Keys, Passwörter und URL-Zugangsdaten werden ersetzt.",
            files = overview,
            entries = window
        };
    }

    private static string ReadTail(string path, long maxBytes, out bool truncated)
    {
        // Sharing ReadWrite and Delete lets the log be read while the server still writes to it or
        // rotates it.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        truncated = stream.Length > maxBytes;
        if (truncated)
        {
            // Seeking back maxBytes from the end places the read at the tail, which can fall
            // inside a line or a multi-byte character.
            stream.Seek(-maxBytes, SeekOrigin.End);
        }

        // The reader honours a byte order mark and otherwise decodes as UTF-8.
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        var text = reader.ReadToEnd();
        if (truncated)
        {
            var firstBreak = text.IndexOf('\n'); // angeschnittene erste Zeile verwerfen
            // When the tail holds no newline at all, the whole text belongs to one cut line, so
            // nothing is returned.
            text = firstBreak >= 0 ? text[(firstBreak + 1)..] : string.Empty;
        }

        return text;
    }

    /// <summary>Log-Einträge beginnen mit Zeitstempel; Folgezeilen gehören zum vorherigen Eintrag.</summary>
    private static readonly Regex LogStart = new(@"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(?:[.,]\d+)?\s+(\w+)\s",
        RegexOptions.CultureInvariant);

    public static List<(string level, string text)> ParseLog(string text)
    {
        // Each entry pairs the level word captured after the timestamp with the text of its first
        // line plus its continuation lines joined by newlines.
        var result = new List<(string level, string text)>();
        StringBuilder? current = null;
        string? currentLevel = null;
        var continuation = 0;
        foreach (var raw in text.Split('\n'))
        {
            // Splitting on '\n' and trimming '\r' handles both Unix and Windows line endings.
            var line = raw.TrimEnd('\r');
            // Lines before the first timestamped line have no entry to join and are dropped, as
            // are empty continuation lines.
            var match = LogStart.Match(line);
            // A timestamped line closes the previous entry and starts a new one whose level is the
            // word right after the timestamp.
            if (match.Success)
            {
                if (current != null)
                {
                    result.Add((currentLevel!, current.ToString()));
                }

                current = new StringBuilder(line);
                currentLevel = match.Groups[1].Value;
                continuation = 0;
            }
            else if (current != null && line.Length > 0)
            {
                // The counter rises for every further non-empty line, so at most 40 continuation
                // lines are appended and the rest are dropped until the next timestamp resets it.
                if (continuation++ < 40) // Stacktraces begrenzen
                {
                    current.Append('\n').Append(line);
                }
            }
        }

        // The last entry has no following timestamp to close it, so it is added after the loop.
        if (current != null)
        {
            result.Add((currentLevel!, current.ToString()));
        }

        return result;
    }

    /// <summary>Installierte Plugins; Updateprüfung erfolgt nur ausdrücklich begrenzt (checkUpdates).</summary>
    public object Plugins(ToolArgs a)
    {
        // A missing host yields an empty plugin list, and only the assembly file name, not its
        // directory, is returned.
        var installed = (s.Host?.Plugins ?? [])
            .Select(p => new { id = p.Id.ToString(), name = p.Name, version = p.Version?.ToString(),
                file = Path.GetFileName(p.AssemblyFilePath) })
            .OrderBy(p => p.name).ToArray();
        object? updates = null;
        string updateStatus = "not_checked";
        // The update check calls the installation service only when checkUpdates is true;
        // otherwise updateStatus stays not_checked and updates stays null.
        if (a.Bool("checkUpdates"))
        {
            if (s.Installation == null || s.Host?.ApplicationVersion == null)
            {
                updateStatus = "unavailable";
            }
            else
            {
                try
                {
                    // The check is bounded to 30 seconds and waited on synchronously; cancellation
                    // surfaces as OperationCanceledException and maps to timeout, while any other
                    // error maps to failed, so the installed list is still returned.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    var available = s.Installation.GetAvailablePluginUpdates(s.Host.ApplicationVersion, cts.Token)
                        .GetAwaiter().GetResult();
                    updates = (available ?? []).Select(u => new
                    {
                        name = u.name,
                        guid = u.guid,
                        version = u.versionStr,
                        classification = u.classification.ToString(),
                        timestamp = u.timestamp,
                        infoUrl = u.infoUrl
                    }).ToArray();
                    updateStatus = "checked";
                }
                catch (OperationCanceledException)
                {
                    updateStatus = "timeout";
                }
                catch (Exception)
                {
                    updateStatus = "failed";
                }
            }
        }

        // Null when the installation service is absent; an installation without package info shows
        // null fields.
        var inProgress = s.Installation?.CurrentInstallations?.Select(x => new
        {
            name = x.Item1?.Name,
            version = x.Item1?.Version,
            progress = x.Item1?.PercentComplete
        }).ToArray();
        return new
        {
            serverVersion = s.Host?.ApplicationVersion?.ToString(),
            serverUpdateAvailable = s.Host?.HasUpdateAvailable,
            availableServerVersion = s.Host?.AvailableVersion?.ToString(),
            pendingRestart = s.Host?.HasPendingRestart,
            plugins = installed,
            updateStatus,
            updates,
            currentInstallations = inProgress,
            emcpySelfUpdate = SelfUpdateInfo(),
            note = "Nur lesend. Plugin-Updates installiert die Aufgabe für Plugin-Updates (standardmäßig gesperrt)."
        };
    }

    private object SelfUpdateInfo()
    {
        var cfg = s.Configuration();
        // Without a state directory no status is read and lastCheck is null.
        var status = s.StateDirectory == null ? null : SelfUpdater.ReadStatus(s.StateDirectory);
        // Only whether an update token is set is reported, never its value.
        return new
        {
            enabled = cfg.EnableAutoUpdate,
            autoInstall = cfg.AutoInstallUpdates,
            tokenConfigured = !string.IsNullOrWhiteSpace(cfg.UpdateToken),
            taskKey = UpdateTask.TaskKey,
            lastCheck = status == null ? null : new
            {
                checkedAt = status.CheckedAt,
                state = status.State,
                message = status.Message,
                runningVersion = status.RunningVersion,
                availableVersion = status.AvailableVersion,
                installedVersion = status.InstalledVersion,
                backupFile = status.BackupFile,
                notes = status.Notes
            }
        };
    }

    /// <summary>Geräteliste paginiert (optional nur aktive im Zeitraum).</summary>
    public object Devices(ToolArgs a)
    {
        if (s.Devices == null)
        {
            throw new ToolOperationException("Geräteverwaltung nicht verfügbar.");
        }

        var start = a.Int("start");
        var limit = a.Int("limit", 50);
        // Paging is done by the server; the activity filter below applies only to the fetched
        // page, as in Activity.
        var result = s.Devices.GetDevices(new DeviceQuery { StartIndex = start, Limit = limit }, CancellationToken.None);
        var items = result.Items ?? [];
        // activeWithinDays counts days back from now in UTC; with 7, only devices whose last
        // activity falls within the last seven days are kept, and when it is absent no filter
        // applies.
        DateTimeOffset? activeSince = a.Has("activeWithinDays") ? DateTimeOffset.UtcNow.AddDays(-a.Int("activeWithinDays", 30)) : null;
        var rows = items.Where(d => !activeSince.HasValue || d.DateLastActivity >= activeSince)
            .Select(d => new
            {
                id = d.InternalId.ToString(),
                name = d.Name,
                app = d.AppName,
                appVersion = d.AppVersion,
                lastUser = d.LastUserName,
                lastUserId = d.LastUserId,
                lastActivity = d.DateLastActivity,
                ipAddress = d.IpAddress?.ToString()
            })
            .ToArray();
        // Same paging rule as in Activity: next counts scanned devices, so devices removed by the
        // filter still advance nextStart.
        var next = (long)start + items.Length;
        return new
        {
            total = result.TotalRecordCount,
            scanned = items.Length,
            returned = rows.Length,
            hasMore = next < result.TotalRecordCount,
            nextStart = next < result.TotalRecordCount ? (int?)next : null,
            devices = rows
        };
    }

    /// <summary>Libraries, Server- und Temp-/Transcoding-Pfade mit Speicherannahmen.</summary>
    public object Storage(ToolArgs a)
    {
        // Each entry pairs a role label with a path; the same path may be added under several
        // labels and is merged further down.
        var paths = new List<(string label, string path)>();
        var server = s.ServerConfig?.ApplicationPaths;
        if (server != null)
        {
            paths.Add(("data", server.DataPath));
            paths.Add(("cache", server.CachePath));
            paths.Add(("logs", server.LogDirectoryPath));
            paths.Add(("temp", server.TempDirectory));
            paths.Add(("plugins", server.PluginsPath));
        }

        try
        {
            // A missing transcoding path or a section of another type adds nothing here.
            var encoding = s.ServerConfig?.GetConfiguration("encoding") as MediaBrowser.Model.Configuration.EncodingOptions;
            if (encoding != null && !string.IsNullOrWhiteSpace(encoding.TranscodingTempPath))
            {
                paths.Add(("transcoding", encoding.TranscodingTempPath));
            }
        }
        catch
        {
            // Optionaler Konfigurationsbereich.
        }

        try
        {
            var live = s.ServerConfig?.GetConfiguration("livetv") as MediaBrowser.Model.LiveTv.LiveTvOptions;
            if (live != null)
            {
                // All three recording paths are added even when blank; blank ones are filtered out
                // further down.
                paths.Add(("recordings", live.RecordingPath));
                paths.Add(("movieRecordings", live.MovieRecordingPath));
                paths.Add(("seriesRecordings", live.SeriesRecordingPath));
            }
        }
        catch
        {
            // Optionaler Konfigurationsbereich.
        }

        // Every location of every library folder is added with the folder name in its label, so a
        // folder with two locations gives two rows unless the paths coincide with others.
        foreach (var folder in s.Library?.GetVirtualFolders() ?? [])
        {
            foreach (var location in folder.Locations ?? [])
            {
                paths.Add(("library:" + folder.Name, location));
            }
        }

        var sizes = a.Bool("includeDirectorySizes");
        // Blank paths are dropped, and entries with the identical path string are grouped so each
        // directory appears once with all its distinct roles; differing spellings of one directory
        // stay separate rows.
        var rows = paths.Where(x => !string.IsNullOrWhiteSpace(x.path))
            .GroupBy(x => x.path)
            .Select(object (g) =>
            {
                var path = g.Key;
                var labels = g.Select(x => x.label).Distinct().ToArray();
                if (!Directory.Exists(path))
                {
                    return new { roles = labels, path, status = "missing_or_not_accessible" };
                }

                try
                {
                    // DriveInfo describes the volume holding the path, so total and free space are
                    // volume figures, and several rows can show the same numbers.
                    var drive = new DriveInfo(path);
                    object? size = null;
                    if (sizes)
                    {
                        // Reine Bibliothekspfade werden nie rekursiv gezählt.
                        if (labels.Any(r => !r.StartsWith("library:")))
                        {
                            // A path shared by a library and a server role is still counted, since
                            // one non-library role is enough.
                            size = DirectorySize(path);
                        }
                    }

                    // percentFree example: a total of 1000 with 250 free gives 25.0; a zero total
                    // gives null instead of dividing by zero.
                    return new
                    {
                        roles = labels,
                        path,
                        status = "ok",
                        totalBytes = drive.TotalSize,
                        freeBytes = drive.AvailableFreeSpace,
                        percentFree = drive.TotalSize > 0 ? (double?)Math.Round(100.0 * drive.AvailableFreeSpace / drive.TotalSize, 1) : null,
                        directorySize = size
                    };
                }
                catch (Exception)
                {
                    // Errors from DriveInfo or from reading its figures turn the row into
                    // not_measurable without any sizes.
                    return new { roles = labels, path, status = "not_measurable" };
                }
            })
            .ToArray();
        return new
        {
            note = "Werte pro Pfad; mehrere Pfade können auf demselben Dateisystem liegen. Bibliotheksgrößen werden nie rekursiv gezählt.",
            locations = rows
        };
    }

    private static object DirectorySize(string path)
    {
        // Returns bytes, file count and a complete flag; the walk stops early after 200000 files
        // or 10 seconds and reports the partial total with complete false.
        long total = 0;
        var files = 0;
        var sw = Stopwatch.StartNew();
        var complete = true;
        try
        {
            // Inaccessible entries are skipped without error and reparse points are not followed,
            // so links cannot pull other trees or loops into the count.
            foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions
                     {
                         RecurseSubdirectories = true,
                         IgnoreInaccessible = true,
                         AttributesToSkip = FileAttributes.ReparsePoint
                     }))
            {
                total += file.Length;
                // The counter is incremented before the check, so the walk stops at exactly 200000
                // counted files; the time limit is checked only between files.
                if (++files >= 200000 || sw.ElapsedMilliseconds > 10000)
                {
                    complete = false;
                    break;
                }
            }
        }
        catch
        {
            // An enumeration error keeps the total gathered so far and marks it incomplete.
            complete = false;
        }

        return new { bytes = total, files, complete };
    }

    private static string Truncate(string? text, int max)
    {
        // Longer text is cut to max characters plus an ellipsis, so the result is one character
        // longer than max; null comes back as null. Example: max 1000 on 1500 characters returns
        // 1001 characters.
        return text != null && text.Length > max ? text[..max] + "…" : text!;
    }
}
