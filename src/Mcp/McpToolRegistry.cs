/*
 * Answers Model Context Protocol requests sent as JSON-RPC 2.0 for an Emby plugin. HandleRequest
 * parses one request body and handles initialize, ping, tools/list and tools/call. It returns null
 * for notifications and for stray response messages, since those need no answer. Tool calls are
 * dispatched by name to the private Tool methods, SeriesInventory or AdvancedTools, which read the
 * Emby library, user and session managers through Plugin.Instance. A failed tool still produces a
 * normal result flagged isError, while protocol faults become JSON-RPC error objects; the caller
 * serializes whatever dictionary or object comes back.
 */
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;

namespace eMCPy.Mcp;

public class McpToolRegistry
{
    /// <summary>
    /// Used only when a tool call fails: advanced tools log a diagnostic code and the exception
    /// type, and other tools log the whole exception.
    /// </summary>
    private readonly ILogger _logger;
    /// <summary>
    /// Emby's serializer turns results from the built-in tools into JSON text; SeriesInventory and
    /// advanced-tool results use System.Text.Json instead.
    /// </summary>
    private readonly IJsonSerializer _json;
    /// <summary>
    /// The protocol versions this server accepts from a client; entry 0 is the reply whenever the
    /// client asks for a version not in this list or for none.
    /// </summary>
    public static readonly string[] SupportedProtocolVersions = { "2025-06-18", "2025-03-26", "2024-11-05" };

    public McpToolRegistry(ILogger logger, IJsonSerializer json) { _logger = logger; _json = json; }

    /// <summary>
    /// Each of these three properties reads Plugin.Instance afresh and is null before the plugin
    /// exists; the tools dereference them with !, so a null manager throws inside HandleToolCall
    /// and comes back as an isError result.
    /// </summary>
    private ISessionManager? Sessions => Plugin.Instance?.SessionManager;
    private ILibraryManager? Library => Plugin.Instance?.LibraryManager;
    private IUserManager? Users => Plugin.Instance?.UserManager;

    // ========================================================================
    // JSON-RPC 2.0
    // ========================================================================

    public object? HandleRequest(string body)
    {
        // The root is cloned because JsonDocument is disposed at the end of the using statement,
        // and elements of a disposed document can no longer be read.
        JsonElement req;
        try { using var doc = JsonDocument.Parse(body); req = doc.RootElement.Clone(); }
        catch (Exception ex) { return RpcError(default, -32700, "Parse error: " + ex.Message); }

        // A valid JSON array or scalar is answered as a parse error with a null id, just like
        // malformed text.
        if (req.ValueKind != JsonValueKind.Object)
            return RpcError(default, -32700, "Parse error: Request ist kein JSON-Objekt");

        // An id that is present but JSON null still counts as present, so the request gets an
        // answer and RpcResult writes "id": null.
        bool hasId = req.TryGetProperty("id", out var idProp);
        var id = hasId ? idProp.Clone() : default;
        // A method that is not a string is handled exactly like a missing method.
        string? method = req.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        // Params are used only when they are a JSON object; otherwise default (Undefined) is
        // passed on, and the helpers then read every argument as absent.
        bool hasParams = req.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object;

        if (method is null)
        {
            // Antwort-Nachrichten (result/error) ohne Anfrage ignorieren, alles andere ist ungültig.
            if (hasId && !req.TryGetProperty("result", out _) && !req.TryGetProperty("error", out _))
                return RpcError(id, -32600, "Invalid Request: method fehlt");
            // Messages with neither a method nor an id get no answer, and neither do response
            // messages (with result or error).
            return null;
        }
        // A request without an id is a notification and gets no reply, even when its method is
        // unknown or would fail.
        if (!hasId) return null; // Notification, kein Antwort nötig

        // Method names are matched case-sensitively; anything else gets error -32601 with the
        // unknown name in the message.
        return method switch
        {
            "initialize" => RpcResult(id, new
            {
                protocolVersion = NegotiateProtocolVersion(hasParams ? p : default),
                serverInfo = new { name = "eMCPy", version = GetVersion() },
                capabilities = new { tools = new { listChanged = false } }
            }),
            "ping" => RpcResult(id, new { }),
            "tools/list" => RpcResult(id, new { tools = GetToolDefinitions() }),
            "tools/call" => HandleToolCall(id, hasParams ? p : default),
            _ => RpcError(id, -32601, "Methode nicht gefunden: " + method)
        };
    }

    /// <summary>Beste vom Client angebotene Version, sonst älteste unterstützte.</summary>
    private static string NegotiateProtocolVersion(JsonElement p)
    {
        // Reads params.protocolVersion only when params is an object and the value is a string;
        // numbers or a missing key count as no request.
        string? requested = p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("protocolVersion", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
        // Exact, case-sensitive match against the list: a supported string is echoed back
        // unchanged, and anything else falls back to SupportedProtocolVersions[0].
        return requested is not null && Array.IndexOf(SupportedProtocolVersions, requested) >= 0
            ? requested : SupportedProtocolVersions[0];
    }

    /// <summary>
    /// Runs one tools/call. A missing name or an unknown name gives JSON-RPC error -32602. Any
    /// exception thrown by a tool is caught and turned into a successful JSON-RPC result whose
    /// content starts with "Fehler:" and whose isError is true.
    /// </summary>
    private object HandleToolCall(JsonElement id, JsonElement p)
    {
        string? name = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        // When arguments are missing or are not an object, args stays default. ArgString and
        // ArgInt then return null, so each tool falls back to its own defaults.
        var args = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object ? a : default;
        bool hasArgs = args.ValueKind == JsonValueKind.Object;

        try
        {
            // Names not matched above go to AdvancedTools when AdvancedSchemas knows them. If the
            // advanced services are not yet available, the thrown InvalidOperationException is
            // caught below and reaches the client only as the generic message with a diagnostic
            // code.
            object result = name switch
            {
                "emby_server_info" => ToolServerInfo(),
                "emby_search" => ToolSearch(hasArgs ? args : default),
                "emby_now_playing" => ToolNowPlaying(),
                "emby_series_inventory" => new SeriesInventory(Library!, Plugin.Instance?.DtoService).Execute(hasArgs ? args : default),
                // --- Item-Details & Codec-Info ---
                "emby_get_item" => ToolGetItem(hasArgs ? args : default),
                "emby_media_info" => ToolMediaInfo(hasArgs ? args : default),
                "emby_codec_inventory" => ToolCodecInventory(hasArgs ? args : default),
                "emby_find_by_codec" => ToolFindByCodec(hasArgs ? args : default),
                // --- Bilder ---
                "emby_item_images" => ToolItemImages(hasArgs ? args : default),
                "emby_image_url" => ToolImageUrl(hasArgs ? args : default),
                // --- Library-Zugriff ---
                "emby_library_stats" => ToolLibraryStats(),
                "emby_library_browse" => ToolLibraryBrowse(hasArgs ? args : default),
                "emby_library_folders" => ToolLibraryFolders(),
                "emby_recently_added" => ToolRecentlyAdded(hasArgs ? args : default),
                "emby_next_up" => ToolNextUp(hasArgs ? args : default),
                "emby_random" => ToolRandom(hasArgs ? args : default),
                "emby_top_rated" => ToolTopRated(hasArgs ? args : default),
                "emby_missing_metadata" => ToolMissingMetadata(hasArgs ? args : default),
                _ when AdvancedSchemas.IsKnown(name) =>
                    Plugin.Instance?.AdvancedServices is { } advancedServices
                        ? new AdvancedTools(advancedServices).Execute(name!, args)
                        : throw new InvalidOperationException("Emby-Dienste sind noch nicht bereit."),
                _ => null!
            };

            // Only the final discard arm yields null, so a null result means the name matched no
            // tool.
            if (result is null)
                return RpcError(id, -32602, "Unbekanntes Tool: " + name);

            // Fertige MCP-Inhalte direkt übernehmen
            if (result is McpContentResult content)
                return RpcResult(id, new { content = content.Content, isError = false });

            // Any other result is serialized to a single text content entry. SeriesInventory and
            // advanced tools go through System.Text.Json; every other tool goes through Emby's
            // IJsonSerializer.
            return RpcResult(id, new
            {
                content = new[] { new { type = "text", text = name == "emby_series_inventory" || AdvancedSchemas.IsKnown(name)
                    ? JsonSerializer.Serialize(result) : _json.SerializeToString(result) } },
                isError = false
            });
        }
        catch (Exception ex)
        {
            string message;
            // Exceptions from advanced tools are kept out of the reply. The log gets the tool
            // name, a diagnostic code and the exception type, and the client sees the same code,
            // so the two can be matched.
            if (AdvancedSchemas.IsKnown(name))
            {
                // The first 12 hex characters of a fresh GUID, without hyphens, form the
                // diagnostic code.
                var diagnostic = Guid.NewGuid().ToString("N")[..12];
                _logger.Error("[eMCPy] Tool-Fehler {0}, Diagnose {1}, Typ {2}", name!, diagnostic, ex.GetType().Name);
                // Only these two exception types pass their own message to the client; every other
                // exception is replaced by the generic text.
                message = ex is ToolInputException or ToolOperationException
                    ? ex.Message
                    : "Emby-Abfrage fehlgeschlagen. Diagnose: " + diagnostic;
            }
            else
            {
                // Built-in tools log the full exception and return its message as is, for example
                // "query ist erforderlich" from ToolSearch.
                _logger.ErrorException("[eMCPy] Tool-Fehler: " + name, ex);
                message = ex.Message;
            }

            // The error goes out as a normal result flagged isError rather than as a JSON-RPC
            // error object.
            return RpcResult(id, new
            {
                content = new[] { new { type = "text", text = "Fehler: " + message } },
                isError = true
            });
        }
    }

    // ========================================================================
    // Tool-Argument-Helfer
    // ========================================================================

    private static string? ArgString(JsonElement args, string key) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Reads an optional integer argument and returns null when it is missing or unusable, so
    /// callers apply a default with ??.
    /// </summary>
    private static int? ArgInt(JsonElement args, string key)
    {
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var v))
        {
            // TryGetInt32 rejects fractions and out-of-range values, so 3.5 or 3000000000 gives
            // null and the caller's default applies.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
            // Numeric strings are also accepted: "42" gives 42, while "abc" gives null.
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s;
        }
        return null;
    }

    // ========================================================================
    // Tool-Definitionen (MCP tools/list)
    // ========================================================================

    private List<object> GetToolDefinitions()
    {
        // Builds the tools/list payload anew on each call: the SeriesInventory definition, then
        // the built-in definitions written inline here, then the advanced definitions.
        // ToolServerInfo reports how many entries this list holds. Each name here must match an
        // arm in HandleToolCall; otherwise a listed tool returns "Unbekanntes Tool".
        var definitions = new List<object>
        {
            SeriesInventory.Definition,
            new
            {
                name = "emby_server_info",
                description = "Liefert Basis-Infos zum Emby-Server (Name, Plugin-Status, Benutzeranzahl).",
                inputSchema = new { type = "object", properties = new Dictionary<string, object>() }
            },
            new
            {
                name = "emby_search",
                description = "Sucht nach Titeln von Filmen, Serien (Series), Staffeln (Season), Episoden (Episode) oder Musik. Für vollständige Serienbestände emby_series_inventory verwenden.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        query = new { type = "string", description = "Suchbegriff im Titel (Emby SearchTerm)" },
                        type = new { type = "string", description = "Optional: Movie, Series (Serie), Season (Staffel), Episode (Folge), Audio, MusicAlbum, MusicArtist, Video, Photo – leer = alle Typen" }
                    },
                    required = new[] { "query" }
                }
            },
            new
            {
                name = "emby_now_playing",
                description = "Listet alle aktuell abspielenden Sessions (wer sieht gerade was).",
                inputSchema = new { type = "object", properties = new Dictionary<string, object>() }
            },
            new
            {
                name = "emby_get_item",
                description = "Holt Details zu einem einzelnen Item per Item-ID (GUID oder numerische Emby-ID als String).",
                inputSchema = new
                {
                    type = "object",
                    properties = new { id = new { type = "string", description = "Item-ID als GUID oder numerische Emby-ID (String)" } },
                    required = new[] { "id" }
                }
            },
            new
            {
                name = "emby_media_info",
                description = "Liefert technische Details (Codec) eines Items: Video-/Audio-Codec, Auflösung, Bitrate, Profile, Level, Container, Audio-Sprachen, Untertitel.",
                inputSchema = new
                {
                    type = "object",
                    properties = new { id = new { type = "string", description = "Item-ID als GUID oder numerische Emby-ID (String)" } },
                    required = new[] { "id" }
                }
            },
            new
            {
                name = "emby_codec_inventory",
                description = "Scannt die Mediathek und zählt Items pro Video-Codec (H264, H265, …) und Audio-Codec (AAC, AC3, …).",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        type = new { type = "string", description = "Optional: Movie, Series (Serie), Season (Staffel), Episode (Folge), Audio, MusicAlbum, MusicArtist, Video, Photo – leer = alle" },
                        limit = new { type = "integer", description = "Max. Items zu scannen (Default 500, 0 = alle)" }
                    }
                }
            },
            new
            {
                name = "emby_find_by_codec",
                description = "Findet alle Items mit einem bestimmten Video- oder Audio-Codec (z. B. 'hevc' für H265, 'h264', 'ac3', 'dts').",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        codec = new { type = "string", description = "Codec-Name (z. B. h264, hevc, av1, aac, ac3, dts)" },
                        kind = new { type = "string", description = "video (Default) oder audio" },
                        type = new { type = "string", description = "Optional: Movie, Series (Serie), Season (Staffel), Episode (Folge), Audio, MusicAlbum, MusicArtist" },
                        limit = new { type = "integer", description = "Max. Ergebnisse (Default 50)" }
                    },
                    required = new[] { "codec" }
                }
            },
            new
            {
                name = "emby_item_images",
                description = "Listet alle verfügbaren Bilder/Cover eines Items (Primary, Backdrop, Logo, Banner, Art, Box, …) mit Größe und URL.",
                inputSchema = new
                {
                    type = "object",
                    properties = new { id = new { type = "string", description = "Item-ID als GUID oder numerische Emby-ID (String)" } },
                    required = new[] { "id" }
                }
            },
            new
            {
                name = "emby_image_url",
                description = "Liefert die direkte URL zu einem bestimmten Bild eines Items (z. B. Poster, Backdrop, Logo).",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        id = new { type = "string", description = "Item-ID als GUID oder numerische Emby-ID (String)" },
                        imageType = new { type = "string", description = "Bildtyp: Primary, Backdrop, Logo, Banner, Art, Box, Thumb, Disc (Default: Primary)" },
                        maxWidth = new { type = "integer", description = "Optionale Breite in Pixeln" },
                        maxHeight = new { type = "integer", description = "Optionale Höhe in Pixeln" }
                    },
                    required = new[] { "id" }
                }
            },
            new
            {
                name = "emby_library_stats",
                description = "Liefert Statistiken zur Mediathek: Anzahl Items pro Typ (Filme, Serien, Musik, Fotos) und Gesamtzahl.",
                inputSchema = new { type = "object", properties = new Dictionary<string, object>() }
            },
            new
            {
                name = "emby_library_browse",
                description = "Durchsucht die Mediathek nach Typ (Movie, Series (Serie), Season (Staffel), Episode (Folge), MusicAlbum, MusicArtist, Audio, Video, Photo) mit Pagination.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        type = new { type = "string", description = "Item-Typ: Movie, Series (Serie), Season (Staffel), Episode (Folge), MusicAlbum, MusicArtist, Audio, Video, Photo (Default: Movie)" },
                        start = new { type = "integer", description = "Startindex (Default 0)" },
                        limit = new { type = "integer", description = "Anzahl Ergebnisse (Default 20, max 100)" },
                        sortBy = new { type = "string", description = "Sortierung: Name, DateCreated, DateModified, PremiereDate, CommunityRating (Default: Name)" }
                    }
                }
            },
            new
            {
                name = "emby_library_folders",
                description = "Listet die Top-Level-Bibliotheken (z. B. Filme, Serien, Musik) mit Typ und Item-Anzahl.",
                inputSchema = new { type = "object", properties = new Dictionary<string, object>() }
            },
            new
            {
                name = "emby_recently_added",
                description = "Listet die zuletzt hinzugefügten Items der Mediathek.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        type = new { type = "string", description = "Optional: Movie, Series (Serie), Season (Staffel), Episode (Folge), Audio, MusicAlbum, MusicArtist, Video, Photo – leer = alle" },
                        limit = new { type = "integer", description = "Anzahl (Default 20)" }
                    }
                }
            },
            new
            {
                name = "emby_next_up",
                description = "Listet die nächsten Episoden, die als Nächstes anstehen (Fortsetzen).",
                inputSchema = new
                {
                    type = "object",
                    properties = new { limit = new { type = "integer", description = "Anzahl (Default 20)" } }
                }
            },
            new
            {
                name = "emby_random",
                description = "Liefert ein zufälliges Item eines Typs (z. B. für 'Spiel mir einen zufälligen Film').",
                inputSchema = new
                {
                    type = "object",
                    properties = new { type = new { type = "string", description = "Item-Typ: Movie, Series (Serie), Season (Staffel), Episode (Folge), MusicAlbum, Audio, Video (Default: Movie)" } }
                }
            },
            new
            {
                name = "emby_top_rated",
                description = "Listet die bestbewerteten Items (Community-Rating) eines Typs.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        type = new { type = "string", description = "Item-Typ: Movie, Series (Serie), Season (Staffel), Episode (Folge), MusicAlbum (Default: Movie)" },
                        limit = new { type = "integer", description = "Anzahl (Default 20)" }
                    }
                }
            },
            new
            {
                name = "emby_missing_metadata",
                description = "Findet Items ohne primäres Bild (Poster/Cover) – nützlich für Wartung.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        type = new { type = "string", description = "Optional: Movie, Series (Serie), Season (Staffel), Episode (Folge), Audio, MusicAlbum, MusicArtist, Video, Photo – leer = alle" },
                        limit = new { type = "integer", description = "Max. Ergebnisse (Default 50)" }
                    }
                }
            }
        };
        // Advanced definitions are appended after the built-in ones, so they always appear last in
        // tools/list.
        definitions.AddRange(AdvancedSchemas.Definitions());
        return definitions;
    }

    // ========================================================================
    // Helfer
    // ========================================================================

    private string GetVersion() =>
        typeof(McpToolRegistry).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Externe Server-URL: aus der Konfiguration, sonst LAN-IP mit dem echten Emby-HTTP-Port.</summary>
    private string GetServerUrl()
    {
        // Builds the base URL for image links from the first source that yields one, in this
        // order: the configured ServerUrl, a host IPv4 address plus the Emby HTTP port, the app
        // host's local API URL, and finally localhost.
        var config = Plugin.Instance?.Configuration;
        if (config is not null && !string.IsNullOrWhiteSpace(config.ServerUrl))
            return config.ServerUrl.TrimEnd('/');

        var appHost = Plugin.Instance?.ServerAppHost;
        // When no app host is available, port 8096 is used both for the IP-based URL and for the
        // localhost fallback.
        int httpPort = appHost?.HttpPort ?? 8096;

        // 1) Erste nicht-Loopback-, nicht-Docker-IPv4 des Hosts (bevorzugt private LAN-Bereiche)
        try
        {
            // Collects the IPv4 addresses of interfaces that are up and not loopback, and drops
            // any address starting with "127.".
            var candidates = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                          && ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Where(ua => ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(ua => ua.Address.ToString())
                .Where(ip => !ip.StartsWith("127."))
                .ToList();

            // Docker-Bridge-Netze ausschließen, privates LAN bevorzugen (192.168.x).
            string? lanIp = candidates.FirstOrDefault(ip =>
                !ip.StartsWith("172.17.") && !ip.StartsWith("172.18.") && !ip.StartsWith("172.19.") &&
                !ip.StartsWith("172.20.") && !ip.StartsWith("172.21.") && !ip.StartsWith("172.22.") &&
                !ip.StartsWith("172.23.") && !ip.StartsWith("172.24.") && !ip.StartsWith("172.25.") &&
                !ip.StartsWith("172.26.") && !ip.StartsWith("172.27.") && !ip.StartsWith("172.28.") &&
                !ip.StartsWith("172.29.") && !ip.StartsWith("172.30.") && !ip.StartsWith("172.31.") &&
                !ip.StartsWith("10.")); // auch 10.x (häufig Docker-Bridge) ausschließen
            // Fallback: falls nur Docker-IPs vorhanden sind, nimm die erste verfügbare
            if (lanIp is null) lanIp = candidates.FirstOrDefault();

            if (!string.IsNullOrEmpty(lanIp))
                return $"http://{lanIp}:{httpPort}";
        }
        catch { }

        // 2) Emby-API-URL aus dem ServerApplicationHost
        try
        {
            // An exception while listing the interfaces is swallowed, so the code moves on to this
            // step.
            if (appHost is not null)
            {
                var apiUrl = appHost.GetLocalApiUrl();
                if (!string.IsNullOrEmpty(apiUrl))
                    return apiUrl.TrimEnd('/');
            }
        }
        catch { }

        // Reached only when every earlier source is empty or throws.
        return $"http://localhost:{httpPort}";
    }

    /// <summary>Erste vorhandene Benutzer-ID (GUID).</summary>
    private Guid? GetFirstUserId()
    {
        // Returns the id of the first user in the list order that GetUserList returns. It returns
        // null when there are no users or the call throws, including when the user manager is not
        // yet available.
        try
        {
            var users = Users!.GetUserList(new UserQuery());
            if (users is not null && users.Length > 0)
                return users[0].Id;
        }
        catch { }
        return null;
    }

    /// <summary>Löst ein Item anhand einer String-ID auf (GUID oder numerische Emby-ID).</summary>
    private BaseItem? ResolveItem(string id)
    {
        // Null or empty input yields null, so tools that pass id! with a missing argument report
        // "Item nicht gefunden" instead of crashing.
        if (string.IsNullOrEmpty(id)) return null;
        // The string is tried first as a GUID and then as a positive 64-bit number; "0", negative
        // numbers and other text give null.
        if (Guid.TryParse(id, out var guid))
            return Library!.GetItemById(guid);
        if (long.TryParse(id, out var longId) && longId > 0)
            return Library!.GetItemById(longId);
        return null;
    }

    /// <summary>Parst einen ImageType-String (case-insensitiv).</summary>
    private ImageType ParseImageType(string? s)
    {
        // Missing input, or a name that matches no ImageType member ignoring case, falls back to
        // Primary, so "backdrop" gives Backdrop and "poster" gives Primary.
        if (string.IsNullOrEmpty(s)) return ImageType.Primary;
        try { return (ImageType)Enum.Parse(typeof(ImageType), s, ignoreCase: true); }
        catch { return ImageType.Primary; }
    }

    /// <summary>
    /// Builds the compact item record shared by most tools. Id, name, type and mediaType are always
    /// present; every other key is added only when the item has that value, so clients must treat
    /// the rest as optional.
    /// </summary>
    private static object ItemSummary(BaseItem item)
    {
        var dict = new Dictionary<string, object?>
        {
            ["id"] = item.Id.ToString(),
            ["name"] = item.Name,
            ["type"] = item.GetType().Name,
            ["mediaType"] = item.MediaType
        };
        if (item.ProductionYear.HasValue) dict["year"] = item.ProductionYear.Value;
        if (item.CommunityRating.HasValue) dict["communityRating"] = item.CommunityRating.Value;
        // Whole minutes, rounded down: 54,000,000,000 ticks give 90, and a runtime of 95.9 minutes
        // gives 95.
        if (item.RunTimeTicks.HasValue) dict["runtimeMinutes"] = (int)(item.RunTimeTicks.Value / TimeSpan.TicksPerMinute);
        // Long overviews are cut to their first 200 characters plus an ellipsis, for 201
        // characters in all.
        if (item.Overview is not null) dict["overview"] = item.Overview.Length > 200 ? item.Overview.Substring(0, 200) + "…" : item.Overview;
        if (item.Genres is { Length: > 0 }) dict["genres"] = item.Genres;
        if (item.Studios is { Length: > 0 }) dict["studios"] = item.Studios;
        if (item.OfficialRating is not null) dict["officialRating"] = item.OfficialRating;
        return dict;
    }

    /// <summary>
    /// Builds the per-stream record used by ToolMediaInfo. Type, codec and index are always set,
    /// and the other keys appear only when the stream has a value.
    /// </summary>
    private static object StreamSummary(MediaStream s)
    {
        var d = new Dictionary<string, object?>
        {
            ["type"] = s.Type.ToString(),
            ["codec"] = s.Codec,
            ["index"] = s.Index
        };
        if (s.Width.HasValue) d["width"] = s.Width.Value;
        if (s.Height.HasValue) d["height"] = s.Height.Value;
        if (s.BitRate.HasValue) d["bitrate"] = s.BitRate.Value;
        if (s.Profile is not null) d["profile"] = s.Profile;
        if (s.Level.HasValue) d["level"] = s.Level.Value;
        if (s.Language is not null) d["language"] = s.Language;
        if (s.Channels.HasValue) d["channels"] = s.Channels.Value;
        if (s.SampleRate.HasValue) d["sampleRate"] = s.SampleRate.Value;
        if (s.DisplayTitle is not null) d["displayTitle"] = s.DisplayTitle;
        // The two flags are written only when true, so a missing key means false.
        if (s.IsDefault) d["isDefault"] = true;
        if (s.IsForced) d["isForced"] = true;
        return d;
    }

    // ========================================================================
    // Tools
    // ========================================================================

    private object ToolServerInfo()
    {
        var config = Plugin.Instance?.Configuration;
        // Reports configuration defaults of false and port 8097 when the plugin configuration is
        // unavailable. The tools count is the current length of the tools/list payload.
        return new
        {
            serverName = "Emby",
            embyVersion = Plugin.Instance?.ServerAppHost?.ApplicationVersion?.ToString(),
            pluginName = "eMCPy",
            pluginVersion = GetVersion(),
            mcpEnabled = config?.EnableMcpServer ?? false,
            mcpPort = config?.McpPort ?? 8097,
            userCount = Users!.GetUserCount(new UserQuery()),
            tools = GetToolDefinitions().Count
        };
    }

    /// <summary>
    /// Title search capped at 20 items. The total is the full match count that the library reports,
    /// so it can exceed the number of items returned.
    /// </summary>
    private object ToolSearch(JsonElement args)
    {
        var query = ArgString(args, "query");
        if (string.IsNullOrEmpty(query)) throw new ArgumentException("query ist erforderlich");
        var type = ArgString(args, "type");

        var iq = new InternalItemsQuery
        {
            SearchTerm = query,
            Recursive = true,
            Limit = 20
        };
        // The type string is passed to Emby unchecked; an empty string means all types.
        if (!string.IsNullOrEmpty(type)) iq.IncludeItemTypes = new[] { type! };

        var result = Library!.GetItemsResult(iq);
        return new
        {
            query,
            total = result.TotalRecordCount,
            items = result.Items.Select(ItemSummary).ToArray()
        };
    }

    private object ToolNowPlaying()
    {
        var all = Sessions!.Sessions;
        // Lists only sessions whose play state is known, not paused, and past position zero. A
        // session with no PlayState compares null to false and is left out, so every entry has
        // isPaused false. positionSeconds is rounded down, so 125,000,000 ticks give 12.
        var nowPlaying = all
            .Where(s => s.PlayState?.IsPaused == false && (s.PlayState?.PositionTicks ?? 0) > 0)
            .Select(s => new
            {
                sessionName = s.Client,
                deviceName = s.DeviceName,
                userName = s.UserName,
                nowPlaying = s.NowPlayingItem?.Name,
                nowPlayingType = s.NowPlayingItem?.GetType().Name,
                positionSeconds = (int)((s.PlayState?.PositionTicks ?? 0) / TimeSpan.TicksPerSecond),
                isPaused = s.PlayState?.IsPaused ?? false
            })
            .ToArray();
        return new { activeSessions = nowPlaying.Length, sessions = nowPlaying };
    }

    // ========================================================================
    // Tools: Item-Details & Codec-Info
    // ========================================================================

    /// <summary>Holt ein Item per ID und liefert Details.</summary>
    private object ToolGetItem(JsonElement args)
    {
        var id = ArgString(args, "id");
        // A missing id is passed as null, and ResolveItem turns that into null, which leads to the
        // "not found" error below.
        var item = ResolveItem(id!);
        if (item is null) throw new ArgumentException("Item nicht gefunden: " + id);

        var result = ItemSummary(item);
        // ItemSummary always returns this dictionary type, so the extra fields below are added to
        // the same record.
        if (result is Dictionary<string, object?> dict)
        {
            if (item.ProviderIds is not null && item.ProviderIds.Count > 0)
            {
                var providers = new Dictionary<string, string>();
                foreach (var kv in item.ProviderIds)
                    providers[kv.Key] = kv.Value;
                dict["providerIds"] = providers;
            }
            if (item.Path is not null) dict["path"] = item.Path;
            // Dates that were never set (DateTime default) are left out; the ones present are
            // written as year-month-day without time.
            if (item.DateCreated != default) dict["dateCreated"] = item.DateCreated.ToString("yyyy-MM-dd");
            if (item.DateModified != default) dict["dateModified"] = item.DateModified.ToString("yyyy-MM-dd");
        }
        return result;
    }

    /// <summary>Liefert technische Medien-Details (Codec, Auflösung, Bitrate …) eines Items.</summary>
    private object ToolMediaInfo(JsonElement args)
    {
        var id = ArgString(args, "id");
        var item = ResolveItem(id!);
        if (item is null) throw new ArgumentException("Item nicht gefunden: " + id);

        // Einzelne Media-Streams (universell für Video/Audio/… verfügbar)
        List<MediaStream>? streams;
        // If reading the streams fails, the tool still answers and treats the item as having no
        // streams, so each stream array is empty rather than null.
        try { streams = item.GetMediaStreams(); }
        catch { streams = null; }
        streams ??= new List<MediaStream>();

        var videoStreams = streams.Where(s => s.Type == MediaStreamType.Video).Select(StreamSummary).ToArray();
        var audioStreams = streams.Where(s => s.Type == MediaStreamType.Audio).Select(StreamSummary).ToArray();
        var subtitleStreams = streams.Where(s => s.Type == MediaStreamType.Subtitle).Select(StreamSummary).ToArray();
        var imageStreams = streams.Where(s => s.Type == MediaStreamType.EmbeddedImage).Select(StreamSummary).ToArray();

        // Media-Quellen (Container, Bitrate pro Quelle)
        object? sources = null;
        // Media sources are optional too: when there are none or the call throws, mediaSources is
        // null in the result.
        try
        {
            var mediaSources = item.GetMediaSources(false, false, null);
            if (mediaSources is not null && mediaSources.Count > 0)
            {
                sources = mediaSources.Select(ms => new
                {
                    id = ms.Id,
                    container = ms.Container,
                    bitrate = ms.Bitrate,
                    isRemote = ms.IsRemote,
                    videoStream = ms.VideoStream is not null ? new { codec = ms.VideoStream.Codec, width = ms.VideoStream.Width, height = ms.VideoStream.Height, profile = ms.VideoStream.Profile, level = ms.VideoStream.Level } : null,
                    defaultAudioStream = ms.DefaultAudioStream is not null ? new { codec = ms.DefaultAudioStream.Codec, language = ms.DefaultAudioStream.Language, channels = ms.DefaultAudioStream.Channels } : null
                }).ToArray();
            }
        }
        catch { }

        return new
        {
            id = item.Id.ToString(),
            name = item.Name,
            type = item.GetType().Name,
            mediaType = item.MediaType,
            path = item.Path,
            videoStreams,
            audioStreams,
            subtitleStreams,
            imageStreams,
            mediaSources = sources
        };
    }

    /// <summary>Inventar: wie viele Items pro Video- und Audio-Codec in der Mediathek.</summary>
    private object ToolCodecInventory(JsonElement args)
    {
        var type = ArgString(args, "type");
        // Default scan size is 500. A limit of 0 or below leaves the query without a limit, and
        // scannedItems then reads "alle".
        var limitArg = ArgInt(args, "limit") ?? 500;

        var query = new InternalItemsQuery { Recursive = true };
        if (!string.IsNullOrEmpty(type)) query.IncludeItemTypes = new[] { type! };
        if (limitArg > 0) query.Limit = limitArg;

        // CancellationToken akzeptiert der Emby-Manager; eines ohne Cancel übergeben
        var ct = System.Threading.CancellationToken.None;
        // Both codec lists come from the same query object, so the type filter and the limit apply
        // to each of them.
        var videoCodecs = Library!.GetVideoCodecs(query, ct);
        var audioCodecs = Library.GetAudioCodecs(query, ct);

        return new
        {
            scannedItems = limitArg > 0 ? limitArg.ToString() : "alle",
            videoCodecs = videoCodecs.Items,
            audioCodecs = audioCodecs.Items,
            videoCodecCount = videoCodecs.TotalRecordCount,
            audioCodecCount = audioCodecs.TotalRecordCount
        };
    }

    /// <summary>Findet Items nach Video- oder Audio-Codec (InternalItemsQuery.VideoCodecs/AudioCodecs).</summary>
    private object ToolFindByCodec(JsonElement args)
    {
        var codec = ArgString(args, "codec");
        if (string.IsNullOrEmpty(codec)) throw new ArgumentException("codec ist erforderlich");
        // Any kind other than "audio", ignoring case, searches the video codecs, including
        // misspelled values.
        var kind = ArgString(args, "kind") ?? "video";
        var type = ArgString(args, "type");
        // Default limit 50, passed to the query as given with no upper cap, unlike library_browse.
        var limit = ArgInt(args, "limit") ?? 50;

        var iq = new InternalItemsQuery { Recursive = true, Limit = limit };
        if (!string.IsNullOrEmpty(type)) iq.IncludeItemTypes = new[] { type! };
        if (kind.Equals("audio", StringComparison.OrdinalIgnoreCase))
            iq.AudioCodecs = new[] { codec! };
        else
            iq.VideoCodecs = new[] { codec! };

        var result = Library!.GetItemsResult(iq);
        return new
        {
            codec,
            kind,
            total = result.TotalRecordCount,
            items = result.Items.Select(ItemSummary).ToArray()
        };
    }

    // ========================================================================
    // Tools: Bilder, Library-Zugriff
    // ========================================================================

    /// <summary>Listet alle verfügbaren Bilder/Cover eines Items.</summary>
    private object ToolItemImages(JsonElement args)
    {
        var id = ArgString(args, "id");
        var item = ResolveItem(id!);
        if (item is null) throw new ArgumentException("Item nicht gefunden: " + id);

        var serverUrl = GetServerUrl();
        // A missing ImageInfos array counts as empty, and null entries are skipped before each
        // image is described.
        var images = (item.ImageInfos ?? Array.Empty<ItemImageInfo>())
            .Where(i => i is not null)
            .Select(i =>
            {
                var d = new Dictionary<string, object?>
                {
                    ["type"] = i.Type.ToString(),
                    ["width"] = i.Width,
                    ["height"] = i.Height,
                    ["isLocalFile"] = i.IsLocalFile
                };
                try
                {
                    // Each image URL asks for at most 1000 by 1000 pixels. A URL that fails or
                    // comes back empty only drops the url key for that image.
                    var opts = new ApiImageOptions { MaxWidth = 1000, MaxHeight = 1000 };
                    // The index is the image's position among images of the same type. With
                    // ImageInfos [Primary, Backdrop, Backdrop], the second backdrop gets index 1
                    // and the primary gets 0.
                    var imgUrl = item.GetApiImageUrl(i, Array.IndexOf(Array.FindAll(item.ImageInfos!, x => x?.Type == i.Type), i), opts, serverUrl);
                    if (!string.IsNullOrEmpty(imgUrl))
                        d["url"] = imgUrl;
                }
                catch { }
                return d;
            })
            .ToArray();

        return new
        {
            id = item.Id.ToString(),
            name = item.Name,
            imageCount = images.Length,
            images
        };
    }

    /// <summary>Liefert die direkte URL zu einem bestimmten Bild.</summary>
    private object ToolImageUrl(JsonElement args)
    {
        var id = ArgString(args, "id");
        var item = ResolveItem(id!);
        if (item is null) throw new ArgumentException("Item nicht gefunden: " + id);

        // The raw argument string is echoed back in the result, even when ParseImageType had to
        // fall back to Primary.
        var imageTypeStr = ArgString(args, "imageType") ?? "Primary";
        var imageType = ParseImageType(imageTypeStr);
        var maxWidth = ArgInt(args, "maxWidth") ?? 1000;
        var maxHeight = ArgInt(args, "maxHeight") ?? 1000;

        // Only the first image of the requested type is used, and the URL below is requested with
        // index 0 to match it.
        var imageInfo = item.ImageInfos?.FirstOrDefault(i => i.Type == imageType);
        if (imageInfo is null)
        {
            var available = item.ImageInfos?.Select(i => i.Type.ToString()) ?? Array.Empty<string>();
            // The error lists the types the item does have, so a client can retry with one of
            // them.
            throw new ArgumentException($"Kein Bild vom Typ '{imageTypeStr}' für dieses Item gefunden. Verfügbare: {string.Join(", ", available)}");
        }

        var serverUrl = GetServerUrl();
        var opts = new ApiImageOptions { MaxWidth = maxWidth, MaxHeight = maxHeight };
        var url = item.GetApiImageUrl(imageInfo, 0, opts, serverUrl);

        return new
        {
            id = item.Id.ToString(),
            name = item.Name,
            imageType = imageTypeStr,
            width = imageInfo.Width,
            height = imageInfo.Height,
            url
        };
    }

    /// <summary>Statistiken: Anzahl Items pro Typ in der gesamten Mediathek.</summary>
    private object ToolLibraryStats()
    {
        // Counts items for each fixed type name and sums the counts. A type whose query throws is
        // skipped and adds nothing to the total. Types with zero items are left out of byType.
        var types = new[] { "Movie", "Series", "Season", "Episode", "MusicAlbum", "MusicArtist", "Audio", "Video", "Photo" };
        var entries = new List<object>();
        var total = 0;

        foreach (var t in types)
        {
            // Limit 0 is passed because only TotalRecordCount is read; the returned items are
            // never used.
            var query = new InternalItemsQuery { IncludeItemTypes = new[] { t }, Recursive = true, Limit = 0 };
            try
            {
                var result = Library!.GetItemsResult(query);
                total += result.TotalRecordCount;
                if (result.TotalRecordCount > 0)
                    entries.Add(new { type = t, count = result.TotalRecordCount });
            }
            catch { }
        }

        return new { totalItems = total, byType = entries };
    }

    /// <summary>Durchsucht die Mediathek nach Typ mit Pagination.</summary>
    private object ToolLibraryBrowse(JsonElement args)
    {
        // Defaults: type Movie, start 0, limit 20, sort by Name.
        var type = ArgString(args, "type") ?? "Movie";
        var start = ArgInt(args, "start") ?? 0;
        // The limit is capped at 100 but has no lower bound: 250 becomes 100, and the capped value
        // is echoed back as limit.
        var limit = Math.Min(ArgInt(args, "limit") ?? 20, 100);
        var sortByArg = ArgString(args, "sortBy") ?? "Name";

        var query = new InternalItemsQuery
        {
            IncludeItemTypes = new[] { type },
            Recursive = true,
            StartIndex = start,
            Limit = limit
        };

        // Matching is case-sensitive. "Name", any unknown value and lowercase forms such as
        // "datecreated" all sort by SortName.
        var sortBy = sortByArg switch
        {
            "DateCreated" => "DateCreated",
            "DateModified" => "DateModified",
            "PremiereDate" => "PremiereDate",
            "CommunityRating" => "CommunityRating",
            _ => "SortName"
        };
        // Always ascending, so CommunityRating lists the lowest-rated items first; the top_rated
        // tool sorts descending instead.
        query.OrderBy = new[] { (sortBy, MediaBrowser.Model.Entities.SortOrder.Ascending) };

        var result = Library!.GetItemsResult(query);
        return new
        {
            type,
            start,
            limit,
            total = result.TotalRecordCount,
            items = result.Items.Select(ItemSummary).ToArray()
        };
    }

    /// <summary>Listet Top-Level-Bibliotheken (Virtual Folders).</summary>
    private object ToolLibraryFolders()
    {
        // Lists the library's virtual folders, copying name, collection type, ids and locations as
        // Emby reports them.
        var folders = Library!.GetVirtualFolders();
        return new
        {
            count = folders.Count,
            folders = folders.Select(f => new
            {
                name = f.Name,
                collectionType = f.CollectionType,
                itemId = f.ItemId,
                guid = f.Guid,
                locations = f.Locations
            }).ToArray()
        };
    }

    /// <summary>Zuletzt hinzugefügte Items.</summary>
    private object ToolRecentlyAdded(JsonElement args)
    {
        var type = ArgString(args, "type");
        var limit = ArgInt(args, "limit") ?? 20;

        // Newest first by creation date, limit 20 unless given. Without a type, items of every
        // type are included.
        var query = new InternalItemsQuery
        {
            Recursive = true,
            Limit = limit,
            OrderBy = new[] { ("DateCreated", MediaBrowser.Model.Entities.SortOrder.Descending) }
        };
        if (!string.IsNullOrEmpty(type)) query.IncludeItemTypes = new[] { type! };

        var result = Library!.GetItemsResult(query);
        return new
        {
            limit,
            total = result.TotalRecordCount,
            items = result.Items.Select(ItemSummary).ToArray()
        };
    }

    /// <summary>Nächste Episoden (Fortsetzen-Liste).</summary>
    private object ToolNextUp(JsonElement args)
    {
        // Next-up items are asked for on behalf of the first user in the user list, not the user
        // who sent the request.
        var limit = ArgInt(args, "limit") ?? 20;

        var firstUserId = GetFirstUserId();

        var query = new InternalItemsQuery
        {
            IsNextUpQuery = true,
            Limit = limit
        };

        // If no user can be found, the query runs with no user set.
        if (firstUserId.HasValue)
        {
            var user = Users!.GetUserById(firstUserId.Value);
            if (user is not null)
                query.User = user;
        }

        var result = Library!.GetItemsResult(query);
        return new
        {
            limit,
            total = result.TotalRecordCount,
            items = result.Items.Select(ItemSummary).ToArray()
        };
    }

    /// <summary>Ein zufälliges Item eines Typs.</summary>
    private object ToolRandom(JsonElement args)
    {
        // A new random seed between 1 and 99,999 is drawn on each call, and only one item is
        // requested, so repeated calls can return different items.
        var type = ArgString(args, "type") ?? "Movie";
        var query = new InternalItemsQuery
        {
            IncludeItemTypes = new[] { type },
            Recursive = true,
            Limit = 1,
            RandomSeed = new System.Random().Next(1, 100000)
        };

        var result = Library!.GetItemsResult(query);
        // No match is not treated as an error: the tool returns a plain message object instead of
        // an item record.
        if (result.Items.Length == 0)
            return new { message = $"Kein Item vom Typ '{type}' gefunden." };

        return ItemSummary(result.Items[0]);
    }

    /// <summary>Bestbewertete Items eines Typs.</summary>
    private object ToolTopRated(JsonElement args)
    {
        var type = ArgString(args, "type") ?? "Movie";
        var limit = ArgInt(args, "limit") ?? 20;

        // Highest CommunityRating first, Movie and 20 unless given.
        var query = new InternalItemsQuery
        {
            IncludeItemTypes = new[] { type },
            Recursive = true,
            Limit = limit,
            OrderBy = new[] { ("CommunityRating", MediaBrowser.Model.Entities.SortOrder.Descending) }
        };

        var result = Library!.GetItemsResult(query);
        return new
        {
            type,
            limit,
            total = result.TotalRecordCount,
            items = result.Items.Select(ItemSummary).ToArray()
        };
    }

    /// <summary>Items ohne primäres Bild (Maintenance).</summary>
    private object ToolMissingMetadata(JsonElement args)
    {
        var type = ArgString(args, "type");
        var limit = ArgInt(args, "limit") ?? 50;

        // The query has no limit, so every item of the type, or every item of all types, is loaded
        // before filtering.
        var query = new InternalItemsQuery { Recursive = true };
        if (!string.IsNullOrEmpty(type)) query.IncludeItemTypes = new[] { type! };

        // Limit is applied after the image filter, so every item is checked. For example, with
        // limit 50, all items are scanned, and missingCount is at most 50.
        var result = Library!.GetItemsResult(query);

        // Items ohne primäres Bild filtern
        var withoutImages = result.Items
            .Where(i => i.ImageInfos is null || !i.ImageInfos.Any(ii => ii.Type == ImageType.Primary))
            .Take(limit)
            .Select(ItemSummary)
            .ToArray();

        // scanned is the number of items loaded, which is usually far larger than missingCount.
        return new
        {
            scanned = result.Items.Length,
            missingCount = withoutImages.Length,
            items = withoutImages
        };
    }

    // ========================================================================
    // Hilfsmethoden
    // ========================================================================

    private static object RpcResult(JsonElement id, object result)
    {
        // Builds a JSON-RPC success envelope. The id key is left out only when the id is
        // Undefined, which HandleRequest never passes because it answers only requests that carry
        // an id.
        var resp = new Dictionary<string, object?>
        {
            ["jsonrpc"] = "2.0",
            ["result"] = result
        };
        // An id that was sent as JSON null has kind Null, not Undefined, so it is written as "id":
        // null.
        if (id.ValueKind != JsonValueKind.Undefined)
            resp["id"] = IdValue(id);
        return resp;
    }

    /// <summary>
    /// Turns the request id into a plain value for the response. Strings stay strings. Numbers
    /// become long when they fit, so 7 gives 7L, then decimal when they fit there, so 1.5 gives
    /// 1.5m, and double otherwise. Any other kind, including Undefined, gives null.
    /// </summary>
    public static object? IdValue(JsonElement id) => id.ValueKind switch
    {
        JsonValueKind.String => id.GetString(),
        JsonValueKind.Number => id.TryGetInt64(out var l) ? (object)l : id.TryGetDecimal(out var d) ? d : id.GetDouble(),
        _ => null
    };

    /// <summary>
    /// Unlike RpcResult, the id key is always written, as null when the request id was missing or
    /// unreadable, as for parse errors.
    /// </summary>
    private static object RpcError(JsonElement id, int code, string message)
    {
        return new Dictionary<string, object?>
        {
            ["jsonrpc"] = "2.0",
            ["error"] = new { code, message },
            ["id"] = IdValue(id)
        };
    }
}
