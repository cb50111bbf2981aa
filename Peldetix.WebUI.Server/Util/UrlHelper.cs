using System.Net;

namespace Peldetix.WebUI.Server.Util;

public static class UrlHelper
{
    /// <summary>
    /// True when the origin (a URL such as "http://localhost:4200") names this machine.
    /// </summary>
    public static bool IsLocalHost(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
            return false;

        if (uri.IsLoopback)
            return true;

        return IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
    }
}
