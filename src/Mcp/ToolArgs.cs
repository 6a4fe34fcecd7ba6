/*
 * Wraps a tool's JSON arguments in typed getters. Each getter returns its fallback when the root
 * is not an object, the key is absent, the value is JSON null, or the value has the wrong kind.
 * Date is the only getter that throws, raising ToolInputException instead of falling back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace eMCPy.Mcp;

/// <summary>
/// Typisierter Zugriff auf bereits per AdvancedSchemas.Validate geprüfte Argumente. Fehlende Werte
/// und JSON-null liefern den übergebenen Standardwert.
/// </summary>
public sealed class ToolArgs
{
    /// <summary>
    /// Matches a trailing Z or a ±hh:mm or ±hhmm offset. It is checked before parsing so that a
    /// bare local time is rejected instead of being read in server time.
    /// </summary>
    private static readonly Regex Zone = new(@"(Z|[+-]\d{2}:?\d{2})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private readonly JsonElement args;

    public ToolArgs(JsonElement arguments) => args = arguments;

    private bool TryGet(string key, out JsonElement value)
    {
        value = default;
        // JSON null counts as absent, so Has returns false for a key whose value is null.
        return args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out value) && value.ValueKind != JsonValueKind.Null;
    }

    public bool Has(string key) => TryGet(key, out _);

    [return: NotNullIfNotNull(nameof(fallback))]
    public string? Text(string key, string? fallback = null)
        => TryGet(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : fallback;

    /// <summary>
    /// A fractional number or one outside the Int32 range also gives the fallback, for example 2.5
    /// or 3000000000.
    /// </summary>
    public int Int(string key, int fallback = 0)
        => TryGet(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : fallback;

    /// <summary>
    /// Only JSON true and false count; the string "true" or the number 1 gives the fallback.
    /// </summary>
    public bool Bool(string key, bool fallback = false)
        => TryGet(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : fallback;

    /// <summary>Ein fehlender Schlüssel ergibt eine leere Liste.</summary>
    public string[] Strings(string key)
        => TryGet(key, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray()
            : [];

    /// <summary>ISO-Zeitstempel mit Zeitzone; ohne Zone wäre die Serverzeit geraten.</summary>
    public DateTimeOffset? Date(string key)
    {
        // A value that is not a string returns null here, the same as a missing key, rather than
        // throwing.
        var text = Text(key);
        if (text is null) return null;
        // A timestamp ending in +0200 or Z passes both checks and keeps that offset. One with no
        // suffix fails the zone test and throws, as does a string with a zone that DateTimeOffset
        // cannot parse.
        if (!Zone.IsMatch(text.Trim()) || !DateTimeOffset.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new ToolInputException(key + " muss ein ISO-Zeitstempel mit Zeitzone sein, z.B. 2026-10-01T00:00:00Z.");
        return date;
    }
}
