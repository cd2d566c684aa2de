/*
 * Loads Outlook calendar events for the day view on a background thread and reports each timeline
 * through the callback as soon as its import finishes. Every timeline is imported over the same
 * fromLocalTime to toLocalTime window via OutlookCalendarImporter, with groups and activities
 * created by the entity factory for that timeline. onLoadComplete fires several times, once per
 * timeline, rather than once with all results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }
        
        public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once, and onLoadComplete is called from the worker thread, not
            // the caller's thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // Only the keys are used here; the timestamp values play no part in the load.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            var outlookTimeline = (OutlookCalendarTimeline)timeline;

                            // A success yields a one-entry dictionary and a null exception, and
                            // the day start shift is read fresh for each timeline.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                                _ => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                                        outlookTimeline.OutlookCalendars,
                                        outlookTimeline.UseCategories,
                                        () => _timelineEntityFactory.Create<Group>(outlookTimeline),
                                        () => _timelineEntityFactory.Create<Activity>(outlookTimeline), fromLocalTime,
                                        toLocalTime,
                                        _globalAppSettings.GetSnapshot().GetDayStartShift()), [], null)),
                                null);
                        }
                        catch (Exception exception)
                        {
                            ApplicationLog.WriteError(exception);
                            // A failure is reported for this timeline alone, with a null result,
                            // and the loop goes on with the remaining timelines.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, (_) => (DayViewLoadResult?)null), exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                    // This catches what escapes the per-timeline handler, such as an exception
                    // thrown by onLoadComplete inside that catch. It reports every timeline with a
                    // null result and the same exception.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, (_) => (DayViewLoadResult?)null),
                        exception);
                }
            });
        }
    }
}
