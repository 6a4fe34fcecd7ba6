/*
 * Checks a JSON release feed for a newer plugin build, then downloads, verifies and writes it over
 * the plugin's assembly file for the next server start. Run serializes checks through a static
 * lock, delegates to RunCore, and turns each outcome, exceptions included, into an UpdateStatus
 * that it saves to update-status.json and logs. RunCore follows a fixed order: configuration
 * checks, a shortcut for an already installed build, feed validation, version and server checks,
 * then DLL download, hash and identity checks, backup, replacement and restart notification.
 * Failures are raised as UpdateException, whose State becomes the saved status.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using eMCPy.Mcp;

namespace eMCPy.Update;

/// <summary>latest.json im privaten Gitea-Repo.</summary>
public sealed class UpdateFeed
{
    /// <summary>
    /// All fields are optional when parsing; RunCore rejects a feed without a parsable version or a
    /// 64-character hex sha256, and needs url only when it installs.
    /// </summary>
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("minServerVersion")] public string? MinServerVersion { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
}

/// <summary>Persistenter Status unter &lt;StateDirectory&gt;/update-status.json.</summary>
public sealed class UpdateStatus
{
    public DateTimeOffset CheckedAt { get; set; }
    /// <summary>
    /// Holds one of the state strings produced by RunCore and Run, such as up_to_date,
    /// update_available or installed_restart_pending; UpdateTask compares these strings to detect
    /// failures.
    /// </summary>
    public string State { get; set; } = "idle";
    public string Message { get; set; } = "";
    public string? RunningVersion { get; set; }
    public string? AvailableVersion { get; set; }
    public string? InstalledVersion { get; set; }
    public string? Sha256 { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Only the backup's file name, not its full path.
    /// </summary>
    public string? BackupFile { get; set; }
}

/// <summary>Update-Client für eMCPy (Gitea + optionales privates Token).</summary>
public sealed class SelfUpdater
{
    public const string StatusFileName = "update-status.json";
    /// <summary>
    /// The feed is capped at 64 KiB (65536 bytes) and the DLL at 20 MiB (20971520 bytes); Download
    /// applies each limit to the declared length and to the streamed body.
    /// </summary>
    private const long MaxFeedBytes = 64 * 1024;
    private const long MaxDllBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Static, so checks from any SelfUpdater instance run one at a time and never write the
    /// status, download or backup files together.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// When null, CreateClient builds its own handler that does not follow redirects.
    /// </summary>
    private readonly HttpMessageHandler? handler;
    private readonly Func<PluginConfiguration> config;
    private readonly string assemblyPath;
    private readonly string stateDirectory;
    private readonly Version running;
    /// <summary>
    /// Emby server version; null skips the minimum-server-version check.
    /// </summary>
    private readonly Version? server;
    private readonly Action? notifyRestart;
    private readonly Action<string> log;

    public SelfUpdater(HttpMessageHandler? handler, Func<PluginConfiguration> config, string assemblyPath,
                       Version running, Version? server, string stateDirectory,
                       Action? notifyRestart, Action<string>? log = null)
    {
        this.handler = handler;
        this.config = config;
        this.assemblyPath = assemblyPath;
        this.running = running;
        this.server = server;
        this.stateDirectory = stateDirectory;
        this.notifyRestart = notifyRestart;
        // A no-op logger replaces a missing one, so log calls need no null check.
        this.log = log ?? (_ => { });
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON, so callers treat a
    /// damaged status like no status.
    /// </summary>
    public static UpdateStatus? ReadStatus(string stateDirectory)
    {
        try
        {
            string file = Path.Combine(stateDirectory, StatusFileName);
            return File.Exists(file) ? JsonSerializer.Deserialize<UpdateStatus>(File.ReadAllText(file)) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Exceptions from RunCore are mapped to a status here, so the caller receives a saved, logged
    /// status instead of an exception.
    /// </summary>
    public UpdateStatus Run(CancellationToken ct)
    {
        lock (Gate)
        {
            UpdateStatus status;
            try
            {
                status = RunCore(ct);
            }
            catch (OperationCanceledException)
            {
                // Also reached when the 60-second HttpClient timeout fires, because that surfaces
                // as a cancellation exception.
                status = Status("error", "Zeitüberschreitung oder abgebrochen.");
            }
            catch (UpdateException e)
            {
                status = Status(e.State, e.Message);
            }
            catch (Exception e)
            {
                // Unexpected errors record only the exception type name, not its message.
                status = Status("error", "Update fehlgeschlagen: " + e.GetType().Name);
            }

            Save(status);
            log($"[eMCPy] Update-Prüfung: {status.State} – {status.Message}");
            return status;
        }
    }

    private UpdateStatus RunCore(CancellationToken ct)
    {
        var cfg = config();
        if (!cfg.EnableAutoUpdate)
            return Status("disabled", "Update-Prüfung ist deaktiviert.");

        if (string.IsNullOrWhiteSpace(cfg.UpdateFeedUrl))
            return Status("not_configured", "Keine Update-URL konfiguriert.");

        // An invalid URL throws UpdateException with not_configured, which Run saves as the
        // status.
        Uri feedUri = ValidateFeedUrl(cfg.UpdateFeedUrl.Trim());
        var before = ReadStatus(stateDirectory);

        // Skips the network when the last run already installed a newer build that is still on
        // disk but not yet loaded. For example, running 1.2.0 with 1.3.0 recorded and the file
        // reporting 1.3.0 repeats installed_restart_pending; after the restart the running version
        // is 1.3.0, so a normal check runs.
        if (before?.State == "installed_restart_pending"
            && Version.TryParse(before.InstalledVersion, out var installed)
            && installed > running && OnDiskVersion() == Normalize(installed))
        {
            return Status("installed_restart_pending",
                $"Version {before.InstalledVersion} ist installiert; Emby-Neustart erforderlich.",
                before.InstalledVersion, before.InstalledVersion);
        }

        // One client, and so the same token, serves both the feed and the DLL download.
        using var client = CreateClient(cfg.UpdateToken);
        byte[] feedBytes = Download(client, feedUri, MaxFeedBytes, ct);
        UpdateFeed? feed;
        try { feed = JsonSerializer.Deserialize<UpdateFeed>(feedBytes); }
        catch (JsonException) { throw new UpdateException("invalid_feed", "latest.json ist kein gültiges JSON."); }

        if (feed is null || !Version.TryParse(feed.Version, out var latest))
            throw new UpdateException("invalid_feed", "latest.json ohne gültige Version.");

        // Lower-cased so it matches the lower-case hex computed after download; 64 hex characters
        // is the length of a SHA-256 digest.
        string expectedHash = (feed.Sha256 ?? "").Trim().ToLowerInvariant();
        if (expectedHash.Length != 64 || !expectedHash.All(Uri.IsHexDigit))
            throw new UpdateException("invalid_feed", "latest.json ohne gültigen SHA256-Wert.");

        if (Normalize(latest) <= Normalize(running))
            return Status("up_to_date", $"Aktuell ({running.ToString(3)}).", feed.Version, notes: feed.Notes);

        // Enforced only when a minimum is given, it parses, and the server version is known;
        // otherwise the check passes.
        if (!string.IsNullOrWhiteSpace(feed.MinServerVersion)
            && Version.TryParse(feed.MinServerVersion, out var min)
            && server is not null && server < min)
        {
            return Status("server_too_old",
                $"Version {feed.Version} benötigt Emby {feed.MinServerVersion}.",
                feed.Version, notes: feed.Notes);
        }

        // With automatic install off, the run ends after reporting version and hash, and nothing
        // is downloaded.
        if (!cfg.AutoInstallUpdates)
            return Status("update_available",
                $"Version {feed.Version} verfügbar; automatische Installation ist aus.",
                feed.Version, sha: expectedHash, notes: feed.Notes);

        if (string.IsNullOrWhiteSpace(feed.Url))
            throw new UpdateException("invalid_feed", "latest.json ohne url.");

        // A relative url such as a bare file name resolves against the feed's location. An
        // absolute one must match the feed's scheme, host and port, so the same host on another
        // port is rejected.
        var dllUri = new Uri(feedUri, feed.Url);
        if (dllUri.Scheme != feedUri.Scheme
            || !string.Equals(dllUri.Host, feedUri.Host, StringComparison.OrdinalIgnoreCase)
            || dllUri.Port != feedUri.Port)
        {
            throw new UpdateException("invalid_feed", "DLL muss vom selben Host wie latest.json kommen.");
        }

        byte[] dllBytes = Download(client, dllUri, MaxDllBytes, ct);
        // The hash is checked before anything is written, so a mismatching download never reaches
        // the disk.
        string actualHash = Convert.ToHexString(SHA256.HashData(dllBytes)).ToLowerInvariant();
        if (actualHash != expectedHash)
            throw new UpdateException("checksum_mismatch", "SHA256 der heruntergeladenen DLL passt nicht zu latest.json.");

        string dir = Path.GetDirectoryName(assemblyPath) ?? throw new UpdateException("error", "Plugin-Pfad unbekannt.");
        // Written next to the plugin as its file name plus .download, so the final File.Move stays
        // within one directory.
        string pending = Path.Combine(dir, Path.GetFileName(assemblyPath) + ".download");
        File.WriteAllBytes(pending, dllBytes);
        try
        {
            AssemblyName candidate;
            // Reads the assembly identity from the file without loading it into the server; a file
            // that is not a .NET assembly becomes invalid_assembly.
            try { candidate = AssemblyName.GetAssemblyName(pending); }
            catch (BadImageFormatException) { throw new UpdateException("invalid_assembly", "Download ist keine .NET-Assembly."); }

            // Rejects a valid DLL that has another assembly name, or whose normalized version
            // differs from the feed's.
            if (!string.Equals(candidate.Name, "eMCPy", StringComparison.Ordinal)
                || candidate.Version is null
                || Normalize(candidate.Version) != Normalize(latest))
            {
                throw new UpdateException("invalid_assembly",
                    $"Assembly passt nicht (Name/Version {candidate.Name} {candidate.Version}).");
            }

            string backupDir = Path.Combine(stateDirectory, "backup");
            Directory.CreateDirectory(backupDir);
            // The backup name carries the running version in three parts, e.g. eMCPy-1.2.0.dll; a
            // second install from the same version overwrites it.
            string backupFile = Path.Combine(backupDir, $"eMCPy-{running.ToString(3)}.dll");
            if (File.Exists(assemblyPath))
                File.Copy(assemblyPath, backupFile, overwrite: true);

            // Keeps the three backups with the newest write times and deletes the rest.
            var old = new DirectoryInfo(backupDir).GetFiles("eMCPy-*.dll")
                .OrderByDescending(f => f.LastWriteTimeUtc).Skip(3);
            foreach (FileInfo f in old) f.Delete();

            // Replaces the plugin file on disk; the loaded assembly keeps running until Emby
            // restarts, which notifyRestart signals.
            File.Move(pending, assemblyPath, overwrite: true);
            notifyRestart?.Invoke();

            return Status("installed_restart_pending",
                $"Version {feed.Version} installiert; Emby-Neustart erforderlich.",
                feed.Version, feed.Version, sha: expectedHash, notes: feed.Notes, backup: Path.GetFileName(backupFile));
        }
        finally
        {
            // Removes the download after any failure between writing and moving; after a
            // successful move the file is already gone.
            if (File.Exists(pending)) File.Delete(pending);
        }
    }

    /// <summary>
    /// Returns null when the file cannot be read, which makes the pending-restart shortcut fail so
    /// a normal check runs.
    /// </summary>
    private Version? OnDiskVersion()
    {
        try { var v = AssemblyName.GetAssemblyName(assemblyPath).Version; return v is null ? null : Normalize(v); }
        catch { return null; }
    }

    /// <summary>
    /// Missing minor or build parts are -1 in Version, so they become 0, and revision is dropped:
    /// 1.4 becomes 1.4.0, and so does 1.4.0.9.
    /// </summary>
    private static Version Normalize(Version v)
        => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// <summary>
    /// Rejects relative URLs and embedded credentials, and accepts any HTTPS URL. HTTP passes only
    /// for a literal IP that OriginPolicy.IsPrivateOrLoopback accepts, so a host name over HTTP
    /// fails even on a LAN. Brackets are trimmed so IPv6 literals parse.
    /// </summary>
    public static Uri ValidateFeedUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new UpdateException("not_configured", "Update-URL ist ungültig.");

        if (!string.IsNullOrEmpty(uri.UserInfo))
            throw new UpdateException("not_configured", "Update-URL darf keine Zugangsdaten enthalten; Token-Feld verwenden.");

        if (uri.Scheme == Uri.UriSchemeHttps)
            return uri;

        if (uri.Scheme == Uri.UriSchemeHttp
            && System.Net.IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip)
            && OriginPolicy.IsPrivateOrLoopback(ip))
        {
            return uri;
        }

        throw new UpdateException("not_configured",
            "Update-URL muss HTTPS sein (HTTP nur zu privater LAN-IP).");
    }

    private HttpClient CreateClient(string? token)
    {
        // The own handler's redirect setting lets a 3xx reach Download, which rejects it. An
        // injected handler is not disposed with the client because its caller owns it.
        HttpClient c = handler is null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }, disposeHandler: true)
            : new HttpClient(handler, disposeHandler: false);
        c.Timeout = TimeSpan.FromSeconds(60);
        c.DefaultRequestHeaders.UserAgent.ParseAdd("eMCPy/" + running.ToString(3));
        if (!string.IsNullOrWhiteSpace(token))
            c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", token.Trim());
        return c;
    }

    private static byte[] Download(HttpClient client, Uri uri, long maxBytes, CancellationToken ct)
    {
        // Returning after the headers lets the size checks stop before the body is read; the async
        // call is blocked on because Run is synchronous.
        using var response = client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).GetAwaiter().GetResult();
        int code = (int)response.StatusCode;
        // Reported as auth_required_or_not_found, apart from other failures, so the status points
        // at the token or the file path.
        if (code is 401 or 403 or 404)
        {
            throw new UpdateException("auth_required_or_not_found",
                $"HTTP {code} von {uri.Host}: Gitea-Token fehlt/ungültig oder Datei nicht vorhanden.");
        }
        if (code is >= 300 and < 400)
            throw new UpdateException("error", $"Weiterleitung wird nicht verfolgt (HTTP {code}).");
        if (!response.IsSuccessStatusCode)
            throw new UpdateException("error", $"HTTP {code} von {uri.Host}.");

        // Rejects early when the server declares a size; without Content-Length this is skipped
        // and the loop below applies.
        if (response.Content.Headers.ContentLength > maxBytes)
            throw new UpdateException("error", "Datei zu groß.");

        using Stream stream = response.Content.ReadAsStreamAsync(ct).GetAwaiter().GetResult();
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = stream.ReadAsync(buffer, 0, buffer.Length, ct).GetAwaiter().GetResult()) > 0)
        {
            ms.Write(buffer, 0, read);
            // Checked during reading, so a body with a missing or wrong length header still stops
            // just past the limit instead of growing without bound.
            if (ms.Length > maxBytes)
                throw new UpdateException("error", "Datei zu groß.");
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Stamps every status with the current UTC time and the running version; parameters not passed
    /// stay null.
    /// </summary>
    private UpdateStatus Status(string state, string message, string? available = null,
                                 string? installed = null, string? sha = null,
                                 string? notes = null, string? backup = null)
        => new()
        {
            CheckedAt = DateTimeOffset.UtcNow,
            State = state,
            Message = message,
            RunningVersion = running.ToString(3),
            AvailableVersion = available,
            InstalledVersion = installed,
            Sha256 = sha,
            Notes = notes,
            BackupFile = backup,
        };

    private void Save(UpdateStatus status)
    {
        try
        {
            Directory.CreateDirectory(stateDirectory);
            string file = Path.Combine(stateDirectory, StatusFileName);
            // Writes to a temporary file and moves it over the old one, so ReadStatus sees either
            // the previous or the new complete file. Any failure is ignored, and the status is
            // then only returned and logged.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(status));
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Carries the status string that Run stores together with the message.
    /// </summary>
    private sealed class UpdateException : Exception
    {
        public string State { get; }
        public UpdateException(string state, string message) : base(message) => State = state;
    }
}
