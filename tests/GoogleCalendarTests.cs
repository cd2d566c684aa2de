/*
 * Tests for the Google Calendar plug-in: its registration, the activities of the checked calendars
 * for one day, dayview handling of a refused token, and a shifted day start. WithServer points
 * GOOGLE_CALENDAR_BASE_URI at a local server and restores it afterwards. For each token name it
 * writes a token file where the Google auth library keeps tokens, plus a timeline JSON that uses
 * the name as TimelineKey. The host then creates the timeline from that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using StandIn.Server;
using Xunit;

namespace Tests;

[Collection("environment")]
public class GoogleCalendarTests
{
    private const string SourceType = GoogleCalendarPlugin.SourceTypeName;
    private static readonly DateTime Day = new(2026, 12, 18);

    /// <summary>
    /// Each line is start, end, group and name, with the location in brackets; the all-day Offsite
    /// runs from midnight to midnight.
    /// </summary>
    private static readonly string[] DayActivities =
    [
        "2026-12-18 00:00 2026-12-19 00:00 Team Offsite",
        "2026-12-18 09:00 2026-12-18 09:15 Work Standup",
        "2026-12-18 14:00 2026-12-18 15:00 Work Design review [Room 4]",
        "2026-12-18 22:00 2026-12-19 00:00 Work Release night"
    ];

    [Fact]
    public void Host_registers_the_source_type_with_its_timeline_factory_fetcher_loader_and_wizard()
    {
        using var host = new TestHost().Start();
        var registry = host.Host.Registry;
        Assert.Equal(SourceType, registry.SourceTypes[SourceType].Name);
        Assert.IsType<GoogleCalendarTimeline>(registry.Create(SourceType, SourceType));
        Assert.IsType<GoogleCalendarActivityFetcher>(registry.ActivityFetchers[SourceType]);
        Assert.IsType<GoogleCalendarDayViewLoader>(registry.DayViewLoaders[SourceType]);
        // The wizard's view model is made through the container; its constructor stops at the hidden strings.
        Assert.Throws<NotSupportedException>(() => registry.AddTimelineViewModelFactories[SourceType]());
    }

    [Fact]
    public void Activities_are_the_days_events_of_the_checked_calendars()
    {
        WithServer(null, (host, timeline) =>
            Assert.Equal(DayActivities, Lines(host.Host.GetActivities(timeline("google-token"), Day, Day))));
    }

    [Fact]
    public void Dayview_gives_the_same_activities_and_reports_a_refused_token_as_failed()
    {
        WithServer(null, (host, timeline) =>
        {
            // The server accepts google-token and refuses refused-token.
            var (good, refused) = (timeline("google-token"), timeline("refused-token"));
            var loaded = host.Host.LoadDayView([good, refused], Day, Day.AddDays(1));
            Assert.Equal(DayActivities, Lines(loaded[good].Result.Activities));
            Assert.Null(loaded[refused].Result);
            // The error text is matched only as a substring of the exception message.
            Assert.Contains("Invalid Credentials [401]", loaded[refused].Error.Message);
        });
    }

    [Fact]
    public void An_all_day_event_of_the_next_day_reaching_into_a_shifted_day_is_left_out()
    {
        // DayStartShift moves the start of each day to 12:00, so the day before the test day
        // reaches to 12:00 on 2026-12-18. That span holds the 09:00 Standup, while the all-day
        // Offsite of 2026-12-18 overlaps it but is expected to be left out.
        WithServer(new() { ["DayStartShift"] = "12:00:00" }, (host, timeline) =>
            Assert.Equal(["2026-12-18 09:00 2026-12-18 09:15 Work Standup"],
                Lines(host.Host.GetActivities(timeline("google-token"), Day.AddDays(-1), Day.AddDays(-1)))));
    }

    private static string[] Lines(IEnumerable<Activity> activities) => activities.OrderBy(a => a.StartTime)
        .Select(a => $"{a.StartTime.LocalDateTime:yyyy-MM-dd HH:mm} {a.EndTime.LocalDateTime:yyyy-MM-dd HH:mm} {a.Group.DisplayName} {a.DisplayName}")
        .ToArray();

    /// <summary>
    /// Runs the test against the stand-in server; a timeline shows two of the three calendars and has
    /// the given access token stored as the Google library stores it, under the plug-in's content folder.
    /// </summary>
    private static void WithServer(Dictionary<string, string> settings, Action<TestHost, Func<string, Timeline>> test)
    {
        // Kept so the finally block restores the variable.
        var baseUri = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI");
        using var server = new StandInServer(Path.Combine(AppContext.BaseDirectory, "sample-data.json"));
        using var host = new TestHost().Start(settings);
        try
        {
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI", server.BaseAddress + "calendar/v3/");
            // The token files go in a folder under the data folder named after the plug-in's
            // namespace.
            var contentDir = Directory.CreateDirectory(Path.Combine(host.DataDir, "ClientPlugins.Timelines.GoogleCalendar")).FullName;
            test(host, token =>
            {
                // The file name is the token response type's full name, a dash and the token, and
                // the token is issued now with 3600 seconds to live, so it is read as unexpired.
                File.WriteAllText(Path.Combine(contentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + token),
                    $$"""{"access_token": "{{token}}", "token_type": "Bearer", "expires_in": 3600, "IssuedUtc": "{{DateTime.UtcNow:o}}"}""");
                var path = Path.Combine(host.DataDir, token + ".json");
                // The timeline checks two of the three sample calendars.
                File.WriteAllText(path, $$"""{"TimelineKey": "{{token}}", "Properties": {"CalendarsToShow": ["ann@example.com", "team@group.calendar.example.com"] } }""");
                return host.Host.CreateTimeline(SourceType, path);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI", baseUri);
        }
    }
}
