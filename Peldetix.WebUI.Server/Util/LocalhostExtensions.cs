using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;

namespace Peldetix.WebUI.Server.Util;

public static class LocalhostExtensions
{
    /// <summary>
    /// Name of the query parameter with which a hub client tells its uuid.
    /// </summary>
    public const string UuidQueryParameter = "uuid";

    /// <summary>
    /// True when the request comes from this machine.
    /// </summary>
    public static bool IsFromLocalhost(this HttpRequest request)
    {
        return IsLocal(request.HttpContext.Connection);
    }

    /// <summary>
    /// True when the hub connection comes from this machine.
    /// </summary>
    public static bool IsFromLocalHost(this HubCallerContext context)
    {
        var connection = context.Features.Get<IHttpConnectionFeature>();
        if (connection == null)
            return false;

        return IsLocal(connection.RemoteIpAddress, connection.LocalIpAddress);
    }

    /// <summary>
    /// The client's uuid from the query string of the hub connection, or null.
    /// </summary>
    public static string? ExtractUuidFromQuery(this HubCallerContext context)
    {
        var httpContext = context.GetHttpContext();
        if (httpContext == null)
            return null;

        var uuid = httpContext.Request.Query[UuidQueryParameter].ToString();
        return string.IsNullOrWhiteSpace(uuid) ? null : uuid;
    }

    private static bool IsLocal(ConnectionInfo connection)
    {
        return IsLocal(connection.RemoteIpAddress, connection.LocalIpAddress);
    }

    private static bool IsLocal(IPAddress? remote, IPAddress? local)
    {
        // In-process test hosts have no remote address.
        if (remote == null)
            return true;

        return IPAddress.IsLoopback(remote) || remote.Equals(local);
    }
}
