/*
 * Tests for the Exchange calendar plug-in: its registration with the host, activities read through
 * Graph for an Office365 timeline and through EWS for a legacy username and password timeline,
 * dayview loading, silent token renewal and clipping of items to a day window. WithServer starts a
 * local server over sample-data.json and points the GRAPH_BASE_URI and EWS_URL variables at it,
 * restoring them afterwards. It hands each test a factory that writes timeline JSON to a file and
 * has the host create the timeline from it. Lines turns activities into sorted strings, so each
 * check is a plain string comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using StandIn.Server;
using Xunit;

namespace Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, which keeps the process-wide
/// environment variables set by WithServer from clashing with GoogleCalendarTests, which is in the
/// same collection.
/// </summary>
[Collection("environment")]
public class ExchangeCalendarTests
{
    private const string SourceType = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
    /// <summary>
    /// WithServer replaces the text VALID with a UTC time one hour ahead, so the stored access
    /// token is unexpired; the renewal test also swaps the token cache bytes 1, 2, 3 for a real
    /// cache.
    /// </summary>
    private const string Office365Timeline = """{"Properties": {"AccessToken": "graph-token", "ValidUntilUtc": "VALID", "SerializedTokenCache": [1, 2, 3], "SerializedTokenCacheFormat": "MsalV3"}}""";
    /// <summary>
    /// Only the Password value is ever changed, to a different string, to make the server answer
    /// 401.
    /// </summary>
    private const string LegacyTimeline = """{"Properties": {"Username": "ann@example.com", "Password": "c2VjcmV0"}}""";
    /// <summary>
    /// Calls pass Day as both bounds of GetActivities, yet the expected lines cover the whole day,
    /// such as the all-day event from 2026-01-05 00:00 to 2026-01-06 00:00.
    /// </summary>
    private static readonly DateTime Day = new(2026, 1, 5);

    [Fact]
    public void Host_registers_the_source_type_with_its_timeline_factory_fetcher_loader_and_wizard()
    {
        using var host = new TestHost().Start();
        var registry = host.Host.Registry;
        Assert.Equal("Icons/exchange32.png", registry.SourceTypes[SourceType].Icon32Path);
        Assert.IsType<ExchangeCalendarTimeline>(registry.Create(SourceType, SourceType));
        Assert.IsType<ExchangeCalendarActivityFetcher>(registry.ActivityFetchers[SourceType]);
        Assert.IsType<ExchangeCalendarDayViewLoader>(registry.DayViewLoaders[SourceType]);
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[SourceType]());
    }

    [Fact]
    public void Office365_activities_are_the_days_events_in_local_time_with_location_and_categories()
    {
        // Timed sample events are given in UTC, hence Utc(9) and Utc(10, 30); the all-day Holiday
        // stays at local midnight. The match is exact, including the two spaces and the trailing
        // space in the display name.
        WithServer((host, timeline) => Assert.Equal(
            [
                "2026-01-05 00:00 2026-01-06 00:00 Exchange365 Holiday",
                $"{Utc(9)} {Utc(10, 30)} Exchange365 Planning (Location: Room 4)  [Blue/Work] "
            ],
            Lines(host.Host.GetActivities(timeline(Office365Timeline), Day, Day))));
    }

    [Fact]
    public void Legacy_activities_come_through_ews_and_a_wrong_password_is_refused()
    {
        WithServer((host, timeline) =>
        {
            // Legacy events come under the group Exchange365.ws, and their categories are joined
            // by a comma rather than a slash.
            Assert.Equal(
                [
                    "2026-01-05 00:00 2026-01-06 00:00 Exchange365.ws Conference",
                    $"{Utc(9)} {Utc(9, 15)} Exchange365.ws Standup (Location: Room 2)  [Team,Daily] "
                ],
                Lines(host.Host.GetActivities(timeline(LegacyTimeline), Day, Day)));

            var wrongPassword = timeline(LegacyTimeline.Replace("c2VjcmV0", "d3Jvbmc="));
            // ToList forces the enumeration, so the request runs inside Assert.Throws; the
            // server's refusal surfaces as an HttpRequestException carrying StatusCode
            // Unauthorized.
            var refusal = Assert.Throws<HttpRequestException>(() => host.Host.GetActivities(wrongPassword, Day, Day).ToList());
            Assert.Equal(HttpStatusCode.Unauthorized, refusal.StatusCode);
        });
    }

    [Fact]
    public void Dayview_gives_the_same_activities_for_both_timelines()
    {
        WithServer((host, timeline) =>
        {
            var timelines = new[] { timeline(Office365Timeline), timeline(LegacyTimeline) };
            // LoadDayView returns, for each timeline, a pair of Result and Error; its window runs
            // from Day to the next midnight.
            var loaded = host.Host.LoadDayView(timelines, Day, Day.AddDays(1));
            foreach (var t in timelines)
                Assert.Equal(Lines(host.Host.GetActivities(t, Day, Day)), Lines(loaded[t].Result.Activities));

            var wrongPassword = timeline(LegacyTimeline.Replace("c2VjcmV0", "d3Jvbmc="));
            // A refused timeline does not throw here: Result is null and the exception is kept in
            // Error.
            var refused = host.Host.LoadDayView([wrongPassword], Day, Day.AddDays(1))[wrongPassword];
            Assert.Null(refused.Result);
            Assert.Equal(HttpStatusCode.Unauthorized, Assert.IsType<HttpRequestException>(refused.Error).StatusCode);
        });
    }

    [Fact]
    public void An_expiring_Office365_token_is_renewed_silently_from_the_stored_token_cache_and_saved()
    {
        WithServer((host, timeline) =>
        {
            // VALID is replaced before WithServer sees the JSON, so WithServer's own replacement
            // finds nothing and the token stays expired as of 2020. Only the cache, which holds
            // graph-token, can supply a working token.
            var expiring = (ExchangeCalendarTimeline)timeline(Office365Timeline.Replace("graph-token", "expired-token")
                .Replace("VALID", "2020-01-01T00:00:00Z").Replace("1, 2, 3", TokenCache("graph-token")));
            Assert.Equal(Lines(host.Host.GetActivities(timeline(Office365Timeline), Day, Day)), Lines(host.Host.GetActivities(expiring, Day, Day)));
            // Renewal must also write the new token and its expiry back onto the timeline object,
            // not just use them for the one request.
            Assert.Equal("graph-token", expiring.AccessToken);
            Assert.True(DateTimeOffset.Parse(expiring.ValidUntilUtc) > DateTimeOffset.UtcNow);
        });
    }

    /// <summary>
    /// The window is local 2026-01-05 00:00 to 2026-01-06 00:00. Items that cross a bound are cut
    /// to it, so 23:00 to 01:00 the night before becomes 00:00 to 01:00. An item that ends exactly
    /// at the start, or starts exactly at the end, is dropped.
    /// </summary>
    [Theory]
    [InlineData("2026-01-05 10:00", "2026-01-05 11:00", "2026-01-05 10:00", "2026-01-05 11:00")]
    [InlineData("2026-01-04 23:00", "2026-01-05 01:00", "2026-01-05 00:00", "2026-01-05 01:00")]
    [InlineData("2026-01-05 23:00", "2026-01-06 01:00", "2026-01-05 23:00", "2026-01-06 00:00")]
    [InlineData("2026-01-04 22:00", "2026-01-05 00:00", null, null)]
    [InlineData("2026-01-06 00:00", "2026-01-06 01:00", null, null)]
    public void GetTimes_clips_the_item_to_the_window_and_drops_it_when_outside(string start, string end, string expectedStart, string expectedEnd)
    {
        // Only the DateTime parts are set; GetTimes is told to read them in TimeZoneInfo.Local.
        var item = new CalendarItem
        {
            Start = new DateTimeTimeZone { DateTime = DateTime.Parse(start) },
            End = new DateTimeTimeZone { DateTime = DateTime.Parse(end) }
        };
        var times = CalendarItemService.GetTimes(item, TimeZoneInfo.Local, Day, Day.AddDays(1));
        // For a dropped item times is null, so ?. yields null, which matches the null
        // expectations.
        Assert.Equal(expectedStart, times?.StartTime.ToString("yyyy-MM-dd HH:mm"));
        Assert.Equal(expectedEnd, times?.EndTime.ToString("yyyy-MM-dd HH:mm"));
    }

    /// <summary>
    /// The bytes, as a JSON list, of an MSAL token cache whose one account holds a refresh token and an access
    /// token for the Graph scopes, valid for another hour.
    /// </summary>
    private static string TokenCache(string accessToken)
    {
        // Expiry in Unix seconds one hour ahead; cached_at is one hour before it, which is the
        // current time.
        var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        // The same home account, environment and client id are shared by the account, the refresh
        // token and the access token entries, which ties them to one another and to the plug-in's
        // client id.
        var user = $"\"home_account_id\": \"uid.tid\", \"environment\": \"login.microsoftonline.com\", \"client_id\": \"{AuthenticationConstants.ClientId}\"";
        // In this $$ raw string, {{ }} interpolates and single braces stay literal JSON; target is
        // the Graph scopes joined by spaces.
        var json = $$"""
            { "Account": { "a": { {{user}}, "realm": "tid", "local_account_id": "uid", "username": "ann@example.com", "authority_type": "MSSTS" } },
              "RefreshToken": { "r": { {{user}}, "credential_type": "RefreshToken", "secret": "refresh-token" } },
              "AccessToken": { "t": { {{user}}, "credential_type": "AccessToken", "secret": "{{accessToken}}", "realm": "tid",
                "target": "{{string.Join(" ", AuthenticationConstants.GraphScopes)}}", "cached_at": "{{expires - 3600}}", "expires_on": "{{expires}}", "extended_expires_on": "{{expires}}" } } }
            """;
        // Decimal byte values separated by commas, so the result drops into the JSON array in
        // place of 1, 2, 3.
        return string.Join(", ", Encoding.UTF8.GetBytes(json));
    }

    /// <summary>A time of the test day given in UTC, as local time.</summary>
    private static string Utc(int hour, int minute = 0) =>
        new DateTime(2026, 1, 5, hour, minute, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// Sorting by start makes the fetcher's order irrelevant; times are shown in local time.
    /// </summary>
    private static string[] Lines(IEnumerable<Activity> activities) => activities.OrderBy(a => a.StartTime)
        .Select(a => $"{a.StartTime.LocalDateTime:yyyy-MM-dd HH:mm} {a.EndTime.LocalDateTime:yyyy-MM-dd HH:mm} {a.Group.DisplayName} {a.DisplayName}")
        .ToArray();

    /// <summary>Runs the test against the stand-in server, with timelines made from JSON through the host.</summary>
    private static void WithServer(Action<TestHost, Func<string, Timeline>> test)
    {
        // The previous values are kept so the finally block can restore them; restoring null
        // removes a variable that was unset before.
        var (graph, ews) = (Environment.GetEnvironmentVariable("GRAPH_BASE_URI"), Environment.GetEnvironmentVariable("EWS_URL"));
        // The using declarations dispose the host before the server.
        using var server = new StandInServer(Path.Combine(AppContext.BaseDirectory, "sample-data.json"));
        using var host = new TestHost().Start();
        try
        {
            Environment.SetEnvironmentVariable("GRAPH_BASE_URI", server.BaseAddress.ToString());
            Environment.SetEnvironmentVariable("EWS_URL", server.BaseAddress + "EWS/Exchange.asmx");
            test(host, json =>
            {
                var path = Path.Combine(host.DataDir, "timeline.json");
                // Every call overwrites the same timeline.json, and VALID becomes a round-trip
                // ("o") UTC time one hour ahead.
                File.WriteAllText(path, json.Replace("VALID", DateTime.UtcNow.AddHours(1).ToString("o")));
                return host.Host.CreateTimeline(SourceType, path);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("GRAPH_BASE_URI", graph);
            Environment.SetEnvironmentVariable("EWS_URL", ews);
        }
    }
}
