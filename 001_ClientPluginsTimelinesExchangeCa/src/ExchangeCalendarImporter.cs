/*
 * Turns calendar entries in a date range into ManicTime activities from one of two sources. If the
 * timeline stores Username and Password properties, it uses the Exchange web service; otherwise,
 * if it holds an access token, it uses the Office 365 calendar service. Both paths fetch one extra
 * day on each side of the range. A matching CreateActivities overload then puts every activity in
 * one shared group. It keeps an all-day event only when it starts at the shifted range start, and
 * it drops or clips timed events to the range.
 */
using Exchange365WS;

using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Helpers;

using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

using System;
using System.Collections.Generic;
using System.Linq;

using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;


namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
  /// <summary>
  /// Credentials are checked before the token, so a timeline that has both uses the web service
  /// path. The password is stored encrypted and is decrypted through the caller's decryptPassword.
  /// </summary>
  public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
  {
    if (timeline.Properties.TryGetValue("Password", out var encryptedPassword) &&
        timeline.Properties.TryGetValue("Username", out var username))
    {

      var user = (string)username;
      var password = decryptPassword((string)encryptedPassword);
      // The query window is one day wider on each side than from..to; CreateActivities then
      // discards or trims anything outside the range.
      var calendarItems = ExchangeCalendarService.GetCalendarItems(user, password, from.AddDays(-1), to.AddDays(1));
      return CreateActivities(getNewActivity, getNewGroup, calendarItems.ToArray(),
        from, to, dayStartShift);
    }

    if (timeline.AccessToken != null)
    {
      // .Result blocks the calling thread until each task finishes, and it rethrows a failure
      // wrapped in an AggregateException.
      var calendarItems = office365CalenderService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;
      var office365TimeZone = office365CalenderService.GetTimezoneSetting(timeline).Result;

      return CreateActivities(getNewActivity, getNewGroup, calendarItems,
        from, to, dayStartShift, office365TimeZone);
    }
    // Reached when the timeline has neither both credential properties nor an access token.
    throw new Exception("Cant create user account");
  }

  private static Activity[] CreateActivities(
    Func<Activity> getNewActivity,
    Func<Group> getNewGroup,
    CalendarItem[] calendarItems,
    DateTime from, DateTime to, TimeSpan dayStartShift,
    Office365TimeZone office365TimeZone)
  {
    var activities = new List<Activity>();
    var group = getNewGroup();
    group.Color = ColorHelper.RgbValuesToColor(223, 183, 157);
    group.SourceId = "Exchange365";
    // FindSystemTimeZoneById throws TimeZoneNotFoundException when this machine does not know the
    // mailbox's time zone id.
    var timeZone = TimeZoneInfo.FindSystemTimeZoneById(office365TimeZone.TimeZone);
    group.DisplayName = "Exchange365";

    group.DisplayKey = group.DisplayName;
    for (var i = 0; i < calendarItems.Length; i++)
    {
      var calendarItem = calendarItems[i];
      // The start is compared for exact equality, so in a multi-day range an all-day event on any
      // day after the first is skipped.
      if (calendarItem.IsAllDay)
        if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
          continue;
      var startEndTime =
          CalendarItemService.GetTimes(calendarItem, timeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

      // All-day items continue even when GetTimes returns null, because they take from and to
      // below instead.
      if (!calendarItem.IsAllDay && startEndTime == null)
        continue;

      var activity = getNewActivity();
      activity.SourceId = calendarItem.Id;
      // Example: subject "Standup", location "Room 2" and categories A and B give "Standup
      // (Location: Room 2)  [A/B] ", with a doubled space and a trailing space.
      var title = $"{calendarItem.Subject}" +
                  (!string.IsNullOrEmpty(calendarItem.Location?.DisplayName)
                    ? $" (Location: {calendarItem.Location.DisplayName}) "
                    : "") +
                  (calendarItem.Categories is not null && calendarItem.Categories.Count > 0
                    ? $" [{string.Join("/", calendarItem.Categories)}] "
                    : "");
      activity.DisplayName = title;


      var activityDescription = calendarItem.Subject;
      activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(activityDescription);
      activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(activityDescription);

      if (calendarItem.IsAllDay)
      {
        // All-day activities span the unshifted from..to and are marked inactive.
        activity.StartTime = from;
        activity.EndTime = to;
        activity.IsActive = false;
      }
      else
      {
        activity.StartTime = startEndTime.StartTime;
        activity.EndTime = startEndTime.EndTime;
      }

      activity.Group = group;
      activities.Add(activity);
    }

    return activities.ToArray();
  }

  /// <summary>
  /// The web service overload has no mailbox time zone. It converts item times with ToLocalTime and
  /// does its own overlap test and clipping, and its group id "Exchange365.ws" keeps these
  /// activities apart from the Office 365 group.
  /// </summary>
  private static Activity[] CreateActivities(
    Func<Activity> getNewActivity,
    Func<Group> getNewGroup,
    CalendarItemType[] calendarItems,
    DateTime from, DateTime to, TimeSpan dayStartShift)
  {
    var activities = new List<Activity>();

    var group = getNewGroup();
    group.Color = ColorHelper.RgbValuesToColor(223, 183, 157);
    group.SourceId = "Exchange365.ws";
    group.DisplayName = "Exchange365.ws";
    group.DisplayKey = group.DisplayName;

    for (var i = 0; i < calendarItems.Length; i++)
    {
      var calendarItem = calendarItems[i];
      if (calendarItem.IsAllDayEvent)
        if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
          continue;
      // A timed item is kept only if it overlaps the range with positive length. An item ending
      // exactly at from, or starting exactly at to, is dropped.
      if (!calendarItem.IsAllDayEvent && (calendarItem.End.ToLocalTime() <= from || calendarItem.Start.ToLocalTime() >= to))
        continue;
      var activity = getNewActivity();

      activity.SourceId = calendarItem.ItemId.Id;
      // Categories are joined with "," here, while the Office 365 overload joins them with "/".
      var title = $"{calendarItem.Subject}" +
                  (!string.IsNullOrEmpty(calendarItem.Location)
                    ? $" (Location: {calendarItem.Location}) "
                    : "") +
                  (calendarItem.Categories is not null && calendarItem.Categories.Length > 0
                    ? $" [{string.Join(",", calendarItem.Categories)}] "
                    : "");
      activity.DisplayName = title;


      var activityDescription = calendarItem.Subject;
      activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(activityDescription);
      activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(activityDescription);

      if (calendarItem.IsAllDayEvent)
      {
        activity.StartTime = from;
        activity.EndTime = to;
        activity.IsActive = false;
      }
      else
      {
        // Clipping example: with from 09:00 and to 17:00, an item from 08:30 to 10:00 becomes
        // 09:00 to 10:00.
        activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
        activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
      }

      activity.Group = group;
      activities.Add(activity);
    }

    return activities.ToArray();
  }
}
