// Stand-in for the host's plug-in registration API: the configurator, the plug-in context and the
// registries through which a plug-in registers its timeline types, fetchers, loaders and wizards.
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext(string spec, string assemblyDir, string contentDir)
    {
        public string Spec { get; } = spec;

        public string AssemblyDir { get; } = assemblyDir;

        public string ContentDir { get; } = contentDir;
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory<T>(string sourceTypeName, Func<T> createTimeline) where T : Timeline;

        void RegisterTimelineEntityFactory<T>(string sourceTypeName, Func<T> createEntity);
    }
}

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Client.ActivityTimelines;
    using Finkit.ManicTime.Common.Core;

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher);

        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader);

        void RegisterAddTimelineViewModelFactory<T>(string timelineTypeName, Func<T> createViewModel);
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : new();
    }

    public class SourceType(string name, Func<string> getDisplayName, int order)
    {
        public string Name { get; } = name;

        public Func<string> GetDisplayName { get; } = getDisplayName;

        public int Order { get; } = order;

        public string HelpTopic { get; private set; }

        public string Icon32Path { get; private set; }

        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    /// <summary>
    /// The host's registries in one place: what plug-ins register here, the host looks up by source
    /// type name, and timelines and their entities are created through the registered factories.
    /// </summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly Dictionary<string, Func<Timeline>> _timelineFactories = new();
        private readonly Dictionary<(string, Type), Func<object>> _entityFactories = new();

        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();

        public Dictionary<string, SourceType> SourceTypes { get; } = new();

        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;

        public void RegisterTimelineFactory<T>(string sourceTypeName, Func<T> createTimeline) where T : Timeline =>
            _timelineFactories[sourceTypeName] = createTimeline;

        public void RegisterTimelineEntityFactory<T>(string sourceTypeName, Func<T> createEntity) =>
            _entityFactories[(sourceTypeName, typeof(T))] = () => createEntity();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher) =>
            ActivityFetchers[sourceTypeName] = activityFetcher;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader) =>
            DayViewLoaders[sourceTypeName] = dayViewLoader;

        public void RegisterAddTimelineViewModelFactory<T>(string timelineTypeName, Func<T> createViewModel) =>
            AddTimelineViewModelFactories[timelineTypeName] = () => createViewModel();

        public Timeline Create(string sourceTypeName, string timelineTypeName)
        {
            if (!_timelineFactories.TryGetValue(sourceTypeName, out var createTimeline))
                throw new InvalidOperationException($"No timeline factory is registered for {sourceTypeName}.");
            var timeline = createTimeline();
            timeline.SourceTypeName = sourceTypeName;
            timeline.ActivityFetcher = ActivityFetchers.GetValueOrDefault(sourceTypeName);
            return timeline;
        }

        /// <summary>
        /// An entity registered for the timeline's source type whose type is T or derives from it,
        /// else a new T.
        /// </summary>
        public T Create<T>(Timeline timeline) where T : new()
        {
            foreach (var ((sourceTypeName, type), createEntity) in _entityFactories)
            {
                if (sourceTypeName == timeline.SourceTypeName && typeof(T).IsAssignableFrom(type))
                    return (T)createEntity();
            }
            return new T();
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public interface ITimelineFactory
    {
        Timeline Create(string sourceTypeName, string timelineTypeName);
    }
}
