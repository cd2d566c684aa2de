/*
 * Connects a Google Calendar source to the host. The service configurator registers the calendar
 * service, loader, fetcher and importer as singletons, and the wizard view model as transient. The
 * host then builds GoogleCalendarPlugin, whose constructor registers the timeline type and
 * factories, the fetcher, the loader, the source type and the wizard's view-model factory.
 * GoogleCalendarImporter turns the chosen calendars' events into one group per calendar and one
 * activity per event, clipped to the requested range.
 */
using System;
using System.Linq;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime;
using ManicTime.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Uses the app settings only for the day-start shift, which decides whether an all-day event is
/// kept.
/// </summary>
public class GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
{
    private readonly GoogleCalendarService _googleCalendarService = googleCalendarService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
    {
        // .Result blocks until every chosen calendar has been read, and an error inside it arrives
        // wrapped in an AggregateException.
        return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
                                     .Result
                                     .SelectMany(g => {
                                                     // The shift is read again for each calendar, from a
                                                     // fresh settings snapshot.
                                                     var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
                                                     var group = createGroup();
                                                     // The group's original display name must be saved as
                                                     // DisplayKey before DisplayName is overwritten with
                                                     // the calendar title; with the two lines swapped,
                                                     // both would hold the title.
                                                     group.DisplayKey = group.DisplayName;
                                                     group.DisplayName = g.Title;
                                                     group.SourceId = g.Id;
                                                     group.Color = g.Color;

                                                     // Timed events always pass. An all-day event passes
                                                     // only when, after the day-start shift, its start is
                                                     // at or before from's start date and its end is at
                                                     // or after to's start date, so it covers the whole
                                                     // requested range by day.
                                                     return g.CalendarEvents
                                                             .Where(e => !e.IsAllDay || (e.StartTime.DateTime.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift) && to.AsStartDate(dayStartShift) <= e.EndTime.DateTime.FromUnshiftedDateTime()))
                                                             .Select(e =>
                                                                     {
                                                                         var activity = createActivity();
                                                                         // The GroupId prefix keeps the same event id apart
                                                                         // under groups whose GroupIds differ.
                                                                         activity.SourceId = $"{group.GroupId}-{e.Id}";

                                                                         // For example, summary "Standup" with location "Room
                                                                         // 2" gives "Standup [Room 2]"; a null or empty
                                                                         // location adds nothing.
                                                                         activity.DisplayName = e.Summary + (string.IsNullOrEmpty(e.Location) ? "" : $" [{e.Location}]");
                                                                         {
                                                                             var description = e.Description;
                                                                             activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                                                                             activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                                                                         }
                                                                         activity.Group = group;

                                                                         // An all-day event that passed the filter fills the
                                                                         // whole requested range and is marked active.
                                                                         if (e.IsAllDay)
                                                                         {
                                                                             activity.StartTime = from;
                                                                             activity.EndTime = to;
                                                                             activity.IsActive = true;
                                                                         }
                                                                         else
                                                                         {
                                                                             // Timed events are clipped to [from, to]; for
                                                                             // example, an event from 8:00 to 10:00 requested for
                                                                             // 9:00 to 17:00 becomes 9:00 to 10:00. The
                                                                             // comparisons use each offset's clock time, which
                                                                             // GoogleCalendarService has already moved to local
                                                                             // time.
                                                                             activity.StartTime = from > e.StartTime.DateTime ? from : e.StartTime.DateTime;
                                                                             activity.EndTime = to < e.EndTime.DateTime ? to : e.EndTime.DateTime;
                                                                         }

                                                                         return activity;
                                                                     });
                                                 })
                                     .ToArray();
    }
}

/// <summary>
/// Found by its [Plugin] attribute and built once, with constructor arguments resolved from the
/// container plus its PluginContext and Func factories.
/// </summary>
[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    private const string NameResourceKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(ITranslator translator,
                                ITimelineTypeRegistry timelineTypeRegistry,
                                ISourceTypeRegistry sourceTypeRegistry,
                                PluginContext pluginContext,
                                GoogleCalendarDayViewLoader loader,
                                Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
                                GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        var timelineType = new TimelineType(
            pluginContext.Spec,
            TimelineTypeName,
            () => translator.GetTranslation(NameResourceKey))
            .WithAllowMultipleInstances();

        // The factory is keyed by source type; its last argument derives a timeline's display name
        // from its type's default.
        timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(SourceTypeName, () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, "(Specific Google Calendar Timeline)", timeline => timeline.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimeline(timelineType);

        timelineTypeRegistry.RegisterTimelineEntityFactory<Group>(SourceTypeName, () => new Group());
        timelineTypeRegistry.RegisterTimelineEntityFactory<Activity>(SourceTypeName, () => new Activity());

        // The fetcher and loader are container singletons, so every timeline of this source shares
        // them.
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);

        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameResourceKey), 6).WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
    }
}

/// <summary>
/// Built by the host before the container exists, with the plug-in's context; it only adds
/// registrations.
/// </summary>
public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext) : IServiceConfigurator
{
    private readonly PluginContext _pluginContext = pluginContext;

    public void ConfigureServices(IServiceCollection services)
    {
        // Created here because the content folder, where tokens are stored, is a string the
        // container cannot supply.
        services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarImporter>();
        // Transient, so each call of the injected Func gives a new view model.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
