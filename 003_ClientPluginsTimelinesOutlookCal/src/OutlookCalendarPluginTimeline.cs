/*
 * Holds an Outlook calendar timeline's settings in the base Timeline's Properties dictionary under
 * fixed string keys. Each getter writes its default back on first read, so a setting exists in
 * Properties after it is read once. OutlookCalendar is a plain record of a calendar's name,
 * integer color and identifier.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public string OutlookCalendarId { get; set; }
    }

    public class OutlookCalendarTimeline : Timeline
    {

        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                var value = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
                if (value == null)
                    value = OutlookCalendars = new List<OutlookCalendar>();
                return value;
            }
            set { Properties["OutlookCalendars"] = value; }
        }
        public bool UseCategories
        {
            get
            {
                bool? value = GetPropertyValueOrDefault<bool?>("UseCategories");
                // A missing value defaults to true and is persisted, so categories are used unless
                // they are turned off explicitly.
                if (value == null)
                    value = UseCategories = true;
                return value.GetValueOrDefault();
            }
            set { Properties["UseCategories"] = value; }
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
