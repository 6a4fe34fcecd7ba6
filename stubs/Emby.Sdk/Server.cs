// Stand-in for the Emby SDK's server model (MediaBrowser.Controller, .Controller.Configuration/
// Session/Devices/LiveTv, MediaBrowser.Model.Session/Tasks/Activity/Devices/LiveTv). Only the
// members that the plug-in calls; the server stand-in implements the interfaces.
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Session;

namespace MediaBrowser.Controller
{
    public interface IServerApplicationHost : MediaBrowser.Common.IApplicationHost
    {
        Version ApplicationVersion { get; }
        int HttpPort { get; }
        bool IsStartupComplete { get; }
        bool HasPendingRestart { get; }
        bool HasUpdateAvailable { get; }
        Version? AvailableVersion { get; }
        IPlugin[] Plugins { get; }
        string GetLocalApiUrl();
        void NotifyPendingRestart();
    }
}

namespace MediaBrowser.Controller.Configuration
{
    public interface IServerConfigurationManager
    {
        IApplicationPaths ApplicationPaths { get; }
        object GetConfiguration(string key);
    }
}

namespace MediaBrowser.Controller.Session
{
    public class SessionInfo
    {
        public string Id { get; set; } = string.Empty;
        public string? Client { get; set; }
        public string? DeviceName { get; set; }
        public string? UserId { get; set; }
        public string? UserName { get; set; }
        public MediaBrowser.Controller.Entities.BaseItem? NowPlayingItem { get; set; }
        public PlayerStateInfo? PlayState { get; set; }
        public TranscodingInfo? TranscodingInfo { get; set; }
        public bool SupportsRemoteControl { get; set; }
    }

    public interface ISessionManager
    {
        IEnumerable<SessionInfo> Sessions { get; }
        Task SendPlaystateCommand(string? controllingSessionId, string sessionId, PlaystateRequest command, CancellationToken cancellationToken);
    }
}

namespace MediaBrowser.Model.Session
{
    /// <summary>
    /// Emby's PlaystateCommand also has commands such as NextTrack and Seek, so only the names here
    /// carry over, and numeric values after Unpause need not match Emby's.
    /// </summary>
    public enum PlaystateCommand { Stop, Pause, Unpause, PlayPause }
    public enum PlayMethod { Transcode, DirectStream, DirectPlay }
    /// <summary>
    /// Emby lists many more transcode reasons than these eight.
    /// </summary>
    public enum TranscodeReason { ContainerNotSupported, VideoCodecNotSupported, AudioCodecNotSupported, SubtitleCodecNotSupported, ContainerBitrateExceedsLimit, VideoResolutionNotSupported, AudioChannelsNotSupported, DirectPlayError }

    public class PlaystateRequest
    {
        public PlaystateCommand Command { get; set; }
    }

    public class PlayerStateInfo
    {
        public bool IsPaused { get; set; }
        public long? PositionTicks { get; set; }
        public PlayMethod? PlayMethod { get; set; }
        public MediaSourceInfo? MediaSource { get; set; }
    }

    public class TranscodingInfo
    {
        public TranscodeReason[]? TranscodeReasons { get; set; }
        public bool IsVideoDirect { get; set; }
        public bool IsAudioDirect { get; set; }
        public string? VideoCodec { get; set; }
        public string? AudioCodec { get; set; }
        public int? Bitrate { get; set; }
        public bool VideoEncoderIsHardware { get; set; }
        public string? VideoEncoder { get; set; }
        public bool VideoDecoderIsHardware { get; set; }
        public string? VideoDecoder { get; set; }
    }
}

namespace MediaBrowser.Model.Tasks
{
    public enum TaskState { Idle, Cancelling, Running }
    /// <summary>
    /// Emby also has an Aborted status, which a task result can never carry in this stub.
    /// </summary>
    public enum TaskCompletionStatus { Completed, Failed, Cancelled }

    public interface IScheduledTask
    {
        string Name { get; }
        string Key { get; }
        string Description { get; }
        string Category { get; }
        Task Execute(CancellationToken cancellationToken, IProgress<double> progress);
        IEnumerable<TaskTriggerInfo> GetDefaultTriggers();
    }

    public interface IConfigurableScheduledTask
    {
        bool IsHidden { get; }
        bool IsEnabled { get; }
        bool IsLogged { get; }
    }

    public class TaskTriggerInfo
    {
        public string? Type { get; set; }
        public long? TimeOfDayTicks { get; set; }
    }

    public class TaskOptions { }

    public class TaskResult
    {
        public DateTimeOffset StartTimeUtc { get; set; }
        public DateTimeOffset EndTimeUtc { get; set; }
        public TaskCompletionStatus Status { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public interface IScheduledTaskWorker
    {
        IScheduledTask ScheduledTask { get; }
        string Id { get; }
        string Name { get; }
        string Category { get; }
        string Description { get; }
        TaskState State { get; }
        double? CurrentProgress { get; }
        TaskTriggerInfo[] Triggers { get; }
        TaskResult? LastExecutionResult { get; }
    }

    public interface ITaskManager
    {
        IScheduledTaskWorker[] ScheduledTasks { get; }
        void QueueScheduledTask(IScheduledTask task, TaskOptions options);
        void Cancel(IScheduledTaskWorker task);
    }
}

namespace MediaBrowser.Model.Activity
{
    public class ActivityLogEntry
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string? Overview { get; set; }
        public string? ShortOverview { get; set; }
        public string? Type { get; set; }
        public string? ItemId { get; set; }
        public DateTimeOffset Date { get; set; }
        public string? UserId { get; set; }
        public LogSeverity Severity { get; set; }
    }

    public interface IActivityManager
    {
        /// <summary>Entries newest first, optionally since a date and with or without a user.</summary>
        QueryResult<ActivityLogEntry> GetActivityLogEntries(DateTimeOffset? minDate, bool? hasUserId, int? startIndex, int? limit, bool enableTotalRecordCount, CancellationToken cancellationToken);
    }
}

namespace MediaBrowser.Model.Devices
{
    public class DeviceQuery
    {
        public int? StartIndex { get; set; }
        public int? Limit { get; set; }
    }

    public class DeviceInfo
    {
        public long InternalId { get; set; }
        public string? Name { get; set; }
        public string? AppName { get; set; }
        public string? AppVersion { get; set; }
        public string? LastUserName { get; set; }
        public string? LastUserId { get; set; }
        public DateTimeOffset DateLastActivity { get; set; }
        public string? IpAddress { get; set; }
    }
}

namespace MediaBrowser.Controller.Devices
{
    using MediaBrowser.Model.Devices;

    public interface IDeviceManager
    {
        QueryResult<DeviceInfo> GetDevices(DeviceQuery query, CancellationToken cancellationToken);
    }
}

namespace MediaBrowser.Model.LiveTv
{
    /// <summary>
    /// Emby's RecordingStatus also has states such as Cancelled and Error, which never occur in
    /// this stub.
    /// </summary>
    public enum RecordingStatus { New, InProgress, Completed }
    public enum KeepUntil { UntilDeleted, UntilSpaceNeeded, UntilWatched, UntilDate }

    public class LiveTvOptions
    {
        public int? GuideDays { get; set; }
        public string? RecordingPath { get; set; }
        public string? MovieRecordingPath { get; set; }
        public string? SeriesRecordingPath { get; set; }
        public TunerHostInfo[] TunerHosts { get; set; } = [];
        public ListingsProviderInfo[] ListingProviders { get; set; } = [];
    }

    public class TunerHostInfo
    {
        public string? Id { get; set; }
        public string? Url { get; set; }
        public string? Type { get; set; }
        public string? FriendlyName { get; set; }
        public int TunerCount { get; set; }
        public bool ImportGuideData { get; set; }
        public bool ImportFavoritesOnly { get; set; }
        public bool AllowHWTranscoding { get; set; }
    }

    public class ListingsProviderInfo
    {
        public string? Id { get; set; }
        public string? Type { get; set; }
        public string? Name { get; set; }
        public string? Path { get; set; }
        public string? Country { get; set; }
        public string[]? EnabledTuners { get; set; }
        public string[]? ChannelMappings { get; set; }
    }

    /// <summary>
    /// Both queries carry no filters here, so timer lookups cannot be narrowed, unlike Emby's,
    /// which filter by fields such as channel.
    /// </summary>
    public class TimerQuery { }
    public class SeriesTimerQuery { }

    public class TimerInfoDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? ChannelId { get; set; }
        public string? ChannelNumber { get; set; }
        public string? ChannelName { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        public RecordingStatus Status { get; set; }
        public string? SeriesTimerId { get; set; }
        public int PrePaddingSeconds { get; set; }
        public int PostPaddingSeconds { get; set; }
        public KeepUntil KeepUntil { get; set; }
    }

    public class SeriesTimerInfoDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? ChannelName { get; set; }
        public bool RecordAnyChannel { get; set; }
        public bool RecordAnyTime { get; set; }
        public bool RecordNewOnly { get; set; }
        public bool SkipEpisodesInLibrary { get; set; }
        public int KeepUpTo { get; set; }
        public DayOfWeek[]? Days { get; set; }
        public KeepUntil KeepUntil { get; set; }
    }
}

namespace MediaBrowser.Controller.LiveTv
{
    using MediaBrowser.Controller.Entities;

    public class LiveTvChannel : BaseItem
    {
        public string? Number { get; set; }
        public string? ChannelMediaType { get; set; }
        public bool IsFavorite { get; set; }
    }

    public class LiveTvProgram : BaseItem
    {
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public string? SeriesName { get; set; }
        public bool IsMovie { get; set; }
        public bool IsSeries { get; set; }
        public bool IsSports { get; set; }
        public bool IsNews { get; set; }
        public bool IsKids { get; set; }
        public bool IsNew { get; set; }
        public bool IsRepeat { get; set; }
        public bool IsLive { get; set; }
        public bool IsPremiere { get; set; }
    }

    public class GuideInfo
    {
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
    }

    public interface ILiveTvManager
    {
        bool HasActiveRecording { get; }
        GuideInfo GetGuideInfo();
        QueryResult<TimerInfoDto> GetTimers(TimerQuery query);
        QueryResult<SeriesTimerInfoDto> GetSeriesTimers(SeriesTimerQuery query);
    }
}
