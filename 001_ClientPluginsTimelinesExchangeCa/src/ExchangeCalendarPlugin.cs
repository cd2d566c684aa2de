/*
 * Registers the Exchange calendar timeline with the host in the constructor, which dependency
 * injection runs with every collaborator supplied. It adds a timeline type that allows several
 * instances and a factory creating ExchangeCalendarTimeline objects of that type. It also adds a
 * SingleGroupActivity entity factory, the activity fetcher and day view loader, the source type
 * with its help topic, icon and description, and the add-timeline wizard factory. The class keeps
 * no state once the constructor finishes.
 */
using System;

using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
  private const string NamePropertyName = "ManicTime.Plugin.ExchangeCalendar.Name";

  public ExchangeCalendarPlugin(ITranslator translator,
                                ITimelineTypeRegistry timelineTypeRegistry,
                                ISourceTypeRegistry sourceTypeRegistry,
                                PluginContext pluginContext,
                                ExchangeCalendarDayViewLoader loader,
                                Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
                                ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
  {
    // Translations are passed as lambdas, so the name is looked up each time it is requested
    // rather than once here.
    var singleTimelineType = new TimelineType(
      pluginContext.Spec,
      ExchangeCalendarLoaderPluginConstants.SourceTypeName,
      () => translator.GetTranslation("TimelineTypeSingleName"))
      .WithAllowMultipleInstances();

    // Every created timeline shares singleTimelineType, and its default display name comes from
    // that type.
    timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => new ExchangeCalendarTimeline(singleTimelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "(Specific Exchange Timeline)", timeline => timeline.TimelineType.GetDefaultDisplayName()));

    // The type is registered after the factory; both are keyed by SourceTypeName.
    timelineTypeRegistry.RegisterTimeline(singleTimelineType);

    timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => new SingleGroupActivity());

    sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
    sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);

    sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation("SourceTypeName"), 4).WithHelpTopic(WebTopics.HelpAddExchangeTimeline).WithIcon32Path("Icons/exchange32.png").WithGetDescription(() => translator.GetTranslation("SourceTypeDescription")));

    // This is keyed by TimelineTypeName while the fetcher and loader use SourceTypeName; lookups
    // match only because the two constants are equal.
    sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
  }
}
