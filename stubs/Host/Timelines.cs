// Stand-in for the host's timeline model: timelines with their stored properties, the activities,
// groups and folders on them, the fetcher and day-view loader contracts, the timeline store and the
// stored-password service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(string spec, string name, Func<string> getDisplayName)
    {
        public string Spec { get; } = spec;

        public string Name { get; } = name;

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public TimelineType TimelineType { get; } = timelineType;

        public string TypeName { get; } = typeName;

        public string GenericTypeName { get; } = genericTypeName;

        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();

        public string DisplayName { get; set; }

        public TimeSpan UpdateInterval { get; set; }

        public string SourceTypeName { get; set; }

        public string SourceAddress { get; set; }

        public long Timestamp { get; set; }

        public Client.Plugins.IActivityFetcher ActivityFetcher { get; set; }

        /// <summary>
        /// The timeline's stored settings; values read back from storage are JSON and take the
        /// property's type when read.
        /// </summary>
        public Dictionary<string, object> Properties { get; } = new();

        public string GetDefaultDisplayName() => getDefaultDisplayName(this);

        protected T GetPropertyValueOrDefault<T>(string name) =>
            Properties.TryGetValue(name, out var value)
                ? value is JsonElement json ? json.Deserialize<T>() : (T)value
                : default;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string GroupId { get; set; } = Guid.NewGuid().ToString();

        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public string DisplayKey { get; set; }

        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public string TooltipDescription { get; set; }

        public string DetailsDescription { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }

        public bool IsActive { get; set; } = true;

        public Group Group { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        /// <param name="startDate">First day, as yyyymmdd.</param>
        /// <param name="endDate">Last day, as yyyymmdd.</param>
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult(IEnumerable<Activity> activities, Folder[] folders, object timestamp)
    {
        public IEnumerable<Activity> Activities { get; } = activities;

        public Folder[] Folders { get; } = folders;

        public object Timestamp { get; } = timestamp;
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>
    /// The host's timeline store: a saved timeline is kept by its key and handed back with a new
    /// timestamp.
    /// </summary>
    public class TimelinesMessageClient
    {
        private long _lastTimestamp;

        public ConcurrentDictionary<string, Timeline> SavedTimelines { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = Interlocked.Increment(ref _lastTimestamp);
            SavedTimelines[timeline.TimelineKey] = timeline;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>
    /// The host's stored-password service. The stand-in stores a password as its UTF-8 bytes in
    /// Base64; the real host encrypts it for the Windows user.
    /// </summary>
    public interface IPE
    {
        string Decrypt(string storedPassword);
    }

    public class StoredPasswords : IPE
    {
        public string Decrypt(string storedPassword) => Encoding.UTF8.GetString(Convert.FromBase64String(storedPassword));
    }
}
