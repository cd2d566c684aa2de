// Stand-in for the host's shared helpers: colours, threads, logging, file retries, dates, a small
// LRU cache, the clock, translations and help topics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the host's log to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"ERROR {exception}");

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("INFO " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;
    }

    /// <summary>A colour that stays the same for the same text.</summary>
    public static class RandomColorGenerator
    {
        public static int GetRandomColor(string seed)
        {
            var random = new Random(seed.Aggregate(17, (hash, c) => hash * 31 + c));
            return ColorHelper.RgbValuesToColor(random.Next(256), random.Next(256), random.Next(256));
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class IOHelper
    {
        /// <summary>Runs the action again after a short pause while it fails with an IOException, three tries in all.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class DateHelper
    {
        public static int YmdDate(this DateTime date) => date.Year * 10000 + date.Month * 100 + date.Day;
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    public static class ObjectExtensions
    {
        /// <summary>True for null and for a default value, such as a tuple whose items are all null.</summary>
        public static bool IsNull<T>(T value) => value == null || EqualityComparer<T>.Default.Equals(value, default);
    }

    /// <summary>Keeps at most maxCount entries, each for at most maxAge; the least recently used goes first.</summary>
    public class LruCache<TKey, TValue>(int maxCount, TimeSpan maxAge)
    {
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> _entries = new();
        private readonly object _lock = new();

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_lock)
            {
                var node = Find(key);
                if (node == null)
                    return default;
                if (DateTime.UtcNow - node.Value.Added > maxAge)
                {
                    _entries.Remove(node);
                    return default;
                }
                _entries.Remove(node);
                _entries.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void Set(TKey key, TValue value)
        {
            lock (_lock)
            {
                var node = Find(key);
                if (node != null)
                    _entries.Remove(node);
                _entries.AddFirst((key, value, DateTime.UtcNow));
                while (_entries.Count > maxCount)
                    _entries.RemoveLast();
            }
        }

        private LinkedListNode<(TKey Key, TValue Value, DateTime Added)> Find(TKey key)
        {
            for (var node = _entries.First; node != null; node = node.Next)
            {
                if (EqualityComparer<TKey>.Default.Equals(node.Value.Key, key))
                    return node;
            }
            return null;
        }
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? "" : description;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-calendar-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The stand-in has one language: a key translates to itself.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }

    public class Translator : Shared.Plugins.ITranslator
    {
        public string GetTranslation(string key) => Translation.Current[key];
    }
}
