using MediaBrowser.Common.Updates;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Devices;
using MediaBrowser.Controller.Drawing;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Tasks;

namespace eMCPy.Mcp;

/// <summary>
/// Die Emby-Dienste, die ServiceRegistrar beim Start einsammelt. Die optionalen Dienste (Bilder,
/// Host, Serverkonfiguration, Aktivität, Installation, Geräte, Live TV) können null sein.
/// </summary>
public sealed class EmbyServices
{
    public ILibraryManager Library { get; set; } = null!;
    public IDtoService Dto { get; set; } = null!;
    public IUserManager Users { get; set; } = null!;
    public IUserDataManager UserData { get; set; } = null!;
    public ISessionManager Sessions { get; set; } = null!;
    public IProviderManager Providers { get; set; } = null!;
    public ITaskManager Tasks { get; set; } = null!;
    public ILocalizationManager Localization { get; set; } = null!;
    public IFileSystem FileSystem { get; set; } = null!;
    public IImageProcessor? Images { get; set; }
    public IServerApplicationHost? Host { get; set; }
    public IServerConfigurationManager? ServerConfig { get; set; }
    public IActivityManager? Activity { get; set; }
    public IInstallationManager? Installation { get; set; }
    public IDeviceManager? Devices { get; set; }
    public ILiveTvManager? LiveTv { get; set; }

    /// <summary>Liest bei jedem Aufruf die aktuell gespeicherte Plugin-Konfiguration.</summary>
    public Func<PluginConfiguration> Configuration { get; set; } = () => new PluginConfiguration();

    /// <summary>Verzeichnis für Journal, Snapshots und Update-Status.</summary>
    public string StateDirectory { get; set; } = string.Empty;
}
