/*
 * Supplies a timeline's calendar activities by delegating to Office365CalendarService.Enumerate,
 * handing it factories that create Group and Activity entities bound to that timeline. It then
 * yields the results again, ordered by end time. The constructor only stores its dependencies, and
 * Enumerate is the member that uses them, drawing on the entity factory and the calendar service.
 */
using ManicTime.Office365Calendar;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System.Linq;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _passwordEncryptor;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(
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

        /// <summary>
        /// Being an iterator, this method does nothing until the caller enumerates it. At that
        /// point the whole service sequence is buffered before the first item is yielded, because
        /// sorting needs every element.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var activities = new List<Activity>();

            foreach (var a in _office365CalenderService.Enumerate(timeline, startDate, endDate, query, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline)))
            {
                activities.Add(a);
            }
            // OrderBy is stable, so activities with equal EndTime stay in the order the service
            // produced them.
            foreach (var activitiy in activities.OrderBy(a => a.EndTime))
            {
                yield return activitiy;
            }
        }
    }
}
