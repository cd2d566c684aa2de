/*
 * Tests the Outlook plug-in's registration and its failure when no Outlook is running, then the
 * OutlookGroups colour table and its choice of group by category. These tests set no environment
 * variables, so the class is in no collection.
 */
using System;
using System.IO;
using System.Linq;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;

namespace Tests;

public class OutlookCalendarTests
{
    private const string Source = OutlookCalendarPlugin.SourceTypeName;

    [Fact]
    public void Outlook_is_registered_and_without_a_running_Outlook_dayview_and_activities_fail()
    {
        using var host = new TestHost().Start();
        var registry = host.Host.Registry;
        Assert.True(registry.SourceTypes.ContainsKey(Source) && registry.TimelineTypes.ContainsKey(Source));
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[Source]);
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[Source]);
        // The wizard factory is keyed by TimelineTypeName rather than the source type name.
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[OutlookCalendarPlugin.TimelineTypeName]());

        var json = Path.Combine(host.DataDir, "outlook.json");
        File.WriteAllText(json, """{"TimelineKey": "outlook", "Properties": {"OutlookCalendars": [{"Name": "Calendar", "Color": 0}]}}""");
        var timeline = host.Host.CreateTimeline(Source, json);
        Assert.IsType<OutlookCalendarTimeline>(timeline);
        // The per-timeline pair is deconstructed into result and error.
        var (result, error) = host.Host.LoadDayView([timeline], DateTime.Today, DateTime.Today.AddDays(1))[timeline];
        Assert.Null(result);
        // No Outlook runs: MarshalEx refuses, and Type.GetTypeFromProgID gives no type to create.
        Assert.IsType<ArgumentNullException>(error);
        // ToList forces the enumeration, so the failure happens inside Assert.Throws.
        Assert.Throws<ArgumentNullException>(() => host.Host.GetActivities(timeline, DateTime.Today, DateTime.Today).ToList());
    }

    [Fact]
    public void Groups_map_category_colours_and_pick_the_first_listed_category_or_the_default()
    {
        // Colour indexes 0 to 25 map to colours; 26 and -1 throw.
        Assert.Equal(ColorHelper.RgbValuesToColor(174, 239, 215), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(ColorHelper.RgbValuesToColor(177, 196, 75), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));

        var groups = new OutlookGroups { new Group { DisplayName = "Work" }, new Group { DisplayName = "Home" } };
        // Before SetDefaultGroup, even a listed name throws; Assert.Throws needs exactly
        // Exception, not a subclass.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));
        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(calendar);
        // The categories are split and trimmed, and the first one listed, Home, wins over Work,
        // giving groups[1].
        Assert.Same(groups[1], groups.GetGroup(" Home , Work"));
        // Null, empty and unknown categories all fall back to the default group.
        Assert.Same(calendar, groups.GetGroup(null));
        Assert.Same(calendar, groups.GetGroup(""));
        Assert.Same(calendar, groups.GetGroup("Travel"));
    }
}
