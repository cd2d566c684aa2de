// Stand-in for the host's application settings and its day-start helpers. A day with a start shift
// runs from date+shift to the next date+shift; int dates are yyyymmdd.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public static class SettingKeys
    {
        public const string DataDir = "DataDir";
        public const string DayStartShift = "DayStartShift";
        public const string UseCustomTitle = "UseCustomTitle";
    }

    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
    }

    /// <summary>
    /// Settings as text by key; a snapshot reads them converted to the asked type, and a change
    /// notifies every subscriber with a new snapshot.
    /// </summary>
    public class GlobalAppSettings(IDictionary<string, string> values)
    {
        private readonly ConcurrentDictionary<string, string> _values = new(values);
        private event Action<IGlobalAppSettingsSnapshot> Changed = delegate { };

        public IGlobalAppSettingsSnapshot GetSnapshot(string userName = null, bool useCache = true) => new Snapshot(new Dictionary<string, string>(_values));

        public void Set(string key, string value)
        {
            _values[key] = value;
            Changed(GetSnapshot());
        }

        /// <summary>
        /// Calls the handler on every change; an exception it throws is logged, not passed on.
        /// </summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Action<IGlobalAppSettingsSnapshot> handler = snapshot =>
            {
                try
                {
                    onChanged(snapshot);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            };
            Changed += handler;
            return new Subscription(() => Changed -= handler);
        }

        private class Snapshot(Dictionary<string, string> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) =>
                values.TryGetValue(key, out var text) && !string.IsNullOrEmpty(text)
                    ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)
                    : default;
        }

        private class Subscription(Action unsubscribe) : IDisposable
        {
            public void Dispose() => unsubscribe();
        }
    }

    public static class GlobalAppSettingsSnapshotExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>(SettingKeys.DataDir);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    using Finkit.ManicTime.Shared.AppSettings;

    public static class DayStartShiftAppSettingsExtensions
    {
        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot settings) => settings.Get<TimeSpan>(SettingKeys.DayStartShift);

        /// <summary>The date of the day to which the time belongs.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>The time as a clock that starts the day at midnight reads it.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            DateTime.ParseExact(date.ToString(CultureInfo.InvariantCulture), "yyyyMMdd", CultureInfo.InvariantCulture) + dayStartShift;

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => date.AsStartDateTime(dayStartShift).AddDays(1);
    }

    public static class DateTimeHelper
    {
        /// <summary>The date of a time given without a day-start shift, such as an all-day event's.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}
