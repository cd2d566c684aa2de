using System;
using System.Linq;
using Finkit.ManicTime.Plugins.Timelines;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// A timeline to hold the configuration for GoogleCalendar accounts.
    /// </summary>
    public class GoogleCalendarTimeline : Timeline
    {
        /// <summary>
        /// GroupColor for color group setting.
        /// </summary>
        public int GroupColor
        {
            get { return GetPropertyValueOrDefault<int>("GroupColor"); }
            set { Properties["GroupColor"] = value; }
        }

        /// <summary>
        /// CalendarsToShow for  calendar setting.
        /// </summary>
        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>("CalendarsToShow"); }
            set { Properties["CalendarsToShow"] = value; }
        }

        #region Constructor

        /// <summary>
        /// Creates a new instance of <see cref="GoogleCalendarTimeline"/>
        /// </summary>
        /// <param name="timelineType">Type of timeline</param>
        /// <param name="typeName">Timeline type name</param>
        /// <param name="genericTypeName">Generic timeline name to use when grouping timelines in new timeline dialog</param>
        /// <param name="getDefaultDisplayName">Default function for calculating display name from timeline</param>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {

        }

        #endregion
    }
}
