/*
 * Tests the plugin's self-update in two ways. The first two tests start a TestServer with
 * auto-update on and a feed served by a loopback HttpListener. They wait for the update task's
 * worker to finish, then check the installed file, the backup, the pending-restart flag and the
 * status that the tools report. The other tests drive SelfUpdater directly through an in-memory
 * HttpMessageHandler against a temporary copy of the current assembly, and assert only the
 * resulting state.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using eMCPy.Update;

namespace eMCPy.Tests;

/// <summary>The self-update task in the server stand-in, with feed and newer build served on loopback.</summary>
[Collection("server")]
public class UpdateTests
{
    /// <summary>
    /// Newer is read from a "newer" folder beside the test binaries, and the first test expects its
    /// assembly version to be 9.9.0.0. Current is the running plugin's own bytes, expected both as
    /// the backup and as the untouched file.
    /// </summary>
    private static readonly byte[] Newer = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "newer", "eMCPy.dll"));
    private static readonly byte[] Current = File.ReadAllBytes(typeof(Plugin).Assembly.Location);
    /// <summary>
    /// Produces uppercase hex, as Convert.ToHexString does, and the feeds embed exactly this form.
    /// </summary>
    private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b));

    /// <summary>
    /// Serves any path ending in .json with the feed text and every other path with the dll bytes,
    /// so a relative url in the feed resolves to the same port.
    /// </summary>
    private sealed class FeedServer : IDisposable
    {
        private readonly HttpListener listener = new();
        public readonly string Url;

        public FeedServer(string feed, byte[] dll)
        {
            var port = TestServer.FreePort();
            Url = $"http://127.0.0.1:{port}/latest.json";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Answers requests in the background until Dispose closes the listener, which ends
            // this loop.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    // A relative url such as "eMCPy-9.9.0.dll" does not end in .json, so it
                    // receives the dll.
                    var body = ctx.Request.Url!.AbsolutePath.EndsWith(".json") ? Encoding.UTF8.GetBytes(feed) : dll;
                    ctx.Response.OutputStream.Write(body);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Besides enabling the update and naming the feed, it allows the update task key and turns on
    /// write tools, which the emby_run_task call in the first test uses.
    /// </summary>
    private static string Config(string url) => $"<EnableAutoUpdate>true</EnableAutoUpdate><UpdateFeedUrl>{url}</UpdateFeedUrl><AllowedTaskKeys>{UpdateTask.TaskKey}</AllowedTaskKeys><EnableWriteTools>true</EnableWriteTools>";

    [Fact]
    public async Task StartupAndQueuedRun_InstallNewerBuildWithBackup()
    {
        using var feed = new FeedServer($$"""{"version":"9.9.0","url":"eMCPy-9.9.0.dll","sha256":"{{Sha(Newer)}}","notes":"Neu"}""", Newer);
        using var server = new TestServer(Config(feed.Url));
        // The startup run is awaited through the worker's Completion, so the assertions below see
        // the finished install.
        await server.Host.Tasks.Worker(UpdateTask.TaskKey).Completion;

        Assert.Equal(new Version(9, 9, 0, 0), AssemblyName.GetAssemblyName(server.Host.Plugin.AssemblyFilePath).Version);
        // The backup is named after the replaced version, 1.0.0.
        Assert.Equal(Current, File.ReadAllBytes(Path.Combine(server.Host.Plugin.StateDirectory, "backup", "eMCPy-1.0.0.dll")));
        Assert.True((await server.Tool("emby_server_diagnostics")).GetProperty("pendingRestart").GetBoolean());
        var self = (await server.Tool("emby_plugins")).GetProperty("emcpySelfUpdate");
        Assert.Equal("installed_restart_pending", self.GetProperty("lastCheck").GetProperty("state").GetString());

        // A manual run is only queued, so its Completion is awaited again before the status is
        // read.
        Assert.Equal("queued", (await server.Tool("emby_run_task", new { key = UpdateTask.TaskKey, dryRun = false, confirm = true })).GetProperty("status").GetString());
        await server.Host.Tasks.Worker(UpdateTask.TaskKey).Completion;
        Assert.Contains("Version 9.9.0 ist installiert", (await server.Tool("emby_plugins")).GetProperty("emcpySelfUpdate").GetProperty("lastCheck").GetProperty("message").GetString());
    }

    [Fact]
    public async Task WrongChecksum_ReplacesNothing()
    {
        // Sixty-four 'a' characters form well-formed hex that cannot match, so the state is
        // checksum_mismatch rather than the invalid_feed that "zz" gives below.
        using var feed = new FeedServer($$"""{"version":"9.9.0","url":"/eMCPy.dll","sha256":"{{new string('a', 64)}}"}""", Newer);
        using var server = new TestServer(Config(feed.Url));
        await server.Host.Tasks.Worker(UpdateTask.TaskKey).Completion;
        Assert.Equal(Current, File.ReadAllBytes(server.Host.Plugin.AssemblyFilePath));
        Assert.False(server.Host.AppHost.HasPendingRestart);
        Assert.Equal("checksum_mismatch", (await server.Tool("emby_plugins")).GetProperty("emcpySelfUpdate").GetProperty("lastCheck").GetProperty("state").GetString());
    }

    /// <summary>
    /// Answers each request synchronously from the delegate, with no network involved.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(answer(request));
    }

    /// <summary>Runs the updater against the handler; every case here must leave the installed file as it was.</summary>
    private static UpdateStatus Run(string feedUrl, Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        // Each call gets a fresh temporary directory holding a copy of Current, so cases do not
        // share files.
        var dir = Directory.CreateTempSubdirectory("emcpy-update-").FullName;
        var assembly = Path.Combine(dir, "eMCPy.dll");
        File.WriteAllBytes(assembly, Current);
        var config = new PluginConfiguration { UpdateFeedUrl = feedUrl };
        // The updater is told it is running version 1.0.0 on server 4.8.10, which is why a
        // minServerVersion of 5.0 yields server_too_old.
        var status = new SelfUpdater(new Handler(answer), () => config, assembly, new Version(1, 0, 0), new Version(4, 8, 10), Path.Combine(dir, "state"), null).Run(CancellationToken.None);
        Assert.Equal(Current, File.ReadAllBytes(assembly));
        Directory.Delete(dir, true);
        return status;
    }

    /// <summary>
    /// Replaces the placeholder "SHA" with the real hash of the served dll (Newer by default), so
    /// only feeds spelling SHA carry a matching checksum.
    /// </summary>
    private static Func<HttpRequestMessage, HttpResponseMessage> Serve(string feed, byte[]? dll = null) => request => new HttpResponseMessage(HttpStatusCode.OK)
    {
        Content = request.RequestUri!.AbsolutePath.EndsWith(".json") ? new StringContent(feed.Replace("SHA", Sha(dll ?? Newer))) : new ByteArrayContent(dll ?? Newer)
    };

    /// <summary>
    /// Cases: version 1.0.0 equals the current one; 5.0 exceeds 4.8.10; an absolute url on another
    /// host; a malformed hash; a feed claiming 9.9.1 while the file is 9.9.0; text that is not
    /// JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"version":"1.0.0","sha256":"SHA"}""", "up_to_date")]
    [InlineData("""{"version":"9.9.0","url":"x.dll","sha256":"SHA","minServerVersion":"5.0"}""", "server_too_old")]
    [InlineData("""{"version":"9.9.0","url":"https://other.example/x.dll","sha256":"SHA"}""", "invalid_feed")]
    [InlineData("""{"version":"9.9.0","url":"x.dll","sha256":"zz"}""", "invalid_feed")]
    [InlineData("""{"version":"9.9.1","url":"x.dll","sha256":"SHA"}""", "invalid_assembly")]
    [InlineData("""kein json""", "invalid_feed")]
    public void FeedRules(string feed, string state) => Assert.Equal(state, Run("https://updates.example/latest.json", Serve(feed)).State);

    [Fact]
    public void OtherAssemblyWithMatchingHash_IsRefused()
    {
        // An Emby library assembly is served with its own correct hash, yet the updater still
        // refuses it as an invalid assembly.
        var other = File.ReadAllBytes(typeof(MediaBrowser.Common.Plugins.IPlugin).Assembly.Location);
        Assert.Equal("invalid_assembly", Run("https://updates.example/latest.json", Serve("""{"version":"9.9.0","url":"x.dll","sha256":"SHA"}""", other)).State);
    }

    /// <summary>
    /// Plain http to a named host, embedded credentials and ftp are all treated as unconfigured,
    /// while http to a private LAN address is accepted.
    /// </summary>
    [Theory]
    [InlineData("http://updates.example/latest.json", "not_configured")]
    [InlineData("https://nutzer:pw@updates.example/latest.json", "not_configured")]
    [InlineData("ftp://updates.example/latest.json", "not_configured")]
    [InlineData("http://192.168.10.20/latest.json", "up_to_date")]
    public void FeedUrlRules(string url, string state) => Assert.Equal(state, Run(url, Serve("""{"version":"1.0.0","sha256":"SHA"}""")).State);

    /// <summary>
    /// The 302 response carries no Location header, and like the 500 it ends in the generic error
    /// state.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "auth_required_or_not_found")]
    [InlineData(HttpStatusCode.NotFound, "auth_required_or_not_found")]
    [InlineData(HttpStatusCode.Redirect, "error")]
    [InlineData(HttpStatusCode.InternalServerError, "error")]
    public void HttpFailures(HttpStatusCode code, string state) => Assert.Equal(state, Run("https://updates.example/latest.json", _ => new HttpResponseMessage(code)).State);

    [Fact]
    public void OversizedFeed_IsRefused()
    {
        // The body is 65,537 spaces, one byte more than 64 KiB.
        var status = Run("https://updates.example/latest.json", _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(new string(' ', 64 * 1024 + 1)) });
        Assert.Equal(("error", "Datei zu groß."), (status.State, status.Message));
    }
}
