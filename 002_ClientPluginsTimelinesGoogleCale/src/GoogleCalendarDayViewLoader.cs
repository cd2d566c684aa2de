using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Implements day view loader for google calendar timeline.
    /// </summary>
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        /// <summary>
        /// Initializes a new instance of the <see cref="GoogleCalendarDayViewLoader"/> class.
        /// </summary>
        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        /// <summary>
        /// Starts activity day view load from given timelines. <see cref="DayViewControl"/> will call this method
        /// whenever it needs activities for new day.
        /// </summary>
        /// <param name="timelinesWithTimestamps">List of timelines for which to load activities together with optional timestamps of last edit of dirty timelines. When edited
        /// timeline returns, update it with given activities.</param>
        /// <param name="fromLocalTime">Start date of activities to load (in local time zone).</param>
        /// <param name="toLocalTime">End date of activities to load (in local time zone). This date is exclusive (not included in range).</param>
        /// <param name="onLoadComplete">Called when load is complete.</param>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // ignoring lastEditTimestamp since there's no point implementing caching for a plugin for users that haven't paid for the pro pack anyway

                            // get events
                            var events = googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey,
                              () => timelineEntityFactory.Create<Group>(timeline),
                              () => timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(timeline),
                              ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                              fromLocalTime,
                              toLocalTime);

                            // report it
                            var result = new DayViewLoadResult(events, new Folder[0], null);
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => result), null);
                        }
                        catch (Exception e)
                        {
                            // don't let a broken timeline fail all others
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // report everything as failed
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                }
            });
        }
    }
}
