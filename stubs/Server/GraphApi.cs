// Stand-in for Microsoft Graph's calendar calls: the signed-in user's calendar view over a window
// (times in the time zone that the Prefer header names, else UTC) and the mailbox settings' time
// zone. The bearer token must be the one under "graph" in the data file.
using System;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn.Server;

internal static class GraphApi
{
    public static bool TryHandle(HttpListenerContext context, JsonElement data)
    {
        var path = context.Request.Url.AbsolutePath;
        if (!path.EndsWith("/me/calendarView") && !path.EndsWith("/me/mailboxSettings"))
            return false;
        var graph = data.GetProperty("graph");
        if (StandInServer.BearerToken(context.Request) != graph.GetProperty("accessToken").GetString())
            StandInServer.Respond(context, 401, "application/json", """{"error":{"code":"InvalidAuthenticationToken"}}""");
        else if (path.EndsWith("/me/mailboxSettings"))
            StandInServer.Respond(context, 200, "application/json", new JsonObject { ["timeZone"] = graph.GetProperty("timeZone").GetString() }.ToJsonString());
        else
        {
            var prefer = context.Request.Headers["Prefer"];
            // Only a Prefer header that starts with outlook.timezone= counts here, so one that
            // lists another preference first gives UTC, unlike Graph, which reads each preference.
            var timeZone = prefer != null && prefer.StartsWith("outlook.timezone=") ? prefer["outlook.timezone=".Length..].Trim('"') : "UTC";
            var from = DateTimeOffset.Parse(context.Request.QueryString["startDateTime"], CultureInfo.InvariantCulture);
            var to = DateTimeOffset.Parse(context.Request.QueryString["endDateTime"], CultureInfo.InvariantCulture);
            var events = new JsonArray();
            foreach (var item in graph.GetProperty("events").EnumerateArray())
            {
                var (start, end) = (ToUtc(item.GetProperty("start")), ToUtc(item.GetProperty("end")));
                if (start >= to || end <= from)
                    continue;
                var graphEvent = JsonNode.Parse(item.GetRawText());
                graphEvent["start"] = InTimeZone(start, timeZone);
                graphEvent["end"] = InTimeZone(end, timeZone);
                events.Add(graphEvent);
            }
            // All matches come in one response with no @odata.nextLink, and $top and $select are
            // ignored.
            StandInServer.Respond(context, 200, "application/json", new JsonObject { ["value"] = events }.ToJsonString());
        }
        return true;
    }

    private static DateTime ToUtc(JsonElement time) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse(time.GetProperty("dateTime").GetString(), CultureInfo.InvariantCulture),
            TimeZoneInfo.FindSystemTimeZoneById(time.GetProperty("timeZone").GetString()));

    private static JsonObject InTimeZone(DateTime utc, string timeZone) => new()
    {
        ["dateTime"] = TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById(timeZone)).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        ["timeZone"] = timeZone
    };
}
