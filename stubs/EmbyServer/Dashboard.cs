// Stand-in for the Emby dashboard's part for this plug-in: serves the plug-in's pages by the names
// that GetPages returns, the plug-in configuration API, and the few dashboard objects the page calls.
using System.Net;
using System.Text;
using System.Text.Json;
using eMCPy;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Plugins;

namespace EmbyServer;

public sealed class Dashboard : IDisposable
{
    private readonly Plugin plugin;
    private readonly ILogger logger;
    private readonly HttpListener listener = new();

    // The dashboard objects that plug-in pages call, and the loader that runs a page's controller.
    private const string Shell = """
        <!DOCTYPE html>
        <html lang="de"><head><meta charset="utf-8"><title>Emby Dashboard (Stand-in)</title></head><body>
        <div id="toast" role="status"></div>
        <script>
        window.ApiClient = {
          getPluginConfiguration: id => fetch('/emby/Plugins/' + id + '/Configuration').then(r => r.json()),
          updatePluginConfiguration: (id, config) => fetch('/emby/Plugins/' + id + '/Configuration',
            { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(config) })
            .then(r => { if (!r.ok) throw new Error('HTTP ' + r.status); return { UpdateResult: 'ok' }; })
        };
        window.Dashboard = {
          showLoadingMsg: () => document.body.classList.add('loading'),
          hideLoadingMsg: () => document.body.classList.remove('loading'),
          processPluginConfigurationUpdateResult: () => {
            Dashboard.hideLoadingMsg();
            document.getElementById('toast').textContent = 'Einstellungen gespeichert.';
          }
        };
        </script>
        {{PAGE}}
        <script type="module">
        const view = document.querySelector('[data-role="page"]');
        const controller = await import('/web/configurationpage?name=' + view.dataset.controller.replace('__plugin/', ''));
        controller.default(view, {});
        view.dispatchEvent(new CustomEvent('viewshow'));
        </script>
        </body></html>
        """;

    public Dashboard(Plugin plugin, int port, ILogger logger)
    {
        this.plugin = plugin;
        this.logger = logger;
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        _ = Task.Run(Listen);
    }

    private async Task Listen()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var (req, resp) = (ctx.Request, ctx.Response);
        try
        {
            var path = req.Url!.AbsolutePath.TrimEnd('/');
            var parts = path.Split('/');
            // No authentication is checked on these configuration routes in this stub, whereas
            // Emby's server serves them only to an authenticated session.
            var isConfig = parts is [_, "emby", "Plugins", var id, "Configuration"] && Guid.TryParse(id, out var guid) && guid == plugin.Id;
            if (path == "" || path == "/web")
            {
                resp.Redirect("/web/configurationpage?name=" + plugin.GetPages().First().Name);
            }
            else if (path == "/web/configurationpage" && plugin.GetPages().FirstOrDefault(p => p.Name == req.QueryString["name"]) is { } page)
            {
                var text = Resource(page);
                var html = page.EmbeddedResourcePath.EndsWith(".html", StringComparison.Ordinal);
                Write(resp, html ? Shell.Replace("{{PAGE}}", text) : text, html ? "text/html" : "application/javascript");
            }
            else if (isConfig && req.HttpMethod == "GET")
            {
                Write(resp, JsonSerializer.Serialize(plugin.Configuration, plugin.ConfigurationType), "application/json");
            }
            else if (isConfig && req.HttpMethod == "POST")
            {
                using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                var config = (BasePluginConfiguration)JsonSerializer.Deserialize(reader.ReadToEnd(), plugin.ConfigurationType, Seed.Json)!;
                plugin.UpdateConfiguration(config);
                resp.StatusCode = 204;
            }
            else
            {
                resp.StatusCode = 404;
            }
        }
        catch (Exception ex)
        {
            logger.ErrorException("Dashboard-Anfrage fehlgeschlagen: " + req.Url, ex);
            resp.StatusCode = 500;
        }
        resp.Close();
    }

    private string Resource(PluginPageInfo page)
    {
        using var stream = plugin.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath)
            ?? throw new FileNotFoundException("Eingebettete Ressource fehlt: " + page.EmbeddedResourcePath);
        return new StreamReader(stream).ReadToEnd();
    }

    private static void Write(HttpListenerResponse resp, string text, string contentType)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        resp.ContentType = contentType + "; charset=utf-8";
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes);
    }

    public void Dispose()
    {
        listener.Stop();
        listener.Close();
    }
}
