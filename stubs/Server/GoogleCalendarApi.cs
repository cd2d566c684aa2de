// Stand-in for the Google Calendar v3 API (www.googleapis.com/calendar/v3/): the account's calendar
// list and a calendar's events in the requested window, for the bearer token that the data file's
// "google" entry holds; any other token gets 401.
using System;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace StandIn.Server;

internal static class GoogleCalendarApi
{
    private const string Prefix = "/calendar/v3/";

    public static bool TryHandle(HttpListenerContext context, JsonElement data)
    {
        var path = context.Request.Url.AbsolutePath;
        if (!path.StartsWith(Prefix) || !data.TryGetProperty("google", out var google))
            return false;
        if (StandInServer.BearerToken(context.Request) != google.GetProperty("accessToken").GetString())
        {
            StandInServer.Respond(context, 401, "application/json", """{"error": {"code": 401, "message": "Invalid Credentials"}}""");
            return true;
        }

        var segments = path[Prefix.Length..].Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (segments is ["users", "me", "calendarList"])
        {
            StandInServer.Respond(context, 200, "application/json", JsonSerializer.Serialize(new { items = google.GetProperty("calendars") }));
            return true;
        }
        if (segments is ["calendars", var calendarId, "events"] && google.GetProperty("events").TryGetProperty(calendarId, out var events))
        {
            var query = context.Request.QueryString;
            var from = query["timeMin"] is { } timeMin ? DateTimeOffset.Parse(timeMin) : DateTimeOffset.MinValue;
            var to = query["timeMax"] is { } timeMax ? DateTimeOffset.Parse(timeMax) : DateTimeOffset.MaxValue;
            var items = events.EnumerateArray().Where(e => Time(e, "end") > from && Time(e, "start") < to).ToArray();
            StandInServer.Respond(context, 200, "application/json", JsonSerializer.Serialize(new { items }));
            return true;
        }
        return false;
    }

    /// <summary>An event's start or end: its dateTime, or for an all-day event its date at local midnight.</summary>
    private static DateTimeOffset Time(JsonElement e, string name)
    {
        var time = e.GetProperty(name);
        return DateTimeOffset.Parse((time.TryGetProperty("dateTime", out var dateTime) ? dateTime : time.GetProperty("date")).GetString());
    }
}
