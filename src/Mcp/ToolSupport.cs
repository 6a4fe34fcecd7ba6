using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;

namespace eMCPy.Mcp;

/// <summary>Gemeinsame Auflösung von IDs/Benutzern, Ergebniszeilen und Schreibprüfungen der Werkzeuge.</summary>
public static class ToolSupport
{
    /// <summary>
    /// Numerische IDs werden ohne Abfrage übernommen, damit Aufrufer fehlende Items selbst melden
    /// können; eine GUID wird über die Bibliothek in die interne ID übersetzt.
    /// </summary>
    public static long Id(ILibraryManager library, string? id)
    {
        var text = id?.Trim();
        if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number > 0) return number;
        if (Guid.TryParse(text, out var guid)) return Id(library, guid);
        throw new ToolInputException("Ungültige Item-ID: " + id);
    }

    public static long Id(ILibraryManager library, Guid id)
        => library.GetItemById(id)?.InternalId ?? throw new ToolInputException("Item nicht gefunden: " + id);

    public static BaseItem Item(ILibraryManager library, string? id)
        => library.GetItemById(Id(library, id)) ?? throw new ToolInputException("Item nicht gefunden: " + id);

    /// <summary>Nur eine ausdrücklich genannte Benutzer-ID; nie automatisch der erste Benutzer.</summary>
    public static User User(EmbyServices s, string? id)
        => (Guid.TryParse(id?.Trim(), out var guid) ? s.Users.GetUserById(guid) : null)
           ?? throw new ToolInputException("Benutzer nicht gefunden. IDs aus emby_users verwenden.");

    /// <summary>Grundzeile eines Items mit dem Recherchekontext (Titel, Jahr, Provider-IDs, Freigaben).</summary>
    public static Dictionary<string, object?> Row(BaseItem item)
    {
        var row = new Dictionary<string, object?>
        {
            ["id"] = item.InternalId.ToString(CultureInfo.InvariantCulture),
            ["title"] = item.Name,
            ["type"] = item.GetType().Name,
            ["year"] = item.ProductionYear,
            ["runtimeMinutes"] = item.RunTimeTicks.HasValue ? item.RunTimeTicks.Value / TimeSpan.TicksPerMinute : null,
            ["officialRating"] = item.OfficialRating,
            ["customRating"] = item.CustomRating,
            ["providerIds"] = item.ProviderIds is { Count: > 0 } ? new Dictionary<string, string>(item.ProviderIds) : null,
            ["path"] = SafePath(item.Path),
            ["dateCreated"] = item.DateCreated
        };
        if (item is Episode)
        {
            row["seriesId"] = item.SeriesId.ToString(CultureInfo.InvariantCulture);
            row["seasonNumber"] = item.ParentIndexNumber;
            row["episodeNumber"] = item.IndexNumber;
        }
        return row;
    }

    /// <summary>Entfernt Zugangsdaten und Query-Parameter aus URL-Pfaden; lokale Pfade bleiben.</summary>
    public static string? SafePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && !uri.IsFile)
            return uri.Scheme + "://" + uri.Authority + uri.AbsolutePath;
        return path;
    }

    /// <summary>Kurzer, stabiler Fingerabdruck (16 Hex-Zeichen von SHA-256).</summary>
    public static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..16].ToLowerInvariant();

    /// <summary>Ausführung braucht Schreibfreigabe, einen gesetzten API-Key und confirm=true.</summary>
    public static void RequireWrite(EmbyServices s, ToolArgs a)
    {
        var cfg = s.Configuration();
        if (!cfg.EnableWriteTools) throw new ToolOperationException("Schreibwerkzeuge sind im Plugin deaktiviert (Schreibfreigabe).");
        if (string.IsNullOrWhiteSpace(cfg.ApiKey)) throw new ToolOperationException("Ausführung erfordert einen konfigurierten MCP-API-Key.");
        if (!a.Bool("confirm")) throw new ToolInputException("Ausführung erfordert confirm=true.");
    }
}
