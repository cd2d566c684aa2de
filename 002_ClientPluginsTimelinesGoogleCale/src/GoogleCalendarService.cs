/*
 * Wraps the Google Calendar API for one account per timeline key. GetCredentialsAsync signs in and
 * stores the token in a file store under the content folder. Later calls rebuild a CalendarService
 * from that stored token. GetCalendarList lists the account's calendars with their colors, and
 * GetCalendarEvents reads the chosen calendars' events with recurrences expanded and times moved
 * to local time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ManicTime.GoogleCalendar;

public class GoogleCalendarService(string contentDir)
{
    private const string ClientId = "YOUR_CLIENT_ID";
    private const string ClientSecret = "YOUR_CLIENT_SECRET";
    /// <summary>
    /// Read-only calendar access is the only scope requested.
    /// </summary>
    private static readonly string[] Scopes = { CalendarService.Scope.CalendarReadonly };

    private readonly string _contentDir = contentDir;

    private ClientSecrets Secrets => new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret };

    /// <summary>
    /// Google's installed-app authorization; the token is stored under the content folder, keyed by the timeline key.
    /// </summary>
    public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken) =>
        GoogleWebAuthorizationBroker.AuthorizeAsync(Secrets, Scopes, timelineKey, cancellationToken, new FileDataStore(_contentDir, true));

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        var service = await CreateServiceAsync(timelineKey);
        var calendars = await service.CalendarList.List().ExecuteAsync();
        // WPF's ColorConverter parses each calendar's color string, and a value it cannot parse
        // throws.
        return calendars.Items.Select(c => new GoogleCalendarListItem
        {
            Id = c.Id,
            Summary = c.Summary,
            Description = c.Description,
            BackgroundColor = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c.BackgroundColor))
        }).ToArray();
    }

    public async Task<IEnumerable<GoogleCalendarEvents>> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        var service = await CreateServiceAsync(timelineKey);
        // The full list is read to get each chosen calendar's title and color; chosen ids missing
        // from the list are skipped.
        var calendars = await service.CalendarList.List().ExecuteAsync();
        var result = new List<GoogleCalendarEvents>();
        foreach (var calendar in calendars.Items.Where(c => calendarIds.Contains(c.Id)))
        {
            var request = service.Events.List(calendar.Id);
            // SingleEvents expands recurring events into separate occurrences, each with its own
            // id.
            request.SingleEvents = true;
            request.TimeMin = from;
            request.TimeMax = to;
            var events = await request.ExecuteAsync();
            // Only R, G and B reach RgbValuesToColor, so any alpha is dropped.
            var color = ColorTranslator.FromHtml(calendar.BackgroundColor);
            result.Add(new GoogleCalendarEvents(calendar.Id, calendar.Summary, ColorHelper.RgbValuesToColor(color.R, color.G, color.B),
                events.Items.Select(e => new GoogleCalendarEvent(e.Id, e.Summary, e.Location, e.Description, e.Start.Date != null, ToLocalTime(e.Start), ToLocalTime(e.End))).ToArray()));
        }
        return result;
    }

    /// <summary>An all-day event has a date, which is the local day; a timed event has a time with its offset.</summary>
    private static DateTimeOffset ToLocalTime(EventDateTime time) =>
        time.Date != null ? new DateTimeOffset(DateTime.Parse(time.Date)) : DateTimeOffset.Parse(time.DateTimeRaw).ToLocalTime();

    /// <summary>A service that calls with the stored token, without a browser.</summary>
    private async Task<CalendarService> CreateServiceAsync(string timelineKey)
    {
        // The flow reads back the token that GetCredentialsAsync stored under the same key and
        // folder, and the UserCredential can refresh that token when it expires.
        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer { ClientSecrets = Secrets, Scopes = Scopes, DataStore = new FileDataStore(_contentDir, true) });
        var token = await flow.LoadTokenAsync(timelineKey, CancellationToken.None);
        return new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = new UserCredential(flow, timelineKey, token),
            BaseUri = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI") ?? "https://www.googleapis.com/calendar/v3/"
        });
    }
}

public record GoogleCalendarEvents(string Id, string Title, int Color, GoogleCalendarEvent[] CalendarEvents);

public record GoogleCalendarEvent(string Id, string Summary, string Location, string Description, bool IsAllDay, DateTimeOffset StartTime, DateTimeOffset EndTime);
