/*
 * Loads calendar activities for the day view in a queued work item and reports them through a
 * callback. BeginLoad keeps the timelines whose activity fetcher is an
 * ExchangeCalendarActivityFetcher. It asks Office365CalendarService for each one's activities over
 * the requested days and wraps them in DayViewLoadResult entries keyed by timeline. Exceptions
 * raised while loading go to the same callback instead of being thrown to the caller.
 */
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using System;
using System.Linq;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _passwordEncryptor;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE passwordEncryptor,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _office365CalenderService = office365CalenderService;
            _globalAppSettings = globalAppSettings;
            _credentials = credentials;
            _passwordEncryptor = passwordEncryptor;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The work is queued rather than run inline, so BeginLoad returns before any loading
            // happens, and the callback is invoked from the queued delegate.
            ThreadHelper.QueueUserWorkItem(
                delegate
                {
                    try
                    {
                        if (!timelinesWithTimestamps.Any()) return;
                        var exchangeCalendarTimelines = timelinesWithTimestamps.Select(a => a.Key).Where(a => a.ActivityFetcher is ExchangeCalendarActivityFetcher)?.ToList();
                        if (exchangeCalendarTimelines == null || !exchangeCalendarTimelines.Any())
                        {
                            return;
                        }
                        var result = new Dictionary<Timeline, DayViewLoadResult>(exchangeCalendarTimelines.Count);
                        foreach (var timeline in exchangeCalendarTimelines)
                        {
                            // The range runs from fromLocalTime's date to the day before
                            // toLocalTime's date. When toLocalTime is the midnight that starts day
                            // N+1, the end passed is day N. The ToArray below forces enumeration
                            // here, inside the try, so service errors reach the catch.
                            var activities = _office365CalenderService.Enumerate(timeline, fromLocalTime.Date.YmdDate(), toLocalTime.Date.AddDays(-1).YmdDate(), "all()", () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline));
                            result[timeline] = new DayViewLoadResult(activities.ToArray(), new Folder[0], null);
                        }
                        onLoadComplete(result, null);
                    }
                    catch (Exception e)
                    {
                        // Every input timeline, including those not handled by the calendar
                        // fetcher, is mapped to a null result and passed along with the exception.
                        onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                    }
                });
        }
    }
}
