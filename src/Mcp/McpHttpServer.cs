/*
 * Serves MCP JSON-RPC over HTTP with an HttpListener. Start registers one listener prefix and
 * starts a background accept loop, and each accepted request runs on its own task. A request is
 * checked in this order: origin, CORS preflight, path, method, then API key. Its body then goes to
 * the shared tool registry, and the result is written back as JSON. Stop cancels the shared token
 * and closes the listener, which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;

namespace eMCPy.Mcp
{
    public class McpHttpServer
    {
        private readonly ILogger _logger;
        private readonly IJsonSerializer _json;
        private readonly int _port;
        private readonly string _listenAddress;
        private readonly string _apiKey;
        private readonly HttpListener _listener;
        /// <summary>
        /// Shared with the accept loop. Stop cancels it and never resets it, so an instance is not
        /// restarted after Stop.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        // Wiederverwendet eine einzige Tool-Registry, statt pro Request ein
        // neues Objekt zu erzeugen.
        private readonly McpToolRegistry _tools;

        public McpHttpServer(ILogger logger, IJsonSerializer json, int port, string listenAddress, string apiKey)
        {
            _logger = logger;
            _json = json;
            _port = port;
            // An empty or null address means all interfaces. Start uses this value both for the
            // prefix and for its status text.
            _listenAddress = string.IsNullOrEmpty(listenAddress) ? "0.0.0.0" : listenAddress;
            // Null becomes empty, and an empty key switches off the API-key check in HandleAsync.
            _apiKey = apiKey ?? string.Empty;
            _listener = new HttpListener();
            _tools = new McpToolRegistry(_logger, _json);
        }

        /// <summary>
        /// Never throws. Failures such as an occupied port are logged and returned as a "Fehler:"
        /// status string instead.
        /// </summary>
        public string Start()
        {
            try
            {
                var prefix = OriginPolicy.ListenerPrefix(_listenAddress, _port);
                _listener.Prefixes.Add(prefix);
                _listener.Start();
                _logger.Info("[eMCPy] MCP-Server lauscht auf {0}mcp", prefix);
                // Warnung, wenn bewusst per Wildcard, aber ohne Zugangsschutz
                if (OriginPolicy.IsWildcard(prefix) && string.IsNullOrEmpty(_apiKey))
                    _logger.Warn("[eMCPy] MCP-Server ist ohne API-Key auf allen Interfaces erreichbar. " +
                                 "API-Key setzen oder Listen-Adresse einschränken.");
                // Not awaited, so Start returns as soon as the listener is running, before any
                // request has been accepted.
                Task.Run(() => ListenAsync(_cts.Token));
                return $"Lauscht auf {_listenAddress}:{_port}";
            }
            catch (Exception ex)
            {
                _logger.ErrorException("[eMCPy] MCP-Server konnte nicht starten", ex);
                return "Fehler: " + ex.Message;
            }
        }

        public void Stop()
        {
            // A listener that never started, or failed to start, is left alone.
            if (!_listener.IsListening)
            {
                return;
            }

            // Cancelling first means the loop's condition is false once the pending
            // GetContextAsync fails after _listener.Stop.
            _cts.Cancel();
            _listener.Stop();
            _listener.Close();
            _logger.Info("[eMCPy] MCP-Server gestoppt.");
        }

        private async Task ListenAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Any exception ends the loop for good, including the one thrown when the
                    // listener is stopped. There is no retry.
                    break;
                }

                // Not awaited, so requests run in parallel and all share the one _tools instance.
                // HandleAsync catches its own exceptions.
                _ = Task.Run(() => HandleAsync(ctx));
            }
        }

        private async Task HandleAsync(HttpListenerContext ctx)
        {
            try
            {
                var req = ctx.Request;
                var resp = ctx.Response;
                resp.ContentType = "application/json";

                // Jeder Request muss von einem freigegebenen Origin kommen.
                var origin = req.Headers["Origin"];
                // The configuration is read on every request, so changes to the allowed origins
                // apply without a restart. If no plugin instance exists, nulls are passed to the
                // policy.
                var cfg = Plugin.Instance?.Configuration;
                if (!OriginPolicy.IsAllowed(origin, cfg?.ServerUrl, cfg?.AllowedOrigins))
                {
                    _logger.Warn("[eMCPy] Request von nicht erlaubtem Origin abgewiesen: {0}", origin);
                    resp.StatusCode = 403;
                    await WriteJsonAsync(resp, new { error = "Origin nicht erlaubt. Im Plugin unter 'Erlaubte Origins' eintragen." });
                    return;
                }
                // Headers are added here, before the preflight, path, method and key checks, so
                // their error responses also carry CORS headers.
                ApplyCors(resp, origin);

                // CORS-Preflight der Web-Oberflächen
                if (req.HttpMethod == "OPTIONS")
                {
                    resp.StatusCode = 204;
                    resp.Close();
                    return;
                }

                // Nur der MCP-Endpunkt /mcp wird bedient (Streamable HTTP).
                var path = req.Url.AbsolutePath.TrimEnd('/');
                if (!path.Equals("/mcp", StringComparison.OrdinalIgnoreCase))
                {
                    resp.StatusCode = 404;
                    await WriteJsonAsync(resp, new { error = "Nicht gefunden. Nutze POST /mcp" });
                    return;
                }

                if (req.HttpMethod != "POST")
                {
                    resp.StatusCode = 405;
                    resp.AddHeader("Allow", "POST, OPTIONS");
                    await WriteJsonAsync(resp, new { error = "Methode nicht erlaubt. Nutze POST /mcp" });
                    return;
                }

                // X-Api-Key is checked first. "Authorization: Bearer abc" is used only if that
                // header is empty, and yields "abc" because Substring(7) skips "Bearer ".
                if (!string.IsNullOrEmpty(_apiKey))
                {
                    var provided = req.Headers["X-Api-Key"];
                    if (string.IsNullOrEmpty(provided))
                    {
                        var auth = req.Headers["Authorization"];
                        if (auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                            provided = auth.Substring(7);
                    }
                    // Exact, case-sensitive comparison. A missing key leaves provided null, which
                    // never equals a non-empty key.
                    if (provided != _apiKey)
                    {
                        resp.StatusCode = 401;
                        await WriteJsonAsync(resp, new { error = "Ungültiger API-Key" });
                        return;
                    }
                }

                // The body is decoded with the encoding the request declares.
                using (var reader = new StreamReader(req.InputStream, req.ContentEncoding))
                {
                    var body = await reader.ReadToEndAsync();
                    var result = _tools.HandleRequest(body);
                    // A null result marks a JSON-RPC notification, which is answered without a
                    // body.
                    if (result == null)
                    {
                        // Notification: kein JSON-RPC-Body zurück (202 Accepted)
                        resp.StatusCode = 202;
                        resp.Close();
                        return;
                    }
                    await WriteJsonAsync(resp, result);
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("[eMCPy] Fehler bei MCP-Request", ex);
                try
                {
                    // Writing the error can itself fail, for example after the response is already
                    // closed. That second failure is ignored.
                    ctx.Response.StatusCode = 500;
                    await WriteJsonAsync(ctx.Response, new { error = ex.Message });
                }
                catch
                {
                }
            }
        }

        // CORS streng auf den freigegebenen Origin begrenzen – nie "*".
        private void ApplyCors(HttpListenerResponse resp, string origin)
        {
            if (string.IsNullOrEmpty(origin))
                return; // kein Browser-Request -> keine CORS-Header nötig

            resp.AddHeader("Access-Control-Allow-Origin", origin);
            resp.AddHeader("Vary", "Origin");
            resp.AddHeader("Access-Control-Allow-Methods", "POST, OPTIONS");
            resp.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Api-Key, Authorization, Mcp-Protocol-Version, Mcp-Session-Id");
            // Browsers may cache the preflight for 86400 seconds, which is one day.
            resp.AddHeader("Access-Control-Max-Age", "86400");
        }

        private async Task WriteJsonAsync(HttpListenerResponse resp, object obj)
        {
            var json = _json.SerializeToString(obj);
            var bytes = Encoding.UTF8.GetBytes(json);
            // The length is counted in UTF-8 bytes, not characters. For example, "ü" counts as 2.
            resp.ContentLength64 = bytes.Length;
            await resp.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            // Closing here ends the response, so every path that calls WriteJsonAsync must not
            // touch resp afterwards.
            resp.Close();
        }
    }
}
