/*
 * Hosts the plug-ins in this program. The constructor loads each Plugins.* and ClientPlugins.*
 * assembly, lets its service configurators add registrations, adds the host's own services and
 * builds one container. Only then does it construct the [Plugin] classes, which register their
 * types, fetchers and loaders into the shared TimelineRegistry. CreateTimeline, GetActivities,
 * LoadDayView and GetDocument work through those registrations, and Dispose disposes the plug-ins
 * before the container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

/// <summary>
/// Does the host's part: loads the plug-ins beside this program, lets each configure its services,
/// creates the [Plugin] classes, and runs the jobs they registered.
/// </summary>
public sealed class PluginHost : IDisposable
{
    private readonly ServiceProvider _services;
    private readonly List<object> _plugins = new();

    /// <summary>
    /// One registry instance is registered under several interfaces, so what a plug-in registers
    /// through one of them can be read back through the others.
    /// </summary>
    public TimelineRegistry Registry { get; } = new();

    public GlobalAppSettings Settings { get; }

    public IServiceProvider Services => _services;

    public PluginHost(string dataDir, IDictionary<string, string> settings)
    {
        // Copies the caller's settings and sets DataDir to dataDir, replacing any DataDir passed
        // in.
        Settings = new GlobalAppSettings(new Dictionary<string, string>(settings) { [SettingKeys.DataDir] = dataDir });

        // The stand-in applications run beside the host, where COM would find them.
        Assembly.Load("StandIn.Applications");
        var pluginAssemblies = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
            .Where(path => Path.GetFileName(path).StartsWith("Plugins.") || Path.GetFileName(path).StartsWith("ClientPlugins."))
            .Select(Assembly.LoadFrom)
            .ToArray();

        var services = new ServiceCollection();
        var contexts = new Dictionary<Assembly, PluginContext>();
        foreach (var assembly in pluginAssemblies)
        {
            // Each assembly gets one context, with its name, its folder and a data folder named
            // after it under dataDir; its configurators and later its plug-ins share that context.
            var context = contexts[assembly] = new PluginContext(assembly.GetName().Name, Path.GetDirectoryName(assembly.Location),
                Path.Combine(dataDir, assembly.GetName().Name));
            foreach (var type in LoadableTypes(assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                // A configurator whose constructor takes a PluginContext receives the context; any
                // other configurator needs a parameterless constructor, or this line throws.
                var configurator = (IServiceConfigurator)(type.GetConstructor([typeof(PluginContext)]) != null
                    ? Activator.CreateInstance(type, context)
                    : Activator.CreateInstance(type));
                configurator.ConfigureServices(services);
            }
        }

        // Host services are added after the plug-ins' own, so when one service type is resolved
        // singly, the host's registration wins.
        services.AddSingleton(Settings);
        services.AddSingleton<ITranslator, Translator>();
        services.AddSingleton(Registry);
        services.AddSingleton<Finkit.ManicTime.Client.ActivityTimelines.ITimelineTypeRegistry>(Registry);
        services.AddSingleton<ISourceTypeRegistry>(Registry);
        services.AddSingleton<Finkit.ManicTime.Common.Core.ITimelineFactory>(Registry);
        services.AddSingleton<ITimelineEntityFactory>(Registry);
        services.AddSingleton<TimelinesMessageClient>();
        services.AddSingleton<IPE, StoredPasswords>();
        // The container is built before any plug-in class exists, so every configurator's
        // registration is in place when plug-in constructors resolve them.
        _services = services.BuildServiceProvider();

        foreach (var assembly in pluginAssemblies)
        {
            foreach (var type in LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                _plugins.Add(CreatePlugin(type, contexts[assembly]));
        }
    }

    /// <summary>Classes whose base lies in WPF, which doesn't run here, are left out.</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(type => type != null);
        }
    }

    /// <summary>A plug-in's constructor gets its services, its own context, and a factory for each Func&lt;T&gt;.</summary>
    private object CreatePlugin(Type type, PluginContext context)
    {
        // Single throws unless the plug-in has exactly one public constructor.
        var constructor = type.GetConstructors().Single();
        var arguments = constructor.GetParameters().Select(parameter =>
        {
            var parameterType = parameter.ParameterType;
            if (parameterType == typeof(PluginContext))
                return context;
            if (parameterType.IsGenericType && parameterType.GetGenericTypeDefinition() == typeof(Func<>))
            {
                // CreateFactory is closed over T by reflection because T is known only at run
                // time; for example, Func<AddGoogleCalendarTimelineViewModel> becomes a lambda
                // that resolves that type on each call.
                var create = typeof(PluginHost).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(parameterType.GetGenericArguments()[0]);
                return create.Invoke(this, null);
            }
            // Any other parameter type must be registered, or GetRequiredService throws.
            return _services.GetRequiredService(parameterType);
        }).ToArray();
        return constructor.Invoke(arguments);
    }

    /// <summary>
    /// Resolution waits until each call, so a transient registration gives a new instance every
    /// time.
    /// </summary>
    private Func<T> CreateFactory<T>() => () => _services.GetRequiredService<T>();

    /// <summary>
    /// A timeline of the source type, made through the registered factory; the JSON file gives its
    /// key and its stored properties: {"TimelineKey": "...", "Properties": {...}}.
    /// </summary>
    public Timeline CreateTimeline(string sourceTypeName, string timelineJsonPath)
    {
        // Every plug-in here names its timeline type after its source type.
        var timeline = Registry.Create(sourceTypeName, sourceTypeName);
        using var json = JsonDocument.Parse(File.ReadAllText(timelineJsonPath));
        // Both members are optional; a file holding only {} gives a timeline with just the
        // factory's defaults.
        if (json.RootElement.TryGetProperty("TimelineKey", out var key))
            timeline.TimelineKey = key.GetString();
        if (json.RootElement.TryGetProperty("Properties", out var properties))
        {
            // A string value is stored as a string, and any other kind as a cloned JsonElement,
            // which stays valid after the document is disposed.
            foreach (var property in properties.EnumerateObject())
                timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
        }
        return timeline;
    }

    /// <summary>
    /// The fetcher is picked by the timeline's source type, and both bounds go through YmdDate.
    /// </summary>
    public IEnumerable<Activity> GetActivities(Timeline timeline, DateTime from, DateTime to) =>
        Registry.ActivityFetchers[timeline.SourceTypeName]
            .Enumerate(timeline, from.YmdDate(), to.YmdDate(), "", DefaultNodeBehavior.Include);

    /// <summary>
    /// Loads the days from..to (to exclusive) through each timeline's day-view loader, and waits for
    /// every timeline's result or error.
    /// </summary>
    public Dictionary<Timeline, (DayViewLoadResult Result, Exception Error)> LoadDayView(IEnumerable<Timeline> timelines, DateTime from, DateTime to)
    {
        // Loader callbacks may fill this from other threads, so every access happens under its
        // lock.
        var results = new Dictionary<Timeline, (DayViewLoadResult, Exception)>();
        var all = timelines.ToArray();
        using var done = new ManualResetEventSlim();
        // Each source type's loader gets one call holding all of that source's timelines, each
        // paired with a null state.
        foreach (var bySource in all.GroupBy(t => t.SourceTypeName))
        {
            Registry.DayViewLoaders[bySource.Key].BeginLoad(bySource.ToDictionary(t => t, _ => (object)null), from, to, (loaded, error) =>
            {
                lock (results)
                {
                    foreach (var (timeline, result) in loaded)
                        results[timeline] = (result, error);
                    // For example, with three timelines from two sources, done is set once the two
                    // callbacks have together filled three entries.
                    if (results.Count == all.Length)
                        done.Set();
                }
            });
        }
        // The wait is thirty seconds in all. A loader that never calls back, or an empty timelines
        // list, which starts no loader, ends in a TimeoutException.
        if (!done.Wait(TimeSpan.FromSeconds(30)))
            throw new TimeoutException("The day view did not finish loading.");
        return results;
    }

    /// <summary>Asks the registered document retrievers, in their CallOrder, and gives the first answer.</summary>
    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        // Retrievers without the attribute sort as CallOrder 0; OrderBy is stable, so equal orders
        // keep their registration order.
        var retrievers = _services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
        foreach (var retriever in retrievers)
        {
            try
            {
                // A retriever that throws is logged and skipped, so later retrievers are still
                // asked; null means that retriever had no answer.
                var document = retriever.GetDocument(application);
                if (document != null)
                    return document;
            }
            catch (Exception e)
            {
                Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(e);
            }
        }
        return null;
    }

    public void Dispose()
    {
        // Plug-ins are disposed first, while the container's services they hold are still alive;
        // the container then disposes the singletons it created.
        foreach (var plugin in _plugins.OfType<IDisposable>())
            plugin.Dispose();
        _services.Dispose();
    }
}
