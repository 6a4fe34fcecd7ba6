/*
 * Builds a fixed catalog of tool definitions and checks incoming JSON arguments against them. Each
 * definition is an anonymous object with a name, a description, a JSON-Schema-like inputSchema and
 * read-only/destructive hints. BuildDefinitions runs once during type initialization, and its list
 * is cached and indexed by name. Callers look a definition up with IsKnown or Get and pass it,
 * together with the raw arguments, to Validate. Validate serializes the definition back to JSON
 * and checks object shape, required keys, unknown keys, then per-value type, length, enum, range
 * and list rules. Each rejection raised here is a ToolInputException whose German message names
 * the offending key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace eMCPy.Mcp;

/// <summary>
/// Holds no per-call state: the definition list and the name index are set once during type
/// initialization and are only read afterwards.
/// </summary>
public static class AdvancedSchemas
{
    /// <summary>
    /// Built once during static initialization and shared by every lookup. It must stay declared
    /// above ByName, because static field initializers run in textual order and ByName reads
    /// Cached.
    /// </summary>
    private static readonly List<object> Cached = BuildDefinitions();
    /// <summary>
    /// Keys each definition by its "name" property, which is read back by serializing the anonymous
    /// object to JSON. A duplicate tool name makes ToDictionary throw, which fails the type
    /// initializer and with it every use of the class.
    /// </summary>
    private static readonly Dictionary<string, object> ByName = Cached.ToDictionary(d => JsonSerializer.SerializeToElement(d).GetProperty("name").GetString()!);
    /// <summary>
    /// Produces two string shapes. With allowed values, the schema carries an enum and no length
    /// bounds. Without values, it requires 1 to 2000 characters; Str("x") passes an empty params
    /// array and so gets the length-bounded form.
    /// </summary>
    private static object Str(string description, params string[] values) => values.Length > 0 ? new { type = "string", description, @enum = values } : (object)new { type = "string", description, minLength = 1, maxLength = 2000 };
    private static object Int(string description, int min, int max) => new { type = "integer", description, minimum = min, maximum = max };
    private static object Bool(string description) => new { type = "boolean", description };
    /// <summary>
    /// List parameter allowing 1 to max distinct entries, each checked against a Str item rule.
    /// Passing values restricts the entries to that enum, and passing none makes each entry a 1 to
    /// 2000 character string.
    /// </summary>
    private static object ArrayOf(string description, int max, params string[] values) => new { type = "array", description, minItems = 1, maxItems = max, uniqueItems = true, items = Str("Wert", values) };
    /// <summary>
    /// Shared filter and paging parameters for library scans. A new dictionary is returned on every
    /// call because callers add tool-specific keys to it; a shared instance would leak those keys
    /// into other tools.
    /// </summary>
    private static Dictionary<string, object> Scope() => new()
    {
        ["libraryId"] = Str("Optional: eindeutige Bibliotheks-/Ordner-ID aus emby_library_folders; kein Name.", Array.Empty<string>()),
        ["types"] = ArrayOf("Item-Typen; Standard Movie,Series,Season,Episode,Video,MusicVideo.", 10, "Movie", "Series", "Season", "Episode", "Video", "MusicVideo", "Audio", "MusicAlbum", "MusicArtist", "Photo"),
        ["genre"] = Str("Exakter Emby-Genrename, z.B. Documentary. Bibliothek Dokumentationen alternativ per libraryId wählen."),
        ["query"] = Str("Optionaler Titel-Suchbegriff."),
        ["start"] = Int("Startposition in der Kandidatenliste, Standard 0. Auch bei leerer Trefferseite nextStart folgen.", 0, int.MaxValue),
        ["limit"] = Int("Maximal gescannte Items pro Seite, Standard 100, höchstens 200.", 1, 200),
        ["expectedRevision"] = Str("Bestandskennung der ersten Seite; erkennt Änderungen der geordneten Kandidaten-IDs.")
    };
    /// <summary>
    /// Wraps a parameter dictionary into a tool definition. required defaults to an empty array so
    /// Validate can always enumerate it. write flips the hints: write=true gives readOnlyHint=false
    /// and destructiveHint=true. openWorldHint is true only for emby_missing_episodes.
    /// </summary>
    private static object Tool(string name, string description, Dictionary<string, object> p, string[]? required = null, bool write = false) => new { name, description, inputSchema = new { type = "object", properties = p, required = required ?? Array.Empty<string>(), additionalProperties = false }, annotations = new { readOnlyHint = !write, destructiveHint = write, openWorldHint = name == "emby_missing_episodes" } };
    /// <summary>
    /// Base parameters for every write tool. The schema only checks that dryRun and confirm are
    /// booleans; their defaults and the effect of combining them are described in the text, not
    /// enforced by Validate.
    /// </summary>
    private static Dictionary<string, object> Action() => new() { ["dryRun"] = Bool("Standard true: nur Vorschau. Erst false führt die Aktion aus."), ["confirm"] = Bool("Für Ausführung explizit true; zusätzlich Plugin-Schreibfreigabe und gesetzter MCP-Key erforderlich.") };
    private static List<object> BuildDefinitions()
    {
        // Tools are appended in a fixed order, and Definitions returns them in this same order.
        var t = new List<object>();
        var scan = Scope();
        // userId, played and the runtime, language and sort keys exist only on the search tool.
        // The other Scope-based audits get the base filter set plus their own keys.
        scan["userId"] = Str("Pflicht bei played; eindeutiger Emby-Benutzer, niemals automatisch erster Benutzer.");
        scan["played"] = Bool("Gesehen-Status für userId.");
        scan["maxRuntimeMinutes"] = Int("Maximale Laufzeit; fehlende Laufzeit wird nicht als passend gewertet.", 1, 100000);
        scan["audioLanguage"] = Str("Sprache als ISO-Code, z.B. deu; de/ger werden als Deutsch normalisiert.");
        scan["subtitleLanguage"] = Str("Untertitelsprache als ISO-Code.");
        scan["sortBy"] = Str("Standard id; zusätzlich title/dateCreated/runtime/rating.", "id", "title", "dateCreated", "runtime", "rating");
        scan["descending"] = Bool("Absteigend sortieren.");
        t.Add(Tool("emby_search_advanced", "Kombinierte Mediensuche: Bibliothek, Typ, Genre, Titel, Laufzeit, Audio-/Untertitelsprache und benutzerspezifisch gesehen/ungesehen. Pagination zählt Kandidaten; returned zählt passende Items der Seite, totalMatches ist unbekannt. Bis hasMore=false weiterblättern.", scan));
        // ids has no value list, so each of up to 200 ids is a non-blank string of at most 2000
        // characters. include accepts only the four listed group names, each at most once.
        t.Add(Tool("emby_batch_details", "Sammeldetails und Qualitätsvergleich für bis zu 200 explizite Item-IDs in einem Bulk-Aufruf. Wählbare Gruppen; keine Detailaufrufe je Item. Medienquellen enthalten Auflösung, HDR-Hinweise, Codecs, Tonspuren, Größe und Laufzeit; kein pauschales Qualitätsranking verschiedener Schnittfassungen.", new() { ["ids"] = ArrayOf("Emby-IDs als Strings (GUID oder numerisch).", 200), ["include"] = ArrayOf("Standard basic,media,images; userdata benötigt userId.", 4, "basic", "media", "images", "userdata"), ["userId"] = Str("Expliziter Benutzer für userdata.") }, new[] { "ids" }));
        var image = Scope();
        image["onlyProblems"] = Bool("Standard true; false liefert auch unauffällige Items.");
        t.Add(Tool("emby_image_audit", "Cover-/Poster-/Bildprüfung einer ganzen Bibliothek, z.B. Dokumentationen: fehlendes Primary, vorhandene Backdrops/Logo/Thumb/Screenshot, Maße, Layout und visuelle Prüfkandidaten. Querformat ist KEIN Beweis für Screen Grabber. origin bleibt unknown, da Emby die Herkunft nicht speichert. emby_image_review zeigt das Bild. Pagination nach gescannten Kandidaten.", image));
        t.Add(Tool("emby_metadata_audit", "Findet fehlende Titel, Provider-IDs, Bilder, Laufzeiten und Episodennummerierung. Unbekannt bleibt unbekannt. Pagination nach gescannten Kandidaten.", Scope()));
        var track = Scope();
        track["language"] = Str("Gewünschte Sprache, Standard deu (Deutsch).");
        track["kind"] = Str("Standard audio; audio oder subtitle prüfen.", "audio", "subtitle");
        t.Add(Tool("emby_track_audit", "Prüft Audio-/Untertitelsprachen seitenweise über Medienquellen. Unterscheidet vorhanden, fehlend und unbekannt. Eingebrannte Untertitel sind aus fehlenden Spuren NICHT ableitbar; burnedInSubtitleStatus bleibt unknown.", track));
        var rating = Scope();
        rating["onlyProblems"] = Bool("Standard true; listet fehlende/ausländische/unbekannte OfficialRating sowie abweichende CustomRating.");
        t.Add(Tool("emby_rating_audit", "FSK-/Altersfreigabenprüfung: Welche Filme/Serien haben keine deutsche FSK-/DE-Freigabe? Liefert Originalwert, benutzerdefinierte/effective Freigabe, deutsche SDK-Werte und Recherchekontext (Titel/Jahr/Provider-IDs/Fassungshinweis). Keine Umrechnung ausländischer Ratings. Folgewerkzeug emby_set_rating.", rating));
        var dup = Scope();
        dup["memberStart"] = Int("Start innerhalb jeder Kandidatengruppe.", 0, int.MaxValue);
        dup["memberLimit"] = Int("Mitglieder je Gruppe, Standard 50, max 200. Für weitere Mitglieder memberStart erhöhen.", 1, 200);
        t.Add(Tool("emby_duplicate_candidates", "Versions- und Dublettenkandidaten anhand gemeinsamer Provider-IDs, Typ und bei Folgen Serie/Staffel/Episode. Erkennt auch mehrere Medienversionen innerhalb eines einzelnen Emby-Items. Vollständiger begrenzter Bulk-Vergleich, Gruppenseiten. Gleiche IDs sind kein Beweis für identische Dateien oder gleiche Schnittfassung. Details mit emby_batch_details vergleichen; keine Löschung.", dup));
        // Not based on Scope, so there is no libraryId or types filter here, and seriesId is the
        // only required key.
        t.Add(Tool("emby_missing_episodes", "Vergleicht lokal gespeicherte Episoden mit GetAllEpisodes der bereits konfigurierten Emby-Metadatenprovider (kann deren Internetzugriff auslösen). Fehlende Folgen werden anhand Provider-ID oder passender Nummerierung als Kandidaten ausgewiesen; unterschiedliche Reihenfolgen und unbekannte lokale Nummern machen den Vergleich unsicher. Keine Ableitung bloß aus Nummernlücken.", new() { ["seriesId"] = Str("Eindeutige Series-ID."), ["season"] = Int("Optionaler Staffelfilter.", 0, int.MaxValue), ["start"] = Int("Start in der Liste fehlender Kandidaten.", 0, int.MaxValue), ["limit"] = Int("Standard 100, max 200.", 1, 200) }, new[] { "seriesId" }));
        var changes = Scope();
        changes["since"] = Str("ISO-Zeitstempel mit Zeitzone, z.B. 2026-10-01T00:00:00Z.");
        t.Add(Tool("emby_library_changes", "Seit Zeitpunkt hinzugefügte oder in Emby gespeicherte/geänderte Items. Meldet keine gelöschten Dateien ohne früheren Snapshot. Für gelöschte Bibliothekseinträge emby_inventory_snapshot verwenden. Pagination nach Kandidaten.", changes, new[] { "since" }));
        // The final true marks this snapshot tool as writing, so its hints report
        // readOnlyHint=false and destructiveHint=true even for a compare call.
        t.Add(Tool("emby_inventory_snapshot", "Erfasst/verglicht ausdrücklich einen schlanken Bibliotheksindex (keine Mediendatei-Sicherung). Pro libraryId eine Baseline, max 20 Bibliotheken/100000 Items. capture ersetzt Baseline nur mit replace=true; compare verändert sie nicht. Erkennt aus dem Emby-Index verschwundene IDs, nicht bewiesene physische Dateilöschung. Keine automatischen Snapshots.", new() { ["libraryId"] = Str("Bibliotheks-ID."), ["operation"] = Str("capture oder compare.", "capture", "compare"), ["replace"] = Bool("Vorhandene Baseline ausdrücklich ersetzen."), ["start"] = Int("Vergleichsseite.", 0, int.MaxValue), ["limit"] = Int("Standard 100, max 200.", 1, 200) }, new[] { "libraryId", "operation" }, true));
        // An empty property set means any supplied argument fails Validate as unknown. An absent
        // or empty arguments object still passes.
        t.Add(Tool("emby_users", "Benutzer-IDs/Namen zur expliziten Auswahl für Suche/Gesehen-Status; keine Zugangsdaten.", new() { }));
        t.Add(Tool("emby_server_diagnostics", "Echte Emby-/Plugin-Version, Start-/Neustartstatus, verfügbare Dienste, Schreibfreigabe, Refresh-Queue und geplante Aufgaben mit Status/Fortschritt. Führt keine Aufgaben aus und startet nichts neu.", new() { }));
        t.Add(Tool("emby_playback_diagnostics", "Wiedergabe-/Transcodingdiagnose: Gerät, Item, Pause, PlayMethod, Video-/Audio-Direct-Flags und von Emby gemeldete TranscodeReasons. Fehlende Gründe bleiben unknown; keine vermuteten Ursachen als Fakten.", new() { ["sessionId"] = Str("Optional: konkrete Sitzung; sonst alle aktuellen Wiedergaben.") }));
        // A plain dictionary rather than Scope, so there are no paging or filter keys. Neither id
        // nor ids is required, and the schema cannot demand exactly one, so Validate accepts both
        // or neither.
        var review = new Dictionary<string, object>();
        review["id"] = Str("Einzelne Item-ID, alternativ ids.");
        review["ids"] = ArrayOf("Bis zu 20 Item-IDs für gemeinsame visuelle Prüfung.", 20);
        review["imageType"] = Str("Standard Primary.", "Primary", "Backdrop", "Thumb", "Logo", "Screenshot");
        review["index"] = Int("Bildindex pro Typ, Standard 0.", 0, 100);
        t.Add(Tool("emby_image_review", "Liefert vorhandene lokale Bilder als kleine MCP-Bildvorschauen zur visuellen Prüfung von Poster vs. Filmstandbild. id ODER bis zu 20 ids. Emby erzeugt nur Vorschaucache, keine neuen Film-Screenshots. Keine KI-Klassifikation eingebaut. Max 1 MiB/Bild und 8 MiB/Aufruf; kein beliebiger Pfad, kein externer Download.", review));
        var rate = Action();
        rate["id"] = Str("Movie-/Series-/Episode-/Season-/Video-ID.");
        rate["rating"] = Str("Exakter deutscher Wert aus emby_rating_audit, z.B. FSK-12 oder DE-12.");
        // A two-entry type array allows an explicit null: ValidateValue returns early for null.
        // Otherwise the value is checked as a string without minLength, so an empty string is
        // accepted but more than 2000 characters is not.
        rate["expectedOfficialRating"] = new { type = new[] { "string", "null" }, description = "Bisheriger OfficialRating; null falls fehlend. Schutz gegen veraltete Änderungen." };
        rate["expectedCustomRating"] = new { type = new[] { "string", "null" }, description = "Bisheriger CustomRating; null falls fehlend." };
        rate["sourceUrl"] = Str("HTTPS-Quellenbeleg ohne Zugangsdaten/Token; öffentliche Such-/Dokumentparameter sind erlaubt. Vorzugsweise offizieller FSK-Beleg zur richtigen Fassung.");
        rate["evidence"] = Str("Recherchebegründung mit Titel, Jahr und geprüfter Fassung/Medium. Vom aufrufenden Modell recherchiert, nicht vom MCP verifiziert.");
        rate["clearCustomRating"] = Bool("Standard false; nur ausdrücklich true entfernt einen übersteuernden CustomRating.");
        rate["lockField"] = Bool("Standard false; true sperrt OfficialRating gegen spätere Metadaten-Refreshs.");
        // Both expected ratings are in the required list, so their keys must be present even when
        // the value is null. Presence is checked separately from the value.
        t.Add(Tool("emby_set_rating", "Setzt ausschließlich die quellenbelegte deutsche Altersfreigabe eines Items. Standard dryRun=true. Ausführung braucht Plugin-Schreibfreigabe, API-Key, confirm=true und passende bisherige Werte. Keine ausländischen Ratings umrechnen, keine Recherchebehauptung ohne Beleg. Quellenangabe wird lokal protokolliert, aber nicht automatisch als wahr verifiziert.", rate, new[] { "id", "rating", "expectedOfficialRating", "expectedCustomRating", "sourceUrl", "evidence" }, true));
        var played = Action();
        played["id"] = Str("Einzelnes abspielbares Item, keine Series/Season/Folder.");
        played["userId"] = Str("Expliziter Benutzer.");
        played["played"] = Bool("Gewünschter Gesehen-Status.");
        played["expectedPlayed"] = Bool("Bisheriger Status zum Schutz vor veralteten Änderungen.");
        // expectedPlayed is required, so a call must state the current status. Validate only
        // checks that it is a boolean.
        t.Add(Tool("emby_set_played", "Ändert Gesehen-Status eines einzelnen Items für einen expliziten Benutzer. Standard nur Vorschau, kein rekursives Markieren ganzer Serien.", played, new[] { "id", "userId", "played", "expectedPlayed" }, true));
        var pause = Action();
        pause["sessionId"] = Str("Konkrete aktuelle Sitzung aus playback_diagnostics.");
        pause["expectedItemId"] = Str("Aktuell erwartete Item-ID, verhindert Pausieren inzwischen anderer Wiedergabe.");
        t.Add(Tool("emby_pause_session", "Pausiert genau eine überprüfte Sitzung. Standard nur Vorschau; kein Stop, kein Neustart.", pause, new[] { "sessionId", "expectedItemId" }, true));
        var refresh = Action();
        refresh["id"] = Str("Einzelnes Item; keine Bibliotheksordner.");
        t.Add(Tool("emby_refresh_item", "Stellt einen nichtrekursiven Metadaten-Refresh eines Items in Embys Queue. Kein Ersetzen aller Bilder/Metadaten, kein Neustart. Standard Vorschau; queued bedeutet nicht abgeschlossen.", refresh, new[] { "id" }, true));
        var scanLib = Action();
        scanLib["libraryId"] = Str("Konkrete Bibliothek aus emby_library_folders.");
        t.Add(Tool("emby_scan_library", "Stellt die rekursive Validierung einer einzelnen Bibliothek in Embys Refresh-Queue (ValidationOnly, kein vollständiger Metadatenersatz). Standard Vorschau; Fortschritt in server_diagnostics, queued ist nicht abgeschlossen.", scanLib, new[] { "libraryId" }, true));
        t.Add(Tool("emby_tasks", "Geplante Aufgaben mit Key, Kategorie, Status, Fortschritt, letztem Ergebnis und ob emby_run_task sie auslösen darf (z.B. EPG/Guide aktualisieren, alle Bibliotheken scannen, Kapitelbilder, Untertitel).", new() { ["category"] = Str("Optional: exakte Kategorie, z.B. Library oder Live TV."), ["query"] = Str("Optionaler Teil von Name oder Key.") }));
        var runTask = Action();
        runTask["key"] = Str("Task-Key aus emby_tasks.");
        t.Add(Tool("emby_run_task", "Stellt genau eine geplante Aufgabe in Embys Warteschlange, nur wenn sie gerade nicht läuft. Neustart/Update/Backup/Restore/Löschen sind ohne Freigabeliste gesperrt. Standard Vorschau; queued bedeutet nicht abgeschlossen, Fortschritt in emby_tasks.", runTask, new[] { "key" }, true));
        var cancelTask = Action();
        cancelTask["key"] = Str("Task-Key einer laufenden Aufgabe aus emby_tasks.");
        t.Add(Tool("emby_cancel_task", "Bricht genau eine laufende geplante Aufgabe ab. Standard Vorschau.", cancelTask, new[] { "key" }, true));
        // Only optional filters are offered. since is just a length-bounded string, so Validate
        // does not check the timestamp format; limit is capped at 200.
        t.Add(Tool("emby_activity_log", "Emby-Aktivitätsprotokoll, neueste zuerst: Anmeldungen inkl. fehlgeschlagener, Wiedergaben, Plugin-Installationen, Aufgabenfehler, Bibliotheksereignisse.", new()
        {
            ["since"] = Str("Optional: ISO-Zeitstempel mit Zeitzone."),
            ["minSeverity"] = Str("Optional: Mindest-Schweregrad.", "Info", "Warn", "Error", "Fatal"),
            ["hasUserId"] = Bool("Optional: true nur Benutzeraktionen (Login, Wiedergabe), false nur Systemereignisse."),
            ["query"] = Str("Optionaler Text in Name/Beschreibung/Typ."),
            ["start"] = Int("Startposition, Standard 0.", 0, int.MaxValue),
            ["limit"] = Int("Einträge pro Seite, Standard 50, höchstens 200.", 1, 200)
        }));
        // lines goes up to 500, unlike the 200 page cap of most listing tools. For Validate, file
        // is any 1 to 2000 character string.
        t.Add(Tool("emby_server_log", "Jüngste Einträge des Emby-Server-Logs (letzte 4 MB), mehrzeilige Exceptions zusammengefasst, filterbar nach Level/Text. Tokens, API-Keys, Passwörter und URL-Zugangsdaten werden geschwärzt.", new()
        {
            ["lines"] = Int("Anzahl jüngster Logeinträge, Standard 100, höchstens 500.", 1, 500),
            ["level"] = Str("Optional: Mindest-Level.", "Debug", "Info", "Warn", "Error", "Fatal"),
            ["query"] = Str("Optionaler Text, z.B. Pluginname oder Fehlermeldung."),
            ["file"] = Str("Optional: exakter Dateiname aus files; Standard aktuelles embyserver-Log.")
        }));
        t.Add(Tool("emby_plugins", "Installierte Plugins mit Version, Server-Version/-Update-Status, laufende Installationen und optional verfügbare Plugin-Updates. Nur lesend.", new() { ["checkUpdates"] = Bool("Standard false. true fragt verfügbare Plugin-Updates beim Emby-Katalog ab (Internetzugriff).") }));
        t.Add(Tool("emby_devices", "Registrierte Geräte/Clients mit App, Version, letztem Benutzer, letzter Aktivität und IP. Keine Zugangsdaten.", new()
        {
            ["activeWithinDays"] = Int("Optional: nur Geräte mit Aktivität in den letzten N Tagen.", 1, 3650),
            ["start"] = Int("Startposition, Standard 0.", 0, int.MaxValue),
            ["limit"] = Int("Geräte pro Seite, Standard 50, höchstens 200.", 1, 200)
        }));
        t.Add(Tool("emby_storage", "Freier/gesamter Speicher für Bibliothekspfade, Daten, Cache, Logs, Temp, Transcoding und Aufnahmepfade.", new() { ["includeDirectorySizes"] = Bool("Standard false. true zählt Größe von Cache/Logs/Temp/Transcoding (max. 200000 Dateien/10 s je Pfad), nie Bibliotheken.") }));
        t.Add(Tool("emby_livetv_status", "Live-TV-Überblick: Tuner/M3U-Quellen und EPG-Quellen (nur Host, keine Zugangsdaten), EPG-Zeitraum, Senderzahl, Sender ohne aktuelles Programm, aktive Aufnahme und Task-Key zum EPG-Aktualisieren.", new() { }));
        t.Add(Tool("emby_livetv_channels", "Sender nach Nummer sortiert mit jetzt/als Nächstes laufender Sendung, Programmanzahl der nächsten 24 h und EPG-Status (ok, gap_now, no_programs_next_24h).", new()
        {
            ["query"] = Str("Optional: Teil des Sendernamens oder exakte Sendernummer."),
            ["onlyWithoutGuide"] = Bool("Standard false. true nur Sender ohne Programm jetzt/nächste 24 h."),
            ["start"] = Int("Startposition, Standard 0.", 0, int.MaxValue),
            ["limit"] = Int("Sender pro Seite, Standard 50, höchstens 200.", 1, 200)
        }));
        // channelIds is built inline with the same shape as ArrayOf. Its items use Str without
        // values, so each id is a length-bounded string; limit here allows up to 500 and hours 1
        // to 72.
        t.Add(Tool("emby_livetv_guide", "TV-Programm (EPG) für Sender und Zeitfenster, z.B. 'Was läuft heute Abend', 'Wann kommt der Tatort', Filme/Sport filtern.", new()
        {
            ["channelId"] = Str("Optional: Sender-ID aus emby_livetv_channels."),
            ["channelIds"] = new { type = "array", description = "Optional: bis zu 50 Sender-IDs.", minItems = 1, maxItems = 50, uniqueItems = true, items = Str("Sender-ID") },
            ["from"] = Str("Optional: Beginn als ISO-Zeitstempel mit Zeitzone, Standard jetzt."),
            ["hours"] = Int("Zeitfenster in Stunden, Standard 6, höchstens 72.", 1, 72),
            ["query"] = Str("Optional: Text in Titel/Serienname."),
            ["category"] = Str("Optional: Kategorie.", "movie", "series", "sports", "news", "kids"),
            ["includeOverview"] = Bool("Standard false; true liefert gekürzte Beschreibung."),
            ["start"] = Int("Startposition, Standard 0.", 0, int.MaxValue),
            ["limit"] = Int("Sendungen pro Seite, Standard 100, höchstens 500.", 1, 500)
        }));
        t.Add(Tool("emby_livetv_recordings", "Geplante Aufnahmen (Timer) mit Status und Serien-Aufnahmeregeln. Nur lesend.", new() { }));
        // The returned list becomes Cached and is not rebuilt later.
        return t;
    }
    /// <summary>
    /// Returns a new list holding the same definition objects. Callers can reorder or extend their
    /// list without changing the cache or ByName.
    /// </summary>
    public static List<object> Definitions() => new(Cached);
    /// <summary>
    /// The explicit null test avoids the ArgumentNullException that Dictionary.ContainsKey throws
    /// for a null key, so null simply yields false.
    /// </summary>
    public static bool IsKnown(string name) => name is not null && ByName.ContainsKey(name);
    /// <summary>
    /// Unknown or null names end as ToolInputException rather than KeyNotFoundException.
    /// </summary>
    public static object Get(string name) => IsKnown(name) ? ByName[name] : throw new ToolInputException("Unbekanntes Werkzeug.");
    /// <summary>
    /// Expects a definition built by Tool, usually obtained from Get, plus the raw arguments
    /// element. Checks run in order: object shape, required keys, then each supplied key against
    /// its property rule. The first failure throws; success returns nothing.
    /// </summary>
    public static void Validate(object definition, JsonElement args)
    {
        // Serializes the anonymous definition on every call to read its schema as JSON. All later
        // rule lookups use these JSON property names, such as type, enum, minimum and items.
        var s = JsonSerializer.SerializeToElement(definition).GetProperty("inputSchema");
        // A default JsonElement has ValueKind Undefined, the enum's zero value, meaning the
        // arguments were absent. It is replaced by an empty object, so tools with no required keys
        // accept a missing arguments field.
        if (args.ValueKind == default) args = JsonSerializer.SerializeToElement(new { });
        // JSON null, arrays and scalars are rejected here, before any property access that would
        // throw on a non-object.
        if (args.ValueKind != JsonValueKind.Object) throw new ToolInputException("arguments muss ein Objekt sein.");
        // Checks presence only. A key sent as null passes this step and is judged later by
        // ValidateValue, which accepts null only for rules with a type array, such as
        // expectedOfficialRating.
        foreach (var req in s.GetProperty("required").EnumerateArray()) if (!args.TryGetProperty(req.GetString()!, out _)) throw new ToolInputException(req.GetString() + " ist erforderlich.");
        foreach (var arg in args.EnumerateObject())
        {
            var props = s.GetProperty("properties");
            // Enforces additionalProperties=false: any key not declared in properties, including a
            // misspelled one, is rejected.
            if (!props.TryGetProperty(arg.Name, out var rule)) throw new ToolInputException("Unbekannter Parameter: " + arg.Name);
            ValidateValue(arg.Value, rule, arg.Name);
        }
    }
    /// <summary>
    /// Validates one value against one property rule. For arrays it recurses into each element with
    /// the items rule and the same key, so an error in an element names the list parameter.
    /// </summary>
    private static void ValidateValue(JsonElement value, JsonElement rule, string key)
    {
        var type = rule.GetProperty("type");
        // Only nullable rules use a type array here, and for them null is accepted at once with no
        // further checks.
        if (type.ValueKind == JsonValueKind.Array && value.ValueKind == JsonValueKind.Null) return;
        // A type array is treated as plain string, which matches the only array form used here,
        // string-or-null.
        var t = type.ValueKind == JsonValueKind.Array ? "string" : type.GetString();
        var valid = t switch
        {
            "string" => value.ValueKind == JsonValueKind.String,
            "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out _),
            "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "array" => value.ValueKind == JsonValueKind.Array,
            _ => false
        };
        if (!valid) throw new ToolInputException("Ungültiger Typ für " + key);
        // && binds tighter than ||, so this reads as (minLength present and blank) or longer than
        // 2000. Blank text fails only for the length-bounded Str form, while the 2000-character
        // cap applies to every string, including enums and nullable strings.
        if (t == "string" && (rule.TryGetProperty("minLength", out _) && string.IsNullOrWhiteSpace(value.GetString()) || value.GetString()!.Length > 2000)) throw new ToolInputException("Ungültiger Text für " + key);
        // Enum matching uses ordinal string equality, so it is exact and case-sensitive: "movie"
        // passes for category but "Movie" does not.
        if (rule.TryGetProperty("enum", out var e) && !e.EnumerateArray().Any(x => x.GetString() == value.GetString())) throw new ToolInputException("Ungültiger Wert für " + key);
        // Bounds are inclusive. For limit with minimum 1 and maximum 200, both 1 and 200 pass,
        // while 0 and 201 fail.
        if (t == "integer" && (value.GetInt32() < rule.GetProperty("minimum").GetInt32() || value.GetInt32() > rule.GetProperty("maximum").GetInt32())) throw new ToolInputException("Wert außerhalb der Grenzen: " + key);
        if (t == "array")
        {
            // Materialized once because the array is used for the count, the uniqueness test and
            // the per-item loop.
            var items = value.EnumerateArray().ToArray();
            // ArrayOf sets minItems to 1, so an empty list fails here even for an optional
            // parameter. Leaving the key out is the way to omit it.
            if (items.Length < rule.GetProperty("minItems").GetInt32() || items.Length > rule.GetProperty("maxItems").GetInt32()) throw new ToolInputException("Ungültige Liste: " + key);
            // Uniqueness compares each element's raw JSON text, so ["a","a"] fails. This runs for
            // every array rule whether or not uniqueItems is set.
            if (items.Select(x=>x.GetRawText()).Distinct().Count()!=items.Length) throw new ToolInputException("Ungültige Liste: " + key);
            // Item rules come from Str, so each element is checked for string type, length and any
            // enum.
            foreach (var item in items) ValidateValue(item, rule.GetProperty("items"), key);
        }
    }
}
