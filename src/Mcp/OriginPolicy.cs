/*
 * Builds the listener prefix for the MCP server's listen address and decides whether a request's
 * Origin header is allowed. It also classifies IP addresses as private or loopback. Origins are
 * compared after BaseUrl reduces them to lowercase scheme, host and non-default port, so paths,
 * queries and explicit default ports never affect the result.
 */
using System.Net;
using System.Net.Sockets;

namespace eMCPy.Mcp;

/// <summary>
/// Listener-Präfix und Origin-Prüfung des MCP-Servers. Requests ohne Origin (keine Browser) sind
/// erlaubt; sonst nur die normalisierten Basis-URLs von ServerUrl und AllowedOrigins.
/// </summary>
public static class OriginPolicy
{
    public static string ListenerPrefix(string listenAddress, int port)
    {
        var address = (listenAddress ?? string.Empty).Trim();
        if (address is "" or "0.0.0.0" or "*" or "+" or "::" or "[::]")
            return $"http://+:{port}/";
        if (IPAddress.TryParse(address.Trim('[', ']'), out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
            return $"http://[{ip}]:{port}/";
        return $"http://{address}:{port}/";
    }

    /// <summary>
    /// Accepts both wildcard forms, although ListenerPrefix only ever produces the + form.
    /// </summary>
    public static bool IsWildcard(string prefix)
        => prefix.StartsWith("http://+:", StringComparison.Ordinal) || prefix.StartsWith("http://*:", StringComparison.Ordinal);

    public static bool IsAllowed(string? origin, string? serverUrl, string? allowedOrigins)
    {
        // A request with no Origin header passes. An Origin that is present but not an absolute
        // http or https URL is rejected on the next check.
        if (string.IsNullOrEmpty(origin)) return true;
        var requested = BaseUrl(origin);
        if (requested is null) return false;
        return (allowedOrigins ?? string.Empty).Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Append(serverUrl)
            .Any(candidate => BaseUrl(candidate) == requested);
    }

    /// <summary>Schema, Host und nicht standardmäßiger Port, kleingeschrieben; sonst null.</summary>
    private static string? BaseUrl(string? url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        return (uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port)).ToLowerInvariant();
    }

    public static bool IsPrivateOrLoopback(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            // Covers 10/8, 172.16/12, 192.168/16 and link-local 169.254/16. For IPv6, only
            // link-local and unique-local addresses count.
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }
        return ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal;
    }
}
