/*
 * Exposes the self-update check as a scheduled Emby task that runs daily and at server start.
 * Execute builds a SelfUpdater from the live plugin through Create, runs it under a cancellation
 * token capped at three minutes, and logs a warning for failure states, while the saved status
 * file records every outcome.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;

namespace eMCPy.Update;

/// <summary>Dashboard-Task „eMCPy: Nach Updates suchen".</summary>
public class UpdateTask : IScheduledTask, IConfigurableScheduledTask
{
    public const string TaskKey = "EmcpyUpdateCheck";
    private readonly ILogger logger;

    public UpdateTask(ILogManager logManager)
    {
        logger = logManager.GetLogger("eMCPy");
    }

    public string Name => "eMCPy: Nach Updates suchen";
    public string Key => TaskKey;
    public string Description =>
        "Prüft das eMCPy-Repository auf eine neuere Version, installiert sie geprüft und meldet den erforderlichen Neustart.";
    public string Category => "Application";
    public bool IsHidden => false;
    public bool IsEnabled => true;
    public bool IsLogged => true;

    public Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
    {
        var plugin = Plugin.Instance;
        if (plugin == null)
        {
            // Thrown when the plugin was never constructed, because Create needs its
            // configuration, paths and host.
            throw new InvalidOperationException("eMCPy-Plugin nicht geladen.");
        }

        progress?.Report(5);
        SelfUpdater updater = Create(plugin, msg => logger.Info(msg));
        using var limited = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Either the dashboard's cancellation or three elapsed minutes cancels the run; Run turns
        // that into an error status instead of throwing.
        limited.CancelAfter(TimeSpan.FromMinutes(3));
        UpdateStatus status = updater.Run(limited.Token);
        progress?.Report(100);
        // Only these four states are warnings; others such as server_too_old or
        // auth_required_or_not_found keep just the info line Run logged. The task completes
        // normally in every case.
        if (status.State == "error" || status.State == "checksum_mismatch"
            || status.State == "invalid_assembly" || status.State == "invalid_feed")
        {
            logger.Warn("[eMCPy] Update nicht installiert: " + status.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates a SelfUpdater that reads configuration through a delegate on each run. The running
    /// version comes from this assembly, or 0.0.0 if it has none, and a null ServerAppHost gives a
    /// null server version, which skips the server check.
    /// </summary>
    public static SelfUpdater Create(Plugin plugin, Action<string> log)
        => new(
            handler: null,
            config: () => plugin.Configuration,
            assemblyPath: plugin.AssemblyFilePath,
            running: typeof(UpdateTask).Assembly.GetName().Version ?? new Version(0, 0, 0),
            server: plugin.ServerAppHost?.ApplicationVersion,
            stateDirectory: plugin.StateDirectory,
            notifyRestart: () => plugin.ServerAppHost?.NotifyPendingRestart(),
            log: log);

    /// <summary>
    /// Runs once a day at 04:00, four hours after midnight in ticks, and once at every server
    /// start.
    /// </summary>
    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
        => new[]
        {
            new TaskTriggerInfo { Type = "DailyTrigger", TimeOfDayTicks = TimeSpan.FromHours(4).Ticks },
            new TaskTriggerInfo { Type = "StartupTrigger" },
        };
}
