/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into ManicTime
 * activities with groups, and lists the calendar folders a user can pick from. GetEvents attaches
 * to a running Outlook or starts one, loads the category groups once, then for each calendar
 * filters its items to the requested window. It clips or widens each item to that window and
 * assigns it a group, either by category or by subject. GetAllCalendarFolders walks the folder
 * tree through the recursive AddFolders. Every Outlook call goes through InvokeBasic, and COM
 * objects are released with Marshal.ReleaseComObject as the code finishes with them.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
    /// <summary>
    /// Returns one activity for each item that falls in the window from..to, across all calendars
    /// in outlookCalendars. getNewGroup and getNewActivity supply blank instances that this method
    /// fills. One outlookGroups collection serves every calendar, so the category groups loaded
    /// once are reused while the default group changes per calendar.
    /// </summary>
    public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        object activeObject = null;
        try
        {
            try
            {
                try
                {
                    // Attaches to an Outlook that is already running. A FileNotFoundException
                    // whose message carries MK_E_UNAVAILABLE means none is running, so a new
                    // instance is created. A FileNotFoundException with any other message is not
                    // caught and leaves the method.
                    activeObject = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (FileNotFoundException ex) when (ex.Message.Contains("was not found (Exception from HRESULT: 0x800401E3 (MK_E_UNAVAILABLE))"))
                {
                    ApplicationLog.WriteError(ex);
                    activeObject = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }
            }
            catch (COMException ex)
            {
                // A COMException from attaching, or from the creation attempt in the inner catch,
                // lands here and triggers one more creation attempt. A failure here leaves the
                // method, and the finally block releases activeObject only if it was assigned.
                ApplicationLog.WriteError(ex);
                activeObject = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
            }
            object session = InvokeBasic(activeObject, "Session", BindingFlags.GetProperty);
            List<Activity> list = new List<Activity>();
            OutlookGroups outlookGroups = new OutlookGroups();
            object mapiNamespace = InvokeBasic(activeObject, ResourceStrings.LookupString(31459), BindingFlags.InvokeMethod, ResourceStrings.LookupString(31472));
            try
            {
                // Category groups are built once per call, before any calendar is read. A
                // COMException while reading them is swallowed and keeps only the groups added
                // before the failure, so unmatched items fall back to their calendar's group. A
                // color outside 0–25 makes MapOutlookColorToColor throw
                // ArgumentOutOfRangeException, which is not caught here and ends GetEvents.
                IEnumerable categories = (IEnumerable)InvokeBasic(mapiNamespace, "Categories", BindingFlags.GetProperty);
                foreach (object category in categories)
                {
                    Group group = getNewGroup();
                    group.DisplayName = InvokeBasic(category, "Name", BindingFlags.GetProperty).ToString();
                    group.DisplayKey = group.DisplayName;
                    group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeBasic(category, "Color", BindingFlags.GetProperty));
                    group.SourceId = group.DisplayName;
                    outlookGroups.Add(group);
                }
                Marshal.ReleaseComObject(categories);
            }
            catch (COMException)
            {
            }
            // The filter is built once and reused for every calendar. It embeds `to` before
            // `from`, and both are formatted with the same resource format string.
            string filter = ResourceStrings.LookupString(31371) + to.ToString(ResourceStrings.LookupString(31415)) + ResourceStrings.LookupString(31409) + from.ToString(ResourceStrings.LookupString(31415)) + ResourceStrings.LookupString(31040);
            foreach (OutlookCalendar outlookCalendar in outlookCalendars)
            {
                // A calendar without an id uses the namespace's default folder for the fixed
                // argument 9. A calendar with an id is looked up through the session by that id.
                object folder = outlookCalendar.OutlookCalendarId == null
                    ? InvokeBasic(mapiNamespace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9)
                    : InvokeBasic(session, ResourceStrings.LookupString(31068), BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                object items = InvokeBasic(folder, "Items", BindingFlags.InvokeMethod);
                // Each calendar gets its own group, which becomes the default so that items
                // without a matching category land in it. SetDefaultGroup drops the previous
                // calendar's group from outlookGroups, but activities already assigned keep their
                // reference to it.
                Group calendarGroup = getNewGroup();
                calendarGroup.Color = outlookCalendar.Color;
                calendarGroup.DisplayName = outlookCalendar.Name;
                calendarGroup.DisplayKey = calendarGroup.DisplayName;
                calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
                outlookGroups.SetDefaultGroup(calendarGroup);
                InvokeBasic(items, ResourceStrings.LookupString(31091), BindingFlags.InvokeMethod, ResourceStrings.LookupString(31096), false);
                InvokeBasic(items, ResourceStrings.LookupString(30985), BindingFlags.SetProperty, true);
                // The filtered collection is walked by the call on the next line, which yields the
                // first item, and the call at the bottom of the loop, which yields each following
                // one until null comes back.
                object restrictedItems = InvokeBasic(items, ResourceStrings.LookupString(30976), BindingFlags.InvokeMethod, filter);
                object item = InvokeBasic(restrictedItems, ResourceStrings.LookupString(31082), BindingFlags.InvokeMethod);
                // Subject groups are keyed by lower-cased subject and rebuilt for each calendar,
                // so the same subject in two calendars yields two separate group objects.
                Dictionary<string, Group> groupsBySubject = new Dictionary<string, Group>();
                while (item != null)
                {
                    DateTime startTime = (DateTime)InvokeBasic(item, ResourceStrings.LookupString(31012), BindingFlags.GetProperty);
                    DateTime endTime = (DateTime)InvokeBasic(item, ResourceStrings.LookupString(31010), BindingFlags.GetProperty);
                    bool allDayEvent = (bool)InvokeBasic(item, "AllDayEvent", BindingFlags.GetProperty);
                    // All-day items pass when their start, after FromUnshiftedDateTime, is at or
                    // before the day start of `from` under dayStartShift. Timed items pass when
                    // they overlap the window and have positive length. With from 09:00 and to
                    // 17:00, an item at 08:00–10:00 passes, 17:30–18:00 fails, and 12:00–12:00
                    // fails on startTime < endTime.
                    bool isInRange = allDayEvent
                        ? startTime.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)
                        : startTime <= to && endTime >= from && startTime < endTime;
                    if (isInRange)
                    {
                        string subject = InvokeBasic(item, ResourceStrings.LookupString(31026), BindingFlags.GetProperty).ToString();
                        string organizer = InvokeBasic(item, ResourceStrings.LookupString(31170), BindingFlags.GetProperty).ToString();
                        string location = InvokeBasic(item, ResourceStrings.LookupString(31188), BindingFlags.GetProperty).ToString();
                        string itemId = InvokeBasic(item, ResourceStrings.LookupString(31034), BindingFlags.GetProperty).ToString();
                        string body = InvokeBasic(item, ResourceStrings.LookupString(31197), BindingFlags.GetProperty).ToString();
                        Activity activity = getNewActivity();
                        activity.SourceId = itemId;
                        // When a location is present, it is appended between two resource-string
                        // delimiters; an empty location leaves the subject as the whole name.
                        activity.DisplayName = subject + (!string.IsNullOrEmpty(location) ? ResourceStrings.LookupString(31194) + location + ResourceStrings.LookupString(31205) : "");
                        string categoryNames = InvokeBasic(item, "Categories", BindingFlags.GetProperty).ToString();
                        if (useCategories)
                        {
                            // Only the first comma-separated category is used. An empty category
                            // list or an unknown name gives this calendar's group.
                            activity.Group = outlookGroups.GetGroup(categoryNames);
                        }
                        else
                        {
                            string groupName = subject;
                            // The first spelling seen decides the group's name and is what
                            // GetRandomColor receives. "Standup" followed by "STANDUP" share one
                            // group shown as "Standup".
                            if (!groupsBySubject.ContainsKey(groupName.ToLower()))
                            {
                                Group subjectGroup = getNewGroup();
                                subjectGroup.DisplayName = groupName;
                                subjectGroup.DisplayKey = subjectGroup.DisplayName;
                                subjectGroup.Color = RandomColorGenerator.GetRandomColor(groupName);
                                subjectGroup.SourceId = groupName;
                                groupsBySubject.Add(groupName.ToLower(), subjectGroup);
                            }
                            activity.Group = groupsBySubject[groupName.ToLower()];
                        }
                        string description;
                        // The description is the organizer prefixed by a resource string, then a
                        // newline, then the body. If only one of them is present, only that part
                        // appears, and with neither the description is empty.
                        if (!string.IsNullOrEmpty(organizer) || !string.IsNullOrEmpty(body))
                        {
                            if (!string.IsNullOrEmpty(organizer))
                            {
                                description = !string.IsNullOrEmpty(body)
                                    ? ResourceStrings.LookupString(31207) + organizer + Environment.NewLine + body
                                    : ResourceStrings.LookupString(31207) + organizer;
                            }
                            else
                            {
                                description = body;
                            }
                        }
                        else
                        {
                            description = "";
                        }
                        activity.TooltipDescription = description;
                        // Both descriptions are derived from the display name and the plain
                        // description. The tooltip value set on the next line replaces the one
                        // assigned just above.
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                        // All-day items cover the whole requested window and are marked inactive.
                        // Timed items are clipped to the window, so 08:00–10:00 with from 09:00
                        // becomes 09:00–10:00.
                        if (allDayEvent)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            activity.StartTime = from > startTime ? from : startTime;
                            activity.EndTime = to < endTime ? to : endTime;
                        }
                        list.Add(activity);
                    }
                    // Each item is released before the next one is fetched, including items that
                    // failed the range test.
                    Marshal.ReleaseComObject(item);
                    item = InvokeBasic(restrictedItems, ResourceStrings.LookupString(31211), BindingFlags.InvokeMethod);
                }
                Marshal.ReleaseComObject(restrictedItems);
                Marshal.ReleaseComObject(items);
                Marshal.ReleaseComObject(folder);
            }
            Marshal.ReleaseComObject(mapiNamespace);
            Marshal.ReleaseComObject(session);
            return list.ToArray();
        }
        finally
        {
            // activeObject stays null if every creation attempt failed, so the release is guarded.
            if (activeObject != null)
            {
                Marshal.ReleaseComObject(activeObject);
            }
        }
    }

    /// <summary>
    /// Unlike GetEvents, this always creates a new Outlook application object instead of attaching
    /// to a running one. It then collects folders starting from the session's top-level folders at
    /// level 0.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
        object activeObject = null;
        try
        {
            activeObject = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
            object session = InvokeBasic(activeObject, "Session", BindingFlags.GetProperty);
            object folders = InvokeBasic(session, "Folders", BindingFlags.GetProperty);

            List<OutlookCalendarFolder> list = new List<OutlookCalendarFolder>();
            AddFolders(list, "", folders, 0);
            Marshal.ReleaseComObject(session);
            Marshal.ReleaseComObject(folders);
            return list;
        }
        finally
        {
            if (activeObject != null)
            {
                Marshal.ReleaseComObject(activeObject);
            }
        }
    }

    /// <summary>
    /// Walks one folder collection with GetFirst and GetNext, and appends each folder whose
    /// DefaultItemType is 1 under its backslash-joined path. It recurses into a folder when that
    /// folder matches or when level is 0 or 1. So a store at level 0 and its non-matching child at
    /// level 1 are both entered, but a non-matching grandchild at level 2 is not.
    /// </summary>
    private static void AddFolders(List<OutlookCalendarFolder> result, string parentPath, object olFolder, int level)
    {
        object folder = InvokeBasic(olFolder, "GetFirst", BindingFlags.InvokeMethod);
        while (folder != null)
        {
            try
            {
                object defaultItemType = InvokeBasic(folder, "DefaultItemType", BindingFlags.GetProperty);
                object name = InvokeBasic(folder, "Name", BindingFlags.GetProperty);
                if ((int)defaultItemType == 1)
                {
                    object entryId = InvokeBasic(folder, "EntryID", BindingFlags.GetProperty);
                    result.Add(new OutlookCalendarFolder
                    {
                        Name = ((!string.IsNullOrEmpty(parentPath)) ? (parentPath + "\\" + ((name != null) ? name.ToString() : null)) : name.ToString()),
                        Id = entryId.ToString()
                    });
                }
                object subFolders = InvokeBasic(folder, "Folders", BindingFlags.GetProperty);
                if ((int)defaultItemType == 1 || level <= 1)
                {
                    AddFolders(result, ((!string.IsNullOrEmpty(parentPath)) ? (parentPath + "\\" + ((name != null) ? name.ToString() : null)) : name.ToString()), subFolders, level + 1);
                }
                Marshal.ReleaseComObject(subFolders);
            }
            catch (Exception ex)
            {
                // A failure on one folder is logged and skipped, so the walk continues with its
                // siblings.
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // Releasing and advancing here in finally means the next sibling is still fetched
                // when processing this one threw.
                Marshal.ReleaseComObject(folder);
                folder = InvokeBasic(olFolder, "GetNext", BindingFlags.InvokeMethod);
            }
        }
    }

    /// <summary>
    /// Late-bound call through reflection, which the COM runtime dispatches to the Outlook object.
    /// obj must not be null, since GetType is called on it.
    /// </summary>
    private static object InvokeBasic(object obj, string methodName, BindingFlags bindingFlags, params object[] args)
    {
        return obj.GetType().InvokeMember(methodName, bindingFlags, null, obj, args);
    }
}
