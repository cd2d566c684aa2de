using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Generates activities from Google Calendar timeline.
    /// </summary>
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Initializes a new instance of the <see cref="GoogleCalendarActivityFetcher"/> class.
        /// </summary>
        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Enumerates activities that are in given timeline and that start between given start and end date.
        /// </summary>
        /// <param name="timeline">Timeline to enumerate.</param>
        /// <param name="startDate">Start date in <see cref="DateHelper.GetDayStartDateTime"/> format.</param>
        /// <param name="endDate">End date in <see cref="DateHelper.GetDayStartDateTime"/> format.</param>
        /// <param name="query">You can optionally specify aditional query that you need to filter activities with. If null provide empty string. Usually this is passed from SelectActivities function of TimelineTypes plugin.</param>
        /// <param name="defaultNodeBehavior">How does nodes without tag (with ascending zero) behave.</param>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            var events = googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey,
              () => timelineEntityFactory.Create<Group>(timeline),
              () => timelineEntityFactory.Create<Activity>(timeline),
              ((GoogleCalendarTimeline)timeline).CalendarsToShow,
              startDate.AsStartDateTime(dayStartShift),
              endDate.AsEndDateTime(dayStartShift));

            foreach (var activity in events.OrderByDescending(a => a.EndTime))
                yield return activity;
        }
    }
}
