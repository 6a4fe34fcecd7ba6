using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace eMCPy.Tests;

/// <summary>The settings page and the plug-in configuration API of the dashboard stand-in.</summary>
[Collection("server")]
public class DashboardTests
{
    [Fact]
    public async Task SavingSettings_RestartsListenerOnlyForListenerChanges()
    {
        using var server = new TestServer();
        var dashboard = $"http://localhost:{server.DashboardPort}";
        var page = await server.Http.GetStringAsync(dashboard + "/web/configurationpage?name=emcpyconfig");
        Assert.Contains("id=\"AllowedTaskKeys\"", page);
        Assert.Contains("export default function", await server.Http.GetStringAsync(dashboard + "/web/configurationpage?name=configPagejs"));

        var api = $"{dashboard}/emby/Plugins/095db6d6-5ecc-4ec3-85ea-7756dd6d958c/Configuration";
        var config = JsonNode.Parse(await server.Http.GetStringAsync(api))!;
        // The reported McpPort must equal the port TestServer started the listener on, so the JSON
        // reflects the running configuration.
        Assert.Equal(server.Port, (int)config["McpPort"]!);

        config["AllowedTaskKeys"] = "RefreshGuide";
        Assert.Equal(HttpStatusCode.NoContent, (await server.Http.PostAsync(api, new StringContent(config.ToJsonString(), Encoding.UTF8, "application/json"))).StatusCode);
        Assert.Contains("Einstellungen gespeichert, kein Listener-Neustart erforderlich.", server.Log);
        Assert.Equal("RefreshGuide", server.Host.Plugin.Configuration.AllowedTaskKeys);
        Assert.Equal(HttpStatusCode.OK, (await server.Send("""{"jsonrpc":"2.0","id":1,"method":"ping"}""")).StatusCode);

        var newPort = TestServer.FreePort();
        config["McpPort"] = newPort;
        await server.Http.PostAsync(api, new StringContent(config.ToJsonString(), Encoding.UTF8, "application/json"));
        Assert.Contains("Listener-Konfiguration geändert", server.Log);
        Assert.Contains($"<McpPort>{newPort}</McpPort>", File.ReadAllText(Path.Combine(server.Data, "plugins", "configurations", "eMCPy.xml")));
        // Once the port has changed, the old port refuses connections. HttpClient reports that as
        // an HttpRequestException, not as an error status.
        await Assert.ThrowsAsync<HttpRequestException>(() => server.Send("""{"jsonrpc":"2.0","id":1,"method":"ping"}"""));
        Assert.Equal(HttpStatusCode.OK, (await server.Send("""{"jsonrpc":"2.0","id":1,"method":"ping"}""", port: newPort)).StatusCode);
    }
}
