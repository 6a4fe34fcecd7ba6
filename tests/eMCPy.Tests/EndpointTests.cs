/*
 * Checks the MCP HTTP endpoint through TestServer. Start logs the bound address and disposing
 * closes the socket. A disabled server never listens. Key, HTTP method, path and bad JSON each map
 * to their own status. The Origin header is checked against ServerUrl and an allow list.
 * OriginPolicyTests calls the static OriginPolicy rules directly, with no server.
 */
using System.Net;
using System.Text.Json;
using eMCPy.Mcp;

namespace eMCPy.Tests;

/// <summary>Start, stop and the MCP endpoint over HTTP, through the server stand-in.</summary>
[Collection("server")]
public class EndpointTests
{
    private const string Init = """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2024-11-05"}}""";

    [Fact]
    public async Task Start_ListensOnConfiguredAddress_StopClosesListener()
    {
        // This server is not in a using block because the test disposes it midway and then probes
        // the closed port.
        var server = new TestServer();
        Assert.Contains($"MCP-Server lauscht auf http://127.0.0.1:{server.Port}/mcp", server.Log);
        Assert.Equal(HttpStatusCode.OK, (await server.Send(Init)).StatusCode);
        server.Dispose();
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().PostAsync($"http://127.0.0.1:{server.Port}/mcp", new StringContent(Init)));
    }

    [Fact]
    public async Task Disabled_LogsAndDoesNotListen()
    {
        using var server = new TestServer("<EnableMcpServer>false</EnableMcpServer>");
        Assert.Contains("MCP-Server ist deaktiviert.", server.Log);
        await Assert.ThrowsAsync<HttpRequestException>(() => server.Send(Init));
    }

    [Fact]
    public async Task Endpoint_KeyMethodsPathsAndNotifications()
    {
        using var server = new TestServer();
        var ok = await server.Send(Init);
        Assert.Equal("2024-11-05", JsonDocument.Parse(await ok.Content.ReadAsStringAsync()).RootElement.GetProperty("result").GetProperty("protocolVersion").GetString());

        var bearer = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{server.Port}/mcp") { Content = new StringContent(Init) };
        bearer.Headers.Add("Authorization", "Bearer " + TestServer.Key);
        Assert.Equal(HttpStatusCode.OK, (await server.Http.SendAsync(bearer)).StatusCode);
        // A Bearer header carrying TestServer.Key is accepted. Sending no key (key: null) or a
        // wrong key gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Send(Init, key: null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Send(Init, key: "falsch")).StatusCode);

        Assert.Equal(HttpStatusCode.Accepted, (await server.Send("""{"jsonrpc":"2.0","method":"notifications/initialized"}""")).StatusCode);
        // Only POST and OPTIONS are served. The 405 response's Allow header lists exactly those
        // two, in that order.
        var notAllowed = await server.Send("", method: "GET");
        Assert.Equal(HttpStatusCode.MethodNotAllowed, notAllowed.StatusCode);
        Assert.Equal(["POST", "OPTIONS"], notAllowed.Content.Headers.Allow);
        Assert.Equal(HttpStatusCode.NotFound, (await server.Send(Init, path: "/api")).StatusCode);
        // A malformed body is answered with a JSON-RPC error object carrying the parse-error code
        // -32700.
        var parse = await server.Send("{kaputt");
        Assert.Equal(-32700, JsonDocument.Parse(await parse.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task Origin_AllowedByServerUrlAndList_OthersRefused_Preflight()
    {
        using var server = new TestServer("<ServerUrl>http://emby.lan:8096/</ServerUrl><AllowedOrigins>https://chat.lan, http://tools.lan:3000</AllowedOrigins>");
        // The host is matched case-insensitively, and ServerUrl's trailing slash is ignored. The
        // allowed response echoes Origin exactly as sent, upper case included.
        var allowed = await server.Send(Init, origin: "http://EMBY.lan:8096");
        Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
        Assert.Equal("http://EMBY.lan:8096", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal(HttpStatusCode.OK, (await server.Send(Init, origin: "http://tools.lan:3000")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Send(Init, origin: "http://tools.lan:3001")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Send(Init, origin: "null")).StatusCode);
        // The preflight carries no key and still gets 204, so a preflight needs no key. X-Api-Key
        // must be among the allowed headers.
        var preflight = await server.Send("", key: null, method: "OPTIONS", origin: "https://chat.lan");
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Contains("X-Api-Key", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());
    }
}

public class OriginPolicyTests
{
    [Theory]
    [InlineData("https://chat.lan/", null, "https://chat.lan", true)]
    [InlineData("https://chat.lan:443", null, "https://chat.lan", true)]
    [InlineData("http://chat.lan", null, "https://chat.lan", false)]
    [InlineData("http://a.lan", null, "http://b.lan;http://a.lan", true)]
    [InlineData("http://a.lan", null, "http://b.lan\nhttp://a.lan", true)]
    [InlineData("http://a.lan", "http://A.LAN:80/emby", "", true)]
    [InlineData("http://a.lan", "", "", false)]
    [InlineData("file://x", "file://x", "", false)]
    [InlineData("", null, null, true)]
    public void IsAllowed(string origin, string? serverUrl, string? allowed, bool expected)
        => Assert.Equal(expected, OriginPolicy.IsAllowed(origin, serverUrl, allowed));

    [Theory]
    [InlineData("0.0.0.0", "http://+:8097/", true)]
    [InlineData("", "http://+:8097/", true)]
    [InlineData("127.0.0.1", "http://127.0.0.1:8097/", false)]
    [InlineData("::1", "http://[::1]:8097/", false)]
    public void ListenerPrefix(string address, string prefix, bool wildcard)
    {
        Assert.Equal(prefix, OriginPolicy.ListenerPrefix(address, 8097));
        Assert.Equal(wildcard, OriginPolicy.IsWildcard(prefix));
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.1.1", true)]
    [InlineData("203.0.113.5", false)]
    [InlineData("::1", true)]
    [InlineData("fd00::1", true)]
    [InlineData("::ffff:192.168.0.5", true)]
    [InlineData("2001:db8::1", false)]
    public void IsPrivateOrLoopback(string ip, bool expected) => Assert.Equal(expected, OriginPolicy.IsPrivateOrLoopback(IPAddress.Parse(ip)));
}
