/*
 * Routes a named tool call with its JSON arguments to a handler in one of four operation groups
 * (library, management, admin, live TV), each built on the shared EmbyServices instance. Execute
 * checks the arguments against the schema that AdvancedSchemas.Get returns for the name, wraps
 * them in ToolArgs, then picks the handler by exact, case-sensitive name match.
 */
using System.Text.Json;

namespace eMCPy.Mcp;

/// <summary>Erweitert den sicheren Startumfang ohne Ersetzung der vorhandenen Werkzeuge.</summary>
public sealed class AdvancedTools
{
    /// <summary>
    /// Kept for the object's lifetime and handed to every operation group on each call.
    /// </summary>
    private readonly EmbyServices services;

    public AdvancedTools(EmbyServices s) => services = s;

    public object Execute(string name, JsonElement arguments)
    {
        // Validation runs first, so no handler sees arguments until Validate has returned for this
        // name's schema.
        AdvancedSchemas.Validate(AdvancedSchemas.Get(name), arguments);
        var a = new ToolArgs(arguments);
        // All four groups are rebuilt on every call, though only the selected one is used.
        var library = new LibraryOperations(services);
        var manage = new ManagementOperations(services);
        var admin = new AdminOperations(services);
        var tv = new LiveTvOperations(services);
        // Names not listed here throw ToolInputException; item refresh and library scan share
        // Refresh, told apart by its boolean.
        return name switch
        {
            "emby_search_advanced" => library.Search(a),
            "emby_batch_details" => library.Batch(a),
            "emby_image_audit" => library.ImageAudit(a),
            "emby_image_review" => library.ImageReview(a),
            "emby_metadata_audit" => library.Metadata(a),
            "emby_track_audit" => library.Tracks(a),
            "emby_rating_audit" => library.Ratings(a),
            "emby_duplicate_candidates" => library.Duplicates(a),
            "emby_missing_episodes" => library.MissingEpisodes(a),
            "emby_library_changes" => library.Changes(a),
            "emby_inventory_snapshot" => manage.Snapshot(a),
            "emby_users" => manage.Users(),
            "emby_server_diagnostics" => manage.Diagnostics(),
            "emby_playback_diagnostics" => manage.Playback(a),
            "emby_set_rating" => manage.SetRating(a),
            "emby_set_played" => manage.Played(a),
            "emby_pause_session" => manage.Pause(a),
            "emby_refresh_item" => manage.Refresh(a, false),
            "emby_scan_library" => manage.Refresh(a, true),
            "emby_tasks" => admin.Tasks(a),
            "emby_run_task" => admin.RunTask(a),
            "emby_cancel_task" => admin.CancelTask(a),
            "emby_activity_log" => admin.Activity(a),
            "emby_server_log" => admin.ServerLog(a),
            "emby_plugins" => admin.Plugins(a),
            "emby_devices" => admin.Devices(a),
            "emby_storage" => admin.Storage(a),
            "emby_livetv_status" => tv.Status(),
            "emby_livetv_channels" => tv.ChannelList(a),
            "emby_livetv_guide" => tv.Guide(a),
            "emby_livetv_recordings" => tv.Recordings(),
            _ => throw new ToolInputException("Werkzeug ohne Implementierung.")
        };
    }
}
