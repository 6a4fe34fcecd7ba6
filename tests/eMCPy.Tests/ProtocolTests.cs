/*
 * Passes raw JSON-RPC text straight to McpToolRegistry.HandleRequest, with no HTTP involved. Each
 * result is serialised to a JsonElement so its fields and error codes can be read. The tests cover
 * version negotiation, ping, the tool list, silence for notifications and replies, and the
 * standard error codes.
 */
using System.Text.Json;
using eMCPy.Mcp;
using EmbyServer;

namespace eMCPy.Tests;

/// <summary>JSON-RPC and MCP protocol handling of McpToolRegistry.HandleRequest.</summary>
public class ProtocolTests
{
    private static readonly McpToolRegistry Registry = new(new LogManager(Path.GetTempPath()).GetLogger("test"), new JsonSerializerService());

    private static JsonElement Handle(string body)
    {
        var result = Registry.HandleRequest(body);
        Assert.NotNull(result);
        return JsonSerializer.SerializeToElement(result);
    }

    [Fact]
    public void Initialize_EchoesSupportedVersionAndFallsBackToNewest()
    {
        var known = Handle("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""");
        Assert.Equal("2025-03-26", known.GetProperty("result").GetProperty("protocolVersion").GetString());
        Assert.Equal("eMCPy", known.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        // An unknown protocol version is answered with the newest supported one, not an error. A
        // string id is echoed back unchanged.
        var unknown = Handle("""{"jsonrpc":"2.0","id":"a","method":"initialize","params":{"protocolVersion":"1999-01-01"}}""");
        Assert.Equal("2025-06-18", unknown.GetProperty("result").GetProperty("protocolVersion").GetString());
        Assert.Equal("a", unknown.GetProperty("id").GetString());
    }

    [Fact]
    public void PingAndToolsList()
    {
        Assert.Equal(7, Handle("""{"jsonrpc":"2.0","id":7,"method":"ping"}""").GetProperty("id").GetInt64());
        var tools = Handle("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""").GetProperty("result").GetProperty("tools").EnumerateArray()
            .Select(t => t.GetProperty("name").GetString()).ToArray();
        // There must be exactly 49 tools with unique names. Adding or removing a tool means
        // updating this count.
        Assert.Equal(49, tools.Length);
        Assert.Equal(49, tools.Distinct().Count());
        Assert.Contains("emby_series_inventory", tools);
    }

    [Fact]
    public void NotificationsAndRepliesGetNoAnswer()
    {
        Assert.Null(Registry.HandleRequest("""{"jsonrpc":"2.0","method":"notifications/initialized"}"""));
        // A message without an id, or one carrying a result, gets null back, meaning nothing is
        // sent.
        Assert.Null(Registry.HandleRequest("""{"jsonrpc":"2.0","id":3,"result":{}}"""));
    }

    [Theory]
    [InlineData("{not json", -32700)]
    [InlineData("[1,2]", -32700)]
    [InlineData("""{"jsonrpc":"2.0","id":4}""", -32600)]
    [InlineData("""{"jsonrpc":"2.0","id":5,"method":"resources/list"}""", -32601)]
    [InlineData("""{"jsonrpc":"2.0","id":6,"method":"tools/call","params":{"name":"emby_nope"}}""", -32602)]
    public void Errors(string body, int code)
        => Assert.Equal(code, Handle(body).GetProperty("error").GetProperty("code").GetInt32());
}
