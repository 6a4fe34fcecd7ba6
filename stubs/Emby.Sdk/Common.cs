// Stand-in for the Emby SDK: plug-in base classes, host interfaces, logging, serialization and
// package catalogue types (MediaBrowser.Common, MediaBrowser.Model.Plugins/Logging/Serialization/
// Updates). Only the members that the plug-in calls, plus what the server stand-in needs to host it.
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace MediaBrowser.Common
{
    public interface IApplicationHost
    {
        /// <summary>Returns the registered service of type T, or null when the host has none.</summary>
        T? TryResolve<T>() where T : class;
    }
}

namespace MediaBrowser.Common.Configuration
{
    public interface IApplicationPaths
    {
        string DataPath { get; }
        string CachePath { get; }
        string LogDirectoryPath { get; }
        string TempDirectory { get; }
        string PluginsPath { get; }
    }
}

namespace MediaBrowser.Common.Plugins
{
    public interface IPlugin
    {
        Guid Id { get; }
        string Name { get; }
        Version Version { get; }
        string AssemblyFilePath { get; }
    }

    /// <summary>
    /// Keeps the plug-in's configuration as XML in &lt;plugins&gt;/configurations/&lt;assembly&gt;.xml:
    /// loaded on first access (defaults when the file is missing), saved by UpdateConfiguration.
    /// </summary>
    public abstract class BasePlugin<T> : IPlugin where T : BasePluginConfiguration, new()
    {
        private readonly IApplicationPaths paths;
        private readonly IXmlSerializer xml;
        private readonly object configLock = new();
        private T? configuration;

        protected BasePlugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        {
            paths = applicationPaths;
            xml = xmlSerializer;
            AssemblyFilePath = GetType().Assembly.Location;
        }

        public abstract string Name { get; }
        public virtual string Description => string.Empty;
        public abstract Guid Id { get; }
        public Version Version => GetType().Assembly.GetName().Version ?? new Version(0, 0);
        /// <summary>Set by the host to the file it loaded the plug-in from.</summary>
        public string AssemblyFilePath { get; set; }
        public Type ConfigurationType => typeof(T);

        public string ConfigurationFilePath =>
            Path.Combine(paths.PluginsPath, "configurations", GetType().Assembly.GetName().Name + ".xml");

        public T Configuration
        {
            get
            {
                lock (configLock)
                {
                    return configuration ??= File.Exists(ConfigurationFilePath)
                        ? (T)xml.DeserializeFromFile(typeof(T), ConfigurationFilePath)
                        : new T();
                }
            }
        }

        public virtual void UpdateConfiguration(BasePluginConfiguration configuration)
        {
            lock (configLock)
            {
                this.configuration = (T)configuration;
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationFilePath)!);
                xml.SerializeToFile(configuration, ConfigurationFilePath);
            }
        }
    }
}

namespace MediaBrowser.Common.Updates
{
    using MediaBrowser.Model.Updates;

    public interface IInstallationManager
    {
        Tuple<InstallationInfo, CancellationTokenSource>[] CurrentInstallations { get; }
        Task<PackageVersionInfo[]> GetAvailablePluginUpdates(Version applicationVersion, CancellationToken cancellationToken);
    }
}

namespace MediaBrowser.Controller.Plugins
{
    public interface IServerEntryPoint : IDisposable
    {
        void Run();
    }
}

namespace MediaBrowser.Model.Plugins
{
    public class BasePluginConfiguration { }

    public class PluginPageInfo
    {
        public string Name { get; set; } = string.Empty;
        public string EmbeddedResourcePath { get; set; } = string.Empty;
    }

    public interface IHasWebPages
    {
        IEnumerable<PluginPageInfo> GetPages();
    }
}

namespace MediaBrowser.Model.Serialization
{
    public interface IJsonSerializer
    {
        string SerializeToString(object obj);
    }

    public interface IXmlSerializer
    {
        void SerializeToFile(object obj, string file);
        object DeserializeFromFile(Type type, string file);
    }
}

namespace MediaBrowser.Model.Logging
{
    public enum LogSeverity { Debug, Info, Warn, Error, Fatal }

    public interface ILogger
    {
        void Info(string message, params object[] paramList);
        void Warn(string message, params object[] paramList);
        void Error(string message, params object[] paramList);
        void ErrorException(string message, Exception exception, params object[] paramList);
    }

    public interface ILogManager
    {
        ILogger GetLogger(string name);
    }
}

namespace MediaBrowser.Model.Updates
{
    public enum PackageVersionClass { Release, Beta }

    public class PackageVersionInfo
    {
        public string? name { get; set; }
        public string? guid { get; set; }
        public string? versionStr { get; set; }
        public PackageVersionClass classification { get; set; }
        public string? timestamp { get; set; }
        public string? infoUrl { get; set; }
    }

    public class InstallationInfo
    {
        public string? Name { get; set; }
        public string? Version { get; set; }
        public double? PercentComplete { get; set; }
    }
}
