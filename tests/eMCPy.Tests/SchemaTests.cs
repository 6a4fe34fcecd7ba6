/*
 * Sends argument objects to AdvancedTools.Execute and expects a ToolInputException with an exact
 * message, thrown during validation before any tool work. Valid objects pass
 * AdvancedSchemas.Validate without throwing.
 */
using System.Text.Json;
using eMCPy.Mcp;

namespace eMCPy.Tests;

/// <summary>AdvancedSchemas.Validate's rules as AdvancedTools.Execute meets them: nothing runs on invalid arguments.</summary>
public class SchemaTests
{
    private static readonly AdvancedTools Tools = new(new EmbyServices());

    [Theory]
    [InlineData("emby_batch_details", "{}", "ids ist erforderlich.")]
    [InlineData("emby_users", """{"x":1}""", "Unbekannter Parameter: x")]
    [InlineData("emby_tasks", """{"query":5}""", "Ungültiger Typ für query")]
    [InlineData("emby_tasks", """{"query":"  "}""", "Ungültiger Text für query")]
    [InlineData("emby_activity_log", """{"limit":201}""", "Wert außerhalb der Grenzen: limit")]
    [InlineData("emby_activity_log", """{"start":-1}""", "Wert außerhalb der Grenzen: start")]
    [InlineData("emby_activity_log", """{"limit":2.5}""", "Ungültiger Typ für limit")]
    [InlineData("emby_track_audit", """{"kind":"video"}""", "Ungültiger Wert für kind")]
    [InlineData("emby_search_advanced", """{"types":[]}""", "Ungültige Liste: types")]
    [InlineData("emby_search_advanced", """{"types":["Movie","Movie"]}""", "Ungültige Liste: types")]
    [InlineData("emby_search_advanced", """{"types":["movie"]}""", "Ungültiger Wert für types")]
    [InlineData("emby_batch_details", """{"ids":[""]}""", "Ungültiger Text für ids")]
    [InlineData("emby_set_rating", """{"id":"1","rating":"FSK-12","expectedOfficialRating":5,"expectedCustomRating":null,"sourceUrl":"https://a","evidence":"e"}""", "Ungültiger Typ für expectedOfficialRating")]
    [InlineData("emby_set_rating", """{"id":"1","rating":"FSK-12","expectedOfficialRating":null,"sourceUrl":"https://a","evidence":"e"}""", "expectedCustomRating ist erforderlich.")]
    public void InvalidArgumentsAreRefused(string tool, string args, string message)
        => Assert.Equal(message, Assert.Throws<ToolInputException>(() => Tools.Execute(tool, JsonDocument.Parse(args).RootElement)).Message);

    [Theory]
    [InlineData("emby_activity_log", """{"limit":200,"start":0}""")]
    [InlineData("emby_set_rating", """{"id":"1","rating":"FSK-12","expectedOfficialRating":null,"expectedCustomRating":"","sourceUrl":"https://a","evidence":"e"}""")]
    [InlineData("emby_users", "{}")]
    public void ValidArgumentsPass(string tool, string args)
        => AdvancedSchemas.Validate(AdvancedSchemas.Get(tool), JsonDocument.Parse(args).RootElement);
}
