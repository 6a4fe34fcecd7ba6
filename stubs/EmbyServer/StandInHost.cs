// Stand-in for the Emby server's start-up: builds the in-memory services from the seed file, creates
// the plug-in's entry points in Emby's order, runs them and the scheduled tasks, and serves the
// dashboard's part. The start command and the tests both start the server through this class.
using eMCPy;
using eMCPy.Update;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Devices;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Session;

namespace EmbyServer;

public sealed class StandInHost : IDisposable
{
    public required ApplicationPaths Paths { get; init; }
    public required LogManager Logs { get; init; }
    public required ApplicationHost AppHost { get; init; }
    public required LibraryManager Library { get; init; }
    public required UserDataManager UserData { get; init; }
    public required SessionManager Sessions { get; init; }
    public required ProviderManager Providers { get; init; }
    public required TaskManager Tasks { get; init; }
    public required Plugin Plugin { get; init; }
    public required ServiceRegistrar Registrar { get; init; }
    public required UpdateTask UpdateTask { get; init; }
    private Dashboard? dashboard;
    private ILogger logger = null!;

    public static StandInHost Start(string dataDir, string seedPath, int dashboardPort = 8096)
    {
        dataDir = Path.GetFullPath(dataDir);
        var seedDir = Path.GetDirectoryName(Path.GetFullPath(seedPath))!;
        var paths = new ApplicationPaths(dataDir);
        foreach (var dir in new[] { paths.DataPath, paths.CachePath, paths.LogDirectoryPath, paths.TempDirectory, paths.PluginsPath })
            Directory.CreateDirectory(dir);
        var logs = new LogManager(paths.LogDirectoryPath);
        var logger = logs.GetLogger("App");
        var seed = Seed.Load(seedPath);
        var now = DateTimeOffset.UtcNow;
        logger.Info("Emby-Server-Stand-in startet. Daten: {0}, Seed: {1}", dataDir, seedPath);

        foreach (var location in seed.Libraries.SelectMany(l => l.Locations).Append("recordings/movies").Append("recordings/series").Append("cache/transcoding-temp"))
            Directory.CreateDirectory(Path.Combine(dataDir, location));
        var items = seed.BuildItems(seedDir, dataDir, now);
        var users = seed.Users.Select((u, i) => new User { Id = u.Id, InternalId = i + 1, Name = u.Name }).ToList();
        var userData = new UserDataManager();
        var library = new LibraryManager(items, seed.Libraries, dataDir, userData);
        foreach (var p in seed.Played)
        {
            var user = users.First(u => u.Id == p.User);
            var item = library.GetItemById(p.Item) ?? throw new InvalidDataException("Seed: played verweist auf unbekanntes Item " + p.Item);
            userData.SaveUserData(user, item, new UserItemData { Played = true }, MediaBrowser.Model.Entities.UserDataSaveReason.Import, CancellationToken.None);
        }
        var sessions = new SessionManager(seed.Sessions.Select(s => Session(s, library, users)).ToList());
        var providers = new ProviderManager(seed.ReferenceEpisodes);
        var tasks = new TaskManager(logs.GetLogger("TaskManager"));
        var liveTvOptions = new LiveTvOptions
        {
            GuideDays = seed.LiveTv.GuideDays,
            TunerHosts = seed.LiveTv.TunerHosts,
            ListingProviders = seed.LiveTv.ListingProviders,
            RecordingPath = Path.Combine(dataDir, "recordings"),
            MovieRecordingPath = Path.Combine(dataDir, "recordings", "movies"),
            SeriesRecordingPath = Path.Combine(dataDir, "recordings", "series")
        };
        var appHost = new ApplicationHost(Version.Parse(seed.Server.Version), seed.Server.AvailableVersion is null ? null : Version.Parse(seed.Server.AvailableVersion), dashboardPort);
        appHost.Register<MediaBrowser.Controller.Configuration.IServerConfigurationManager>(new ServerConfigurationManager(paths, liveTvOptions));
        appHost.Register<IActivityManager>(new ActivityManager(seed.Activity.Select(a => new ActivityLogEntry
        {
            Id = a.Id, Name = a.Name, Type = a.Type, ShortOverview = a.ShortOverview, Overview = a.Overview, Severity = a.Severity,
            Date = now.AddMinutes(-a.MinutesAgo), UserId = a.UserId, ItemId = a.ItemId
        }).ToList()));
        appHost.Register<MediaBrowser.Controller.Devices.IDeviceManager>(new DeviceManager(seed.Devices.Select(d => new DeviceInfo
        {
            InternalId = d.Id, Name = d.Name, AppName = d.AppName, AppVersion = d.AppVersion, LastUserName = d.LastUserName,
            LastUserId = d.LastUserId, DateLastActivity = now.AddDays(-d.DaysAgo), IpAddress = d.IpAddress
        }).ToList()));
        appHost.Register<MediaBrowser.Common.Updates.IInstallationManager>(new InstallationManager(seed.Catalogue, () => appHost.Plugins));
        appHost.Register<MediaBrowser.Controller.LiveTv.ILiveTvManager>(new LiveTvManager(library, seed.LiveTv.Timers, seed.LiveTv.SeriesTimers, now));

        // The plug-in is installed as <plugins>/eMCPy.dll, the file that its self-update replaces.
        var pluginFile = Path.Combine(paths.PluginsPath, Path.GetFileName(typeof(Plugin).Assembly.Location));
        if (!File.Exists(pluginFile)) File.Copy(typeof(Plugin).Assembly.Location, pluginFile);

        var plugin = new Plugin(paths, new XmlSerializerService(), logs, new JsonSerializerService()) { AssemblyFilePath = pluginFile };
        var registrar = new ServiceRegistrar(sessions, library, new UserManager(users), appHost, new DtoService(userData), userData, providers,
            tasks, new LocalizationManager(seed.ParentalRatings), new FileSystem(), new ImageProcessor());
        var updateTask = new UpdateTask(logs);
        appHost.Plugins = [plugin, .. seed.Plugins.Select(p => new SeedPluginInfo(p, paths.PluginsPath))];
        tasks.Add(updateTask);
        foreach (var t in seed.Tasks) tasks.Add(new SeedScheduledTask(t));

        var host = new StandInHost
        {
            Paths = paths, Logs = logs, AppHost = appHost, Library = library, UserData = userData, Sessions = sessions,
            Providers = providers, Tasks = tasks, Plugin = plugin, Registrar = registrar, UpdateTask = updateTask, logger = logger
        };
        plugin.Run();
        registrar.Run();
        appHost.IsStartupComplete = true;
        tasks.StartTriggers();
        if (dashboardPort > 0) host.dashboard = new Dashboard(plugin, dashboardPort, logs.GetLogger("Dashboard"));
        logger.Info("Start abgeschlossen. Dashboard: http://localhost:{0}/web/configurationpage?name=emcpyconfig", dashboardPort);
        return host;
    }

    private static SessionInfo Session(SeedSession s, LibraryManager library, List<User> users)
    {
        var item = s.Item.HasValue ? library.GetItemById(s.Item.Value) : null;
        var user = users.FirstOrDefault(u => u.Id == s.User);
        return new SessionInfo
        {
            Id = s.Id, Client = s.Client, DeviceName = s.DeviceName, UserId = user?.Id.ToString("N"), UserName = user?.Name,
            SupportsRemoteControl = s.SupportsRemoteControl, TranscodingInfo = s.Transcoding,
            NowPlayingItem = item,
            PlayState = new PlayerStateInfo
            {
                IsPaused = s.Paused, PositionTicks = (long)(s.PositionSeconds * TimeSpan.TicksPerSecond), PlayMethod = s.PlayMethod,
                MediaSource = item?.MediaSources.FirstOrDefault()
            }
        };
    }

    public void Dispose()
    {
        dashboard?.Dispose();
        Tasks.Dispose();
        Registrar.Dispose();
        Plugin.Dispose();
        logger.Info("Emby-Server-Stand-in beendet.");
    }
}
