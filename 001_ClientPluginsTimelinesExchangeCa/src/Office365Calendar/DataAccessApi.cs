/*
 * Reads calendar events over HTTP with a bearer token. GetCalendarItems first reads the mailbox
 * time zone, then requests the calendar view page by page with that zone in a Prefer header, so
 * event times come back in the mailbox's zone. It follows each page's next link until a page has
 * none. Every request goes through Get, which throws on a failed status and deserializes the JSON
 * body with web defaults.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>Reads the signed-in user's calendar through Microsoft Graph (GRAPH_BASE_URI).</summary>
    public class DataAccessApi
    {
        /// <summary>
        /// Web defaults match property names case-insensitively, so JSON "value" binds to Value.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly HttpClient m_httpClient = new();

        private static Uri BaseUri => new(Environment.GetEnvironmentVariable("GRAPH_BASE_URI") ?? "https://graph.microsoft.com/v1.0/");

        public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
        {
            var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
            var items = new List<CalendarItem>();
            // Each bound is written in ISO 8601 round-trip form with the local offset that
            // DateTimeOffset gives a Local or Unspecified DateTime, then escaped for the query
            // string.
            var uri = new Uri(BaseUri, $"me/calendarView?startDateTime={Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))}&endDateTime={Uri.EscapeDataString(new DateTimeOffset(to).ToString("o"))}");
            while (uri != null)
            {
                var page = await Get<CalendarViewPage>(accessToken, uri, timeZone.TimeZone).ConfigureAwait(false);
                items.AddRange(page.Value);
                // The next link is an absolute URI that already carries the rest of the query, so
                // it replaces uri whole. A page without a next link ends the loop.
                uri = page.NextLink == null ? null : new Uri(page.NextLink);
            }
            return items.ToArray();
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            Get<Office365TimeZone>(accessToken, new Uri(BaseUri, "me/mailboxSettings"), null);

        /// <param name="timeZone">The time zone in which Graph gives event times; UTC when null.</param>
        private async Task<T> Get<T>(string accessToken, Uri uri, string timeZone)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (timeZone != null)
                request.Headers.Add("Prefer", $"outlook.timezone=\"{timeZone}\"");
            using var response = await m_httpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), JsonOptions);
        }

        private class CalendarViewPage
        {
            public List<CalendarItem> Value { get; set; }

            [JsonPropertyName("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }
}
