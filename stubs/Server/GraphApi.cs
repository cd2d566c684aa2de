using System.Net;
using System.Text.Json;

namespace StandIn.Server;

internal static class GraphApi
{
    public static bool TryHandle(HttpListenerContext context, JsonElement data) => false;
}
