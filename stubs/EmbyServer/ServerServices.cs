// Stand-in for Emby's server services (application host, paths and configuration, sessions,
// scheduled tasks, activity log, devices, plug-in catalogue, Live TV, logging, serializers).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Serialization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Updates;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Devices;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Devices;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Session;
using MediaBrowser.Model.Tasks;
using MediaBrowser.Model.Updates;

namespace EmbyServer;

public sealed class ApplicationPaths(string root) : IApplicationPaths
{
    public string DataPath { get; } = Path.Combine(root, "data");
    public string CachePath { get; } = Path.Combine(root, "cache");
    public string LogDirectoryPath { get; } = Path.Combine(root, "logs");
    public string TempDirectory { get; } = Path.Combine(root, "temp");
    public string PluginsPath { get; } = Path.Combine(root, "plugins");
}

public sealed class ServerConfigurationManager(ApplicationPaths paths, LiveTvOptions liveTv) : IServerConfigurationManager
{
    public IApplicationPaths ApplicationPaths => paths;

    /// <summary>
    /// Only the "encoding" and "livetv" sections exist in this stub, and any other key throws
    /// ArgumentException; Emby's configuration manager serves further named sections, such as
    /// network settings.
    /// </summary>
    public object GetConfiguration(string key) => key switch
    {
        "encoding" => new EncodingOptions { TranscodingTempPath = Path.Combine(paths.CachePath, "transcoding-temp") },
        "livetv" => liveTv,
        _ => throw new ArgumentException("Unbekannter Konfigurationsbereich: " + key)
    };
}

public sealed class ApplicationHost(Version version, Version? available, int httpPort) : IServerApplicationHost
{
    private readonly Dictionary<Type, object> services = new();
    public Version ApplicationVersion => version;
    public int HttpPort => httpPort;
    public bool IsStartupComplete { get; set; }
    public bool HasPendingRestart { get; private set; }
    public bool HasUpdateAvailable => available is not null && available > version;
    public Version? AvailableVersion => available;
    public IPlugin[] Plugins { get; set; } = [];
    public string GetLocalApiUrl() => $"http://localhost:{httpPort}";
    public void NotifyPendingRestart() => HasPendingRestart = true;
    public void Register<T>(T service) where T : class => services[typeof(T)] = service;
    public T? TryResolve<T>() where T : class => services.GetValueOrDefault(typeof(T)) as T;
}

/// <summary>An installed plug-in from the seed, other than the hosted one.</summary>
public sealed class SeedPluginInfo(SeedPlugin p, string pluginsPath) : IPlugin
{
    public Guid Id => p.Id;
    public string Name => p.Name;
    public Version Version => Version.Parse(p.Version);
    public string AssemblyFilePath => Path.Combine(pluginsPath, p.Name + ".dll");
}

public sealed class SessionManager(List<SessionInfo> sessions) : ISessionManager
{
    public IEnumerable<SessionInfo> Sessions { get { lock (sessions) return sessions.ToArray(); } }

    /// <summary>
    /// Emby forwards a play-state command to the client of the session. This stub instead changes
    /// the stored play state itself. It ignores the controlling session id and the token, and
    /// commands other than pause, unpause, play-pause and stop have no effect.
    /// </summary>
    public Task SendPlaystateCommand(string? controllingSessionId, string sessionId, PlaystateRequest command, CancellationToken cancellationToken)
    {
        lock (sessions)
        {
            var session = sessions.FirstOrDefault(s => s.Id == sessionId) ?? throw new ArgumentException("Sitzung nicht gefunden: " + sessionId);
            session.PlayState ??= new PlayerStateInfo();
            switch (command.Command)
            {
                case PlaystateCommand.Pause: session.PlayState.IsPaused = true; break;
                case PlaystateCommand.Unpause: session.PlayState.IsPaused = false; break;
                case PlaystateCommand.PlayPause: session.PlayState.IsPaused = !session.PlayState.IsPaused; break;
                case PlaystateCommand.Stop: session.NowPlayingItem = null; session.PlayState = new PlayerStateInfo(); break;
            }
        }
        return Task.CompletedTask;
    }
}

/// <summary>A server task from the seed: runs for its duration with progress, and fails when the seed says so.</summary>
public sealed class SeedScheduledTask(SeedTask t) : IScheduledTask
{
    public string Name => t.Name;
    public string Key => t.Key;
    public string Description => t.Description;
    public string Category => t.Category;

    public async Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
    {
        const int steps = 10;
        for (var i = 1; i <= steps; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(t.Seconds / steps), cancellationToken);
            progress.Report(100.0 * i / steps);
        }
        if (t.Fail is not null) throw new InvalidOperationException(t.Fail);
    }

    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers() => t.Triggers.Select(x => new TaskTriggerInfo { Type = x });
}

public sealed class TaskWorker(IScheduledTask task, ILogger logger) : IScheduledTaskWorker
{
    private CancellationTokenSource? cts;
    public IScheduledTask ScheduledTask => task;
    public string Id { get; } = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(task.GetType().FullName + task.Key))).ToLowerInvariant();
    public string Name => task.Name;
    public string Category => task.Category;
    public string Description => task.Description;
    public TaskState State { get; private set; }
    public double? CurrentProgress { get; private set; }
    public TaskTriggerInfo[] Triggers { get; } = task.GetDefaultTriggers().ToArray();
    public TaskResult? LastExecutionResult { get; private set; }
    public Task Completion { get; private set; } = Task.CompletedTask;

    /// <summary>Starts a run in the background unless one is under way.</summary>
    public void Start()
    {
        lock (this)
        {
            if (State != TaskState.Idle) return;
            State = TaskState.Running;
            CurrentProgress = 0;
            cts = new CancellationTokenSource();
            Completion = Task.Run(() => Run(cts.Token));
        }
    }

    private async Task Run(CancellationToken token)
    {
        var result = new TaskResult { StartTimeUtc = DateTimeOffset.UtcNow };
        logger.Info("Führe Aufgabe aus: {0}", Name);
        try
        {
            await task.Execute(token, new Progress<double>(p => { lock (this) if (State != TaskState.Idle) CurrentProgress = p; }));
            token.ThrowIfCancellationRequested();
            result.Status = TaskCompletionStatus.Completed;
        }
        catch (OperationCanceledException) { result.Status = TaskCompletionStatus.Cancelled; }
        catch (Exception ex)
        {
            result.Status = TaskCompletionStatus.Failed;
            result.ErrorMessage = ex.Message;
            logger.ErrorException("Aufgabe fehlgeschlagen: " + Name, ex);
        }
        result.EndTimeUtc = DateTimeOffset.UtcNow;
        lock (this)
        {
            LastExecutionResult = result;
            State = TaskState.Idle;
            CurrentProgress = null;
        }
        logger.Info("Aufgabe {0} beendet: {1}", Name, result.Status);
    }

    public void Cancel()
    {
        lock (this)
        {
            if (State != TaskState.Running) return;
            State = TaskState.Cancelling;
            cts!.Cancel();
        }
    }
}

public sealed class TaskManager : ITaskManager, IDisposable
{
    private readonly List<TaskWorker> workers = new();
    private readonly List<Timer> timers = new();
    private readonly ILogger logger;

    public TaskManager(ILogger logger) => this.logger = logger;

    public IScheduledTaskWorker[] ScheduledTasks { get { lock (workers) return workers.ToArray(); } }

    public void Add(IScheduledTask task) { lock (workers) workers.Add(new TaskWorker(task, logger)); }

    public TaskWorker Worker(string key) => workers.First(w => w.ScheduledTask.Key == key);

    public void QueueScheduledTask(IScheduledTask task, TaskOptions options) => workers.First(w => w.ScheduledTask == task).Start();

    public void Cancel(IScheduledTaskWorker task) => ((TaskWorker)task).Cancel();

    /// <summary>Startup triggers run now; daily triggers run at their time of day.</summary>
    public void StartTriggers()
    {
        foreach (var w in ScheduledTasks.Cast<TaskWorker>())
        {
            foreach (var t in w.Triggers)
            {
                if (t.Type == "StartupTrigger") w.Start();
                if (t.Type == "DailyTrigger" && t.TimeOfDayTicks.HasValue)
                {
                    var due = DateTime.Today.AddTicks(t.TimeOfDayTicks.Value) - DateTime.Now;
                    if (due < TimeSpan.Zero) due += TimeSpan.FromDays(1);
                    timers.Add(new Timer(_ => w.Start(), null, due, TimeSpan.FromDays(1)));
                }
            }
        }
    }

    public void Dispose()
    {
        timers.ForEach(t => t.Dispose());
        foreach (var w in ScheduledTasks.Cast<TaskWorker>()) w.Cancel();
    }
}

public sealed class ActivityManager(List<ActivityLogEntry> entries) : IActivityManager
{
    public QueryResult<ActivityLogEntry> GetActivityLogEntries(DateTimeOffset? minDate, bool? hasUserId, int? startIndex, int? limit, bool enableTotalRecordCount, CancellationToken cancellationToken)
    {
        var all = entries.Where(e => !minDate.HasValue || e.Date >= minDate.Value)
            .Where(e => !hasUserId.HasValue || string.IsNullOrEmpty(e.UserId) != hasUserId.Value)
            .OrderByDescending(e => e.Date).ThenByDescending(e => e.Id).ToList();
        return new QueryResult<ActivityLogEntry>
        {
            Items = all.Skip(startIndex ?? 0).Take(limit ?? int.MaxValue).ToArray(),
            TotalRecordCount = enableTotalRecordCount ? all.Count : 0
        };
    }
}

public sealed class DeviceManager(List<DeviceInfo> devices) : IDeviceManager
{
    public QueryResult<DeviceInfo> GetDevices(DeviceQuery query, CancellationToken cancellationToken) => new()
    {
        Items = devices.OrderByDescending(d => d.DateLastActivity).Skip(query.StartIndex ?? 0).Take(query.Limit ?? int.MaxValue).ToArray(),
        TotalRecordCount = devices.Count
    };
}

/// <summary>The plug-in catalogue: for each installed plug-in, the newest catalogue version that is newer and fits the server.</summary>
public sealed class InstallationManager(List<SeedPackage> catalogue, Func<IPlugin[]> installed) : IInstallationManager
{
    /// <summary>
    /// This is always empty in this stub, whereas Emby lists the package installations that are
    /// under way.
    /// </summary>
    public Tuple<InstallationInfo, CancellationTokenSource>[] CurrentInstallations => [];

    public Task<PackageVersionInfo[]> GetAvailablePluginUpdates(Version applicationVersion, CancellationToken cancellationToken)
        => Task.FromResult(installed().Select(p => catalogue
                .Where(c => Guid.TryParse(c.Guid, out var g) && g == p.Id && Version.Parse(c.Version) > p.Version)
                .Where(c => c.MinServerVersion is null || Version.Parse(c.MinServerVersion) <= applicationVersion)
                .OrderByDescending(c => Version.Parse(c.Version)).FirstOrDefault())
            .Where(c => c is not null)
            .Select(c => new PackageVersionInfo { name = c!.Name, guid = c.Guid, versionStr = c.Version, classification = c.Classification, timestamp = c.Timestamp, infoUrl = c.InfoUrl })
            .ToArray());
}

/// <summary>Live TV: guide range from the program items, timers with their state computed from the clock.</summary>
public sealed class LiveTvManager(ILibraryManager library, List<SeedTimer> timers, List<SeriesTimerInfoDto> seriesTimers, DateTimeOffset started) : ILiveTvManager
{
    private IEnumerable<LiveTvProgram> Programs() => library.GetItemsResult(new InternalItemsQuery { IncludeItemTypes = ["Program"], Recursive = true }).Items.OfType<LiveTvProgram>();

    public GuideInfo GetGuideInfo()
    {
        var programs = Programs().ToList();
        var now = DateTimeOffset.UtcNow;
        return new GuideInfo
        {
            StartDate = programs.Count == 0 ? now : programs.Min(p => p.StartDate),
            EndDate = programs.Count == 0 ? now : programs.Max(p => p.EndDate ?? p.StartDate)
        };
    }

    public bool HasActiveRecording => GetTimers(new TimerQuery()).Items.Any(t => t.Status == RecordingStatus.InProgress);

    /// <summary>
    /// The query is ignored, so every seeded timer is returned, whereas Emby narrows the result by
    /// the query's filters such as channel or series timer. Status comes only from the clock:
    /// before start minus pre-padding is New, before end plus post-padding is InProgress, and
    /// anything later is Completed.
    /// </summary>
    public QueryResult<TimerInfoDto> GetTimers(TimerQuery query)
    {
        var now = DateTimeOffset.UtcNow;
        var items = timers.Select(t =>
        {
            var channel = library.GetItemById(t.Channel) as LiveTvChannel;
            var start = started.AddMinutes(t.StartMinutes);
            var end = start.AddMinutes(t.DurationMinutes);
            return new TimerInfoDto
            {
                Id = t.Id, Name = t.Name, ChannelId = t.Channel.ToString(CultureInfo.InvariantCulture), ChannelNumber = channel?.Number, ChannelName = channel?.Name,
                StartDate = start, EndDate = end, SeriesTimerId = t.SeriesTimerId, PrePaddingSeconds = t.PrePaddingSeconds, PostPaddingSeconds = t.PostPaddingSeconds, KeepUntil = t.KeepUntil,
                Status = now < start.AddSeconds(-t.PrePaddingSeconds) ? RecordingStatus.New : now < end.AddSeconds(t.PostPaddingSeconds) ? RecordingStatus.InProgress : RecordingStatus.Completed
            };
        }).ToArray();
        return new QueryResult<TimerInfoDto> { Items = items, TotalRecordCount = items.Length };
    }

    public QueryResult<SeriesTimerInfoDto> GetSeriesTimers(SeriesTimerQuery query) => new() { Items = seriesTimers.ToArray(), TotalRecordCount = seriesTimers.Count };
}

/// <summary>Writes "yyyy-MM-dd HH:mm:ss.fff Level Name: message" lines to logs/embyserver.txt and the console.</summary>
public sealed class LogManager(string logDirectory) : ILogManager
{
    private readonly object gate = new();
    public string FilePath { get; } = Path.Combine(logDirectory, "embyserver.txt");

    public ILogger GetLogger(string name) => new Logger(this, name);

    internal void Write(string level, string name, string message, Exception? exception)
    {
        var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {name}: {message}";
        if (exception is not null) line += Environment.NewLine + exception;
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, line + Environment.NewLine);
            Console.WriteLine(line);
        }
    }

    private sealed class Logger(LogManager manager, string name) : ILogger
    {
        private static string Format(string message, object[] args) => args.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, args);
        public void Info(string message, params object[] paramList) => manager.Write("Info", name, Format(message, paramList), null);
        public void Warn(string message, params object[] paramList) => manager.Write("Warn", name, Format(message, paramList), null);
        public void Error(string message, params object[] paramList) => manager.Write("Error", name, Format(message, paramList), null);
        public void ErrorException(string message, Exception exception, params object[] paramList) => manager.Write("Error", name, Format(message, paramList), exception);
    }
}

public sealed class JsonSerializerService : IJsonSerializer
{
    private static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public string SerializeToString(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), Options);
}

public sealed class XmlSerializerService : IXmlSerializer
{
    public void SerializeToFile(object obj, string file)
    {
        using var stream = File.Create(file);
        new XmlSerializer(obj.GetType()).Serialize(stream, obj);
    }

    public object DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return new XmlSerializer(type).Deserialize(stream)!;
    }
}
