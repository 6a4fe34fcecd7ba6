/*
 * Registers the plugin with Emby, owns the lifecycle of the dedicated MCP HTTP listener, and
 * gathers Emby services for the rest of the code. Plugin publishes itself through the static
 * Instance in its constructor. ServiceRegistrar is then built by Emby's container with the
 * injected managers and fills Instance's service properties and an EmbyServices bundle. Run starts
 * the listener from the stored configuration, UpdateConfiguration restarts it only when a listener
 * setting changes, and Dispose stops it. PluginConfiguration holds the persisted settings read by
 * both the listener and the self-updater.
 */
using System;
using System.Collections.Generic;
using eMCPy.Mcp;
using MediaBrowser.Common;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace eMCPy
{
    public class Plugin : BasePlugin<PluginConfiguration>, IServerEntryPoint, IHasWebPages
    {
        private readonly ILogger _logger;
        private readonly IJsonSerializer _jsonSerializer;
        /// <summary>
        /// Null while the listener is disabled or not yet started; StartMcpServer creates it, and
        /// RestartMcpServer and Dispose stop and clear it.
        /// </summary>
        private McpHttpServer? _mcpServer;

        /// <summary>
        /// Set by the constructor so that ServiceRegistrar, UpdateTask and other code without
        /// injection can reach the plugin; it stays null until Emby constructs the plugin.
        /// </summary>
        public static Plugin? Instance { get; private set; }

        /// <summary>
        /// These properties are filled by ServiceRegistrar after construction, so they stay null if
        /// that entry point runs while Instance is still null.
        /// </summary>
        public MediaBrowser.Controller.Session.ISessionManager? SessionManager { get; set; }
        public MediaBrowser.Controller.Library.ILibraryManager? LibraryManager { get; set; }
        public MediaBrowser.Controller.Dto.IDtoService? DtoService { get; set; }
        public MediaBrowser.Controller.Library.IUserManager? UserManager { get; set; }
        public MediaBrowser.Controller.IServerApplicationHost? ServerAppHost { get; set; }

        /// <summary>
        /// Holds every service ServiceRegistrar obtained, including the optionally resolved ones,
        /// which may be null.
        /// </summary>
        public EmbyServices? AdvancedServices { get; set; }

        /// <summary>Verzeichnis für persistente Plugin-Daten (Update-Status, Backups).</summary>
        public string StateDirectory { get; private set; }

        public Plugin(
            MediaBrowser.Common.Configuration.IApplicationPaths applicationPaths,
            MediaBrowser.Model.Serialization.IXmlSerializer xmlSerializer,
            ILogManager logManager,
            IJsonSerializer jsonSerializer)
            : base(applicationPaths, xmlSerializer)
        {
            Instance = this;
            // Resolves to the server's data path plus an emcpy subfolder; SelfUpdater keeps its
            // status file and backup folder there.
            StateDirectory = System.IO.Path.Combine(applicationPaths.DataPath, "emcpy");
            _logger = logManager.GetLogger(GetType().Name);
            _jsonSerializer = jsonSerializer;
        }

        public override string Name => "eMCPy";
        public override string Description => "MCP-Server (Model Context Protocol) für Emby – Emby-Funktionen als MCP-Tools für AI-Agenten.";
        public override Guid Id => new("095db6d6-5ecc-4ec3-85ea-7756dd6d958c");

        /// <summary>
        /// Entry point called by Emby at server start; the listener is started here, not in the
        /// constructor.
        /// </summary>
        public void Run()
        {
            StartMcpServer();
        }

        /// <summary>
        /// Übernimmt Konfigurationsänderungen und startet den MCP-Server bei Listener-Änderungen neu.
        /// </summary>
        public override void UpdateConfiguration(BasePluginConfiguration configuration)
        {
            var newConfig = (PluginConfiguration)configuration;
            var oldConfig = Configuration;

            // Only these four settings affect the listener, and they are compared against the
            // configuration captured before base.UpdateConfiguration stores the new one. For
            // example, McpPort 8097 to 8098 triggers a restart, while toggling EnableWriteTools or
            // AllowedTaskKeys only saves.
            bool listenerChanged =
                oldConfig.EnableMcpServer != newConfig.EnableMcpServer ||
                oldConfig.McpPort != newConfig.McpPort ||
                oldConfig.ListenAddress != newConfig.ListenAddress ||
                oldConfig.ApiKey != newConfig.ApiKey;

            base.UpdateConfiguration(configuration);

            if (listenerChanged)
            {
                _logger.Info("[eMCPy] Listener-Konfiguration geändert – MCP-Server wird neu gestartet.");
                RestartMcpServer();
            }
            else
            {
                _logger.Info("[eMCPy] Einstellungen gespeichert, kein Listener-Neustart erforderlich.");
            }
        }

        private void StartMcpServer()
        {
            var cfg = Configuration;
            // When disabled, no server object is created, so _mcpServer stays null and the
            // null-conditional Stop calls elsewhere do nothing.
            if (!cfg.EnableMcpServer) {
                _logger.Info("[eMCPy] MCP-Server ist deaktiviert.");
                return;
            }

            // Port, bind address and API key are passed once at construction, which is why a
            // listener change needs a new instance; the result of Start is only logged.
            _mcpServer = new McpHttpServer(_logger, _jsonSerializer, cfg.McpPort, cfg.ListenAddress, cfg.ApiKey);
            _logger.Info("[eMCPy] MCP-Server Status: {0}", _mcpServer.Start());
        }

        /// <summary>Hält den MCP-Server synchron zur gespeicherten Konfiguration.</summary>
        private void RestartMcpServer()
        {
            // The old instance is stopped before a new one is created, so two listeners never run
            // at once; if the server is now disabled, _mcpServer ends up null.
            _mcpServer?.Stop();
            _mcpServer = null;
            StartMcpServer();
        }

        /// <summary>
        /// Serves the embedded HTML and JS of the dashboard configuration page. With the namespace
        /// eMCPy, the first resource path becomes eMCPy.Configuration.configPage.html, so the
        /// embedded file names must match these paths.
        /// </summary>
        public IEnumerable<PluginPageInfo> GetPages()
        {
            return new[]
            {
                new PluginPageInfo
                {
                    Name = "emcpyconfig",
                    EmbeddedResourcePath = GetType().Namespace + ".Configuration.configPage.html"
                },
                new PluginPageInfo
                {
                    Name = "configPagejs",
                    EmbeddedResourcePath = GetType().Namespace + ".Configuration.configPage.js"
                }
            };
        }

        /// <summary>
        /// Stops the listener at shutdown; a second call does nothing because the field is cleared.
        /// </summary>
        public void Dispose()
        {
            _mcpServer?.Stop();
            _mcpServer = null;
        }
    }

    /// <summary>
    /// Settings object that Emby persists for the plugin; the initializer values are the defaults
    /// of a new configuration.
    /// </summary>
    public class PluginConfiguration : BasePluginConfiguration
    {
        /// <summary>
        /// Off by default, so write tools need an explicit opt-in.
        /// </summary>
        public bool EnableWriteTools { get; set; } = false;

        /// <summary>Aktiviert den dedizierten LAN-MCP-Listener.</summary>
        public bool EnableMcpServer { get; set; } = true;

        /// <summary>Port des dedizierten MCP-Listeners (Standard: 8097).</summary>
        public int McpPort { get; set; } = 8097;

        /// <summary>IP-Adresse, an die der MCP-Listener gebunden wird ("0.0.0.0" = alle Interfaces).</summary>
        public string ListenAddress { get; set; } = "0.0.0.0";

        /// <summary>Optionaler API-Key für den dedizierten MCP-Listener und destruktive Tools.</summary>
        public string ApiKey { get; set; } = string.Empty;

        /// <summary>Öffentliche LAN-URL für McpClientConfigUrl (Standard: http://&lt;host&gt;:McpPort).</summary>
        public string McpUrl { get; set; } = string.Empty;

        /// <summary>Empfohlene Ziel-Server-URL für Gateway- und Wrapper-Konfiguration.</summary>
        public string ServerUrl { get; set; } = string.Empty;

        /// <summary>Explizite Webclient-Origins, komma-/zeilengetrennt; nach Normalisierung deren Basis-URL.</summary>
        public string AllowedOrigins { get; set; } = string.Empty;

        /// <summary>
        /// Komma-/zeilengetrennte Liste freigegebener Emby-TaskKeys (case-insensitiv).
        /// Keine Wildcards.
        /// </summary>
        public string AllowedTaskKeys { get; set; } = string.Empty;

        // ── Selbst-Update über Gitea-Releases ───────────────────────────────
        /// <summary>Periodische/manuelle Update-Prüfung aktiv.</summary>
        public bool EnableAutoUpdate { get; set; } = true;

        /// <summary>
        /// Neue Version verifiziert herunterladen und beim nächsten Emby-Start laden
        /// (ein Assembly kann in Emby nicht ersetzt werden).
        /// </summary>
        public bool AutoInstallUpdates { get; set; } = true;

        /// <summary>
        /// Raw-Datei latest.json im Gitea-Repository. Privates Repo → HTTPS + Token.
        /// HTTP funktioniert nur bei privaten LAN-IPs.
        /// </summary>
        public string UpdateFeedUrl { get; set; } =
            "https://git.example/owner/eMCPy/raw/branch/main/releases/latest.json";

        /// <summary>
        /// Optionales Read-only-Token für privates Gitea (nur Datei-Zugriff).
        /// </summary>
        public string UpdateToken { get; set; } = string.Empty;
    }


    /// <summary>
    /// Holt beim Plugin-Start sämtliche Emby-Services aus dem DI-Container und übergibt sie an Plugin.Instance.
    /// </summary>
    public class ServiceRegistrar : IServerEntryPoint
    {
        /// <summary>
        /// Emby's container calls this constructor with the injected services; all the work happens
        /// here, and Run and Dispose are empty.
        /// </summary>
        public ServiceRegistrar(
            MediaBrowser.Controller.Session.ISessionManager sessionManager,
            MediaBrowser.Controller.Library.ILibraryManager libraryManager,
            MediaBrowser.Controller.Library.IUserManager userManager,
            MediaBrowser.Controller.IServerApplicationHost serverAppHost,
            MediaBrowser.Controller.Dto.IDtoService dtoService,
            MediaBrowser.Controller.Library.IUserDataManager userDataManager,
            MediaBrowser.Controller.Providers.IProviderManager providerManager,
            MediaBrowser.Model.Tasks.ITaskManager taskManager,
            MediaBrowser.Model.Globalization.ILocalizationManager localizationManager,
            MediaBrowser.Model.IO.IFileSystem fileSystem,
            MediaBrowser.Controller.Drawing.IImageProcessor imageProcessor)
        {
            // If the plugin has not been constructed yet, every service property on it stays
            // unset.
            if (Plugin.Instance != null)
            {
                Plugin.Instance.SessionManager = sessionManager;
                Plugin.Instance.LibraryManager = libraryManager;
                Plugin.Instance.DtoService = dtoService;
                Plugin.Instance.UserManager = userManager;
                Plugin.Instance.ServerAppHost = serverAppHost;
                // The last five services are looked up through Resolve instead of injection, so
                // each may be null when the host cannot provide it. Configuration is a delegate
                // that reads Plugin.Instance on every call, so consumers see settings saved later
                // rather than a snapshot.
                Plugin.Instance.AdvancedServices = new EmbyServices
                {
                    Library = libraryManager,
                    Dto = dtoService,
                    Users = userManager,
                    UserData = userDataManager,
                    Sessions = sessionManager,
                    Providers = providerManager,
                    Tasks = taskManager,
                    Localization = localizationManager,
                    FileSystem = fileSystem,
                    Images = imageProcessor,
                    Host = serverAppHost,
                    ServerConfig = Resolve<MediaBrowser.Controller.Configuration.IServerConfigurationManager>(serverAppHost),
                    Activity = Resolve<MediaBrowser.Model.Activity.IActivityManager>(serverAppHost),
                    Installation = Resolve<MediaBrowser.Common.Updates.IInstallationManager>(serverAppHost),
                    Devices = Resolve<MediaBrowser.Controller.Devices.IDeviceManager>(serverAppHost),
                    LiveTv = Resolve<MediaBrowser.Controller.LiveTv.ILiveTvManager>(serverAppHost),
                    Configuration = () => Plugin.Instance.Configuration,
                    StateDirectory = Plugin.Instance.StateDirectory
                };
            }
        }

        // IApplicationHost.TryResolve<T>() kann in Emby-Versionen ohne diesen Dienst mit einer
        // Exception enden; die anderen Dienste registrieren dann weiterhin.
        private static T? Resolve<T>(MediaBrowser.Controller.IServerApplicationHost? host) where T : class
        {
            // A null host also yields null, and every exception type is swallowed, so one
            // unavailable service leaves just that property null.
            try { return host?.TryResolve<T>(); } catch { return null; }
        }

        public void Run() { }
        public void Dispose() { }
    }
}
