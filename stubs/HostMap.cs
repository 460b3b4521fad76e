// Stand-in wiring (not Unity, not BestHTTP): sends every "*.example" URL the app names to the
// server stand-in at the address in the setting DRAVOTIX_SERVER, keeping path and query; the
// original host name travels in the header X-Original-Host. No other address is rewritten.
using System;

namespace Dravotix.Stubs
{
    public static class HostMap
    {
        public const string OriginalHostHeader = "X-Original-Host";

        public static string Map(string url, out string originalHost)
        {
            originalHost = null;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return url;
            string server = Environment.GetEnvironmentVariable("DRAVOTIX_SERVER");
            if (string.IsNullOrEmpty(server) || !uri.Host.EndsWith(".example", StringComparison.OrdinalIgnoreCase)) return url;
            originalHost = uri.Host;
            return server.TrimEnd('/') + uri.PathAndQuery;
        }
    }
}
