/*
 * Registers an Outlook calendar source with the host when the plugin is constructed from injected
 * services. It defines a timeline type that allows multiple instances and registers factories for
 * its timelines and their SingleGroupActivity entities. It registers the activity fetcher, the day
 * view loader, the source type and the add-timeline wizard view model factory under the same key.
 * The configurator makes the loader and fetcher singletons and the wizard view model transient, so
 * each request for the view model builds a new one.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    /// <summary>
    /// Both type names hold the same value, so every registry lookup below works whichever constant
    /// is used as the key.
    /// </summary>
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";
    
    private const string PluginNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

    public OutlookCalendarPlugin(ITranslator translator,
                                 ITimelineTypeRegistry timelineTypeRegistry,
                                 ISourceTypeRegistry sourceTypeRegistry,
                                 PluginContext pluginContext,
                                 OutlookCalendarDayViewLoader loader,
                                 Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
                                 OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // The display name is a lambda, so the translation is looked up when it is read rather
        // than once at startup.
        var singleTimelineType = new TimelineType(
            pluginContext.Spec,
            SourceTypeName,
            () => translator.GetTranslation("TimelineTypeSingleName"))
            .WithAllowMultipleInstances();

        // The factory captures singleTimelineType, so every created timeline shares that one type
        // instance, and its default display name comes from that type.
        timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(SourceTypeName, () => new OutlookCalendarTimeline(singleTimelineType, TimelineTypeName, "(Specific Outlook Timeline)", timeline => timeline.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimeline(singleTimelineType);

        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(SourceTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);

        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation("SourceTypeName"), 5).WithHelpTopic(WebTopics.HelpAddOutlookTimeline).WithGetDescription(() => translator.GetTranslation("SourceTypeDescription")));

        // This is keyed by TimelineTypeName, while the other registrations use SourceTypeName; the
        // two are interchangeable only because their values are equal.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
    }
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
    }
}
