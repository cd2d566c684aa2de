/*
 * Part of the add-timeline wizard's view model. Once authentication has succeeded, it fills either
 * a new timeline from the factory or the timeline being edited with the title, update interval,
 * color and the account's token data. It then adds the timeline to, or updates it in, the wizard
 * state.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel
{
    /// <summary>After a successful connection, saves the new or edited timeline with the signed-in account's token.</summary>
    private bool IsAccountConfigurationValid()
    {
        if (!IsAuthSuccess)
            return false;

        var timeline = State.EditedTimeline == null
            ? (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName)
            : (ExchangeCalendarTimeline)State.EditedTimeline;
        timeline.DisplayName = Title;
        // int.Parse throws on text that is not a whole number; for example, "600" gives an
        // interval of ten minutes.
        timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
        timeline.Color = GetRepositoryColor();
        timeline.AccessToken = _credentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
        timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(a => (int)a).ToArray();
        timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

        if (State.EditedTimeline == null)
            State.AddTimeline(timeline);
        else
            State.UpdateTimeline(timeline);
        return true;
    }
}
