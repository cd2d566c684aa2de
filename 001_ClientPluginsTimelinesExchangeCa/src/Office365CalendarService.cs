/*
 * Supplies calendar events for an Exchange calendar timeline from an Office 365 data API, sharing
 * one credentials object across calls. Enumerate copies any token stored on the timeline into
 * those shared credentials and turns the yyyymmdd day range into date-times using the configured
 * day-start shift. It then hands the work to the importer along with this service and the decrypt
 * function. GetCalendarItems and GetTimezoneSetting renew the token first when needed, and only
 * when a timeline is passed do they write the renewed token back to it and persist it. They then
 * query with the shared access token.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication m_authentication;
        private readonly Office365Credentials m_credentials;
        private readonly TimelinesMessageClient m_TimelinesMessageClient;
        private readonly DataAccessApi m_dataAccessApi;
        private readonly IPE m_passwordEncryptor;
        private readonly GlobalAppSettings m_globalAppSettings;

        public Office365CalendarService(
            Office365Credentials globCredentials, 
            Office365Authentication authentication, 
            TimelinesMessageClient timelinesMessageClient,
            DataAccessApi dataAccessApi,
            IPE passwordEncryptor,
            GlobalAppSettings globalAppSettings)
        {
            m_credentials = globCredentials;
            m_authentication = authentication;
            m_TimelinesMessageClient = timelinesMessageClient;
            m_dataAccessApi = dataAccessApi;
            m_passwordEncryptor = passwordEncryptor;
            m_globalAppSettings = globalAppSettings;
        }

        /// <param name="startDate">First day, as yyyymmdd.</param>
        /// <param name="endDate">Last day, as yyyymmdd.</param>
        public Activity[] Enumerate(Timeline timeline, int startDate, int endDate, string query, Func<Group> getNewGroup, Func<Activity> getNewActivity)
        {
            // The direct cast throws InvalidCastException for any other timeline type.
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            // A timeline with no stored token leaves the shared credentials as they are.
            if (exchangeCalendarTimeline.AccessToken is not null)
                m_credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            var dayStartShift = m_globalAppSettings.GetSnapshot().GetDayStartShift();

            // The start day becomes the start of that day and the end day the end of its day, both
            // moved by the same shift.
            return ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline, getNewGroup, getNewActivity,
                startDate.AsStartDateTime(dayStartShift), endDate.AsEndDateTime(dayStartShift), this, m_passwordEncryptor.Decrypt, dayStartShift);
        }

        public async Task<CalendarItem[]> GetCalendarItems(
            DateTime from, DateTime to,
            ExchangeCalendarTimeline timeline = null)
        {
            await SynchronizeIfRequired(timeline).ConfigureAwait(false);

            return await m_dataAccessApi.GetCalendarItems(m_credentials.AccessToken, from, to).ConfigureAwait(false);
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await SynchronizeIfRequired(timeline).ConfigureAwait(false);

            return await m_dataAccessApi.GetCalendarTimeZoneSetting(m_credentials.AccessToken).ConfigureAwait(false);
        }

        private async Task SynchronizeIfRequired(ExchangeCalendarTimeline timeline = null,
            CancellationToken cancellationToken = default)
        {
            // Renews early rather than at expiry. For example, if the token is valid until 10:01
            // and it is now 10:00, then 10:01 is before 10:02, so it is renewed.
            if (m_credentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(2)))
            {
                // A null or empty token cache cannot support a silent refresh, so a full
                // authentication runs instead.
                if (m_credentials.SerializedTokenCache?.Any() != true)
                    await m_authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                else
                    await m_authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);

                // Without a timeline, the renewed token lives only in the shared credentials and
                // is not saved.
                if (timeline != null)
                {
                    SaveTimeline(timeline);
                }
            }
        }

        private void SaveTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = m_credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(m_credentials.ValidUntilUtc);

            // Each cache element is cast to int before being stored on the timeline.
            timeline.SerializedTokenCache = m_credentials.SerializedTokenCache.Select(a => (int)a).ToArray();
            timeline.SerializedTokenCacheFormat = m_credentials.SerializedTokenCacheFormat;

            // Blocks until the save completes, because this method is synchronous.
            var newTimeline = m_TimelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;

            // Copies the saved record's Timestamp onto the caller's timeline object, which
            // otherwise keeps its old value.
            timeline.Timestamp = newTimeline.Timestamp;
        }
    }
}
